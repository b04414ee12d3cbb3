using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace PowerShellUniversal.Extensibility
{
	public partial class EFTable<TContext, T>
	{
		/// <summary>
		/// Before an identity is deleted, the optional references to it that the database does not
		/// cascade (jobs, app tokens, schedules, ...) are set to null. Returns whether any row was
		/// changed; other model types have nothing to clear.
		/// </summary>
		private static bool ClearIdentityReferences(DbContext dbContext, T item)
		{
			var changed = false;
			foreach (var (sql, id) in GetIdentityReferenceUpdates(dbContext, item))
			{
				changed |= dbContext.Database.ExecuteSqlRaw(sql, id) > 0;
			}
			return changed;
		}

		private static async Task<bool> ClearIdentityReferencesAsync(DbContext dbContext, T item)
		{
			var changed = false;
			foreach (var (sql, id) in GetIdentityReferenceUpdates(dbContext, item))
			{
				changed |= await dbContext.Database.ExecuteSqlRawAsync(sql, id) > 0;
			}
			return changed;
		}

		private static IEnumerable<(string Sql, object Id)> GetIdentityReferenceUpdates(DbContext dbContext, T item)
		{
			if (item is not Identity)
			{
				yield break;
			}

			var sql = dbContext.GetService<ISqlGenerationHelper>();
			var identity = dbContext.Model.FindEntityType(typeof(Identity));
			foreach (var key in identity.GetReferencingForeignKeys()
				.Where(key => !key.IsRequired && key.DeleteBehavior != DeleteBehavior.Cascade && key.Properties.Count == 1))
			{
				var dependent = key.DeclaringEntityType;
				var table = dependent.GetTableName();
				if (table is null)
				{
					continue;
				}
				var column = sql.DelimitIdentifier(key.Properties[0].GetColumnName(StoreObjectIdentifier.Table(table, dependent.GetSchema())));
				yield return ($"UPDATE {sql.DelimitIdentifier(table, dependent.GetSchema())} SET {column} = NULL WHERE {column} = {{0}}", item.Id);
			}
		}
	}
}
