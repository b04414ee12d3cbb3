/*
 * Keeps published folders in the database and, on request, in the configuration file. Each create,
 * update or delete changes the row first and then tells the endpoint data source that something
 * changed. Only when the context asks to serialize does it rewrite the file through the
 * serializer, keyed by RequestPath. Reads go straight to the database.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using PowerShellUniversal.Interfaces;
using PowerShellUniversal.Platform;
using UniversalAutomation.Common.Interfaces;

namespace UniversalAutomation.Services;

[Service(typeof(IModelService<PublishedFolder>), ServiceLifetime.Transient, true)]
public class PublishedFolderCommand : IModelService<PublishedFolder>
{
	private readonly IDatabase _database;
	private readonly IPowerShellSerializer _serializer;
	private readonly IUniversalEndpointDataSource _dataSource;
	
	public PublishedFolderCommand(IDatabase database, IPowerShellSerializer serializer, IUniversalEndpointDataSource dataSource)
	{
		_database = database;
		_serializer = serializer;
		_dataSource = dataSource;
	}

	[Permission("platform.publishedfolders", "create")]
	public async Task<PublishedFolder> CreateAsync(ModelOperationContext<PublishedFolder> context)
	{
		var pf = context.Item;

		pf = await _database.GetTable<PublishedFolder>().InsertAsync(pf);
		// The data source is notified before any file is written, so it also hears of changes made
		// with Serialize set to false.
		_dataSource.NotifyChange();

		if (context.Serialize)
		{
			await _serializer.SerializeToFileAsync<PublishedFolder, string>(c => c.RequestPath);
		}
		
		return pf;
	}

	[Permission("platform.publishedfolders", "delete")]
	public async Task DeleteAsync(ModelOperationContext<PublishedFolder> context)
	{
		var item = context.Item;
		await _database.GetTable<PublishedFolder>().DeleteAsync(item);
		_dataSource.NotifyChange();

		if (context.Serialize)
		{
			await _serializer.SerializeToFileAsync<PublishedFolder, string>(c => c.RequestPath);
		}

	}

	[Permission("platform.publishedfolders", "update")]
	public async Task<PublishedFolder> UpdateAsync(ModelOperationContext<PublishedFolder> context)
	{
		var item = context.Item;
		// Unlike CreateAsync, the item returned is the one passed in, not a value read back from
		// the table.
		await _database.GetTable<PublishedFolder>().UpdateAsync(item);
		_dataSource.NotifyChange();
		
		if (context.Serialize)
		{
			await _serializer.SerializeToFileAsync<PublishedFolder, string>(c => c.RequestPath);
		}

		return item;
	}
	
	[Permission("platform.publishedfolders", "read")]
	public async Task<PublishedFolder> Get(LongRequest id)
	{
		return await _database.GetTable<PublishedFolder>().GetAsync((long)id);
	}

	[Permission("platform.publishedfolders", "read")]
	public async Task<IEnumerable<PublishedFolder>> GetAll()
	{
		return await _database.GetTable<PublishedFolder>().GetAsync();
	}
}
