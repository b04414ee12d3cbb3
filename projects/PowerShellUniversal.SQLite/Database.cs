using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Extensibility;

namespace PowerShellUniversal.SQLite;

/// <summary>
/// The SQLite database (DatabaseFeature.GetDatabase). Its tables work on the contexts of the
/// registered IEFContextFactory.
/// </summary>
public class Database : EFDatabase<PsuDbContext>
{
    /// <summary>
    /// Exclusive: SQLite takes one writer at a time, so the tables serialize their writes.
    /// </summary>
    public Database(IServiceProvider serviceProvider) : base(serviceProvider, true)
    {
        Logging = new DatabaseLogging(serviceProvider);
    }

    public override IDatabaseLogging Logging { get; }

    /// <summary>
    /// Runs the query on the database, or on the local configuration-file database when
    /// configuration is set, and returns its rows.
    /// </summary>
    public override DataTable Query(string query, bool configuration = false)
    {
        using var scope = ServiceProvider.CreateScope();
        using var context = scope.ServiceProvider.GetRequiredService<IEFContextFactory>().GetContext<PsuDbContext>(local: configuration);

        var connection = context.Database.GetDbConnection();
        context.Database.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = query;
        using var reader = command.ExecuteReader();

        var table = new DataTable();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            table.Columns.Add(reader.GetName(i), typeof(object));
        }
        while (reader.Read())
        {
            var values = new object[reader.FieldCount];
            reader.GetValues(values);
            table.Rows.Add(values);
        }
        return table;
    }

    public override async Task<int> ExecuteAsync(string command)
    {
        using var scope = ServiceProvider.CreateScope();
        await using var context = await scope.ServiceProvider.GetRequiredService<IEFContextFactory>().GetContextAsync<PsuDbContext>();
        return await context.Database.ExecuteSqlRawAsync(command);
    }
}
