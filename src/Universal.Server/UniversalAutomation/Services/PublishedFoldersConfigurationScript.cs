/*
 * Plugs published folders into the shared configuration-script handling: the items live in
 * publishedFolders.ps1, belong to the PublishedFolders feature, and the current set comes from the
 * database's PublishedFolders collection.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;

namespace UniversalAutomation.Services;

public class PublishedFoldersConfigurationScript : ConfigurationScript<PublishedFolder>
{
	public PublishedFoldersConfigurationScript(IConfigurationService configurationService, IDatabase database, IGitService gitService, ILogger<ConfigurationScript<PublishedFolder>> logger, IServiceProvider serviceProvider) : base(configurationService, database, gitService, logger, serviceProvider)
	{
	}

	protected override Features? Feature => Features.PublishedFolders;

	public override string FileName => "publishedFolders.ps1";
	
	protected override IEnumerable<PublishedFolder> GetExistingItems()
	{
		// ToArray returns a snapshot separate from the collection.
		return Database.PublishedFolders.ToArray();
	}
}
