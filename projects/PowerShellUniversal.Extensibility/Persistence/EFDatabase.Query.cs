using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.Extensibility;

public abstract partial class EFDatabase<T>
{
    /// <summary>
    /// Runs the query on the database, or on the local configuration-file database when
    /// configuration is set, and returns its rows.
    /// </summary>
    public override DataTable Query(string query, bool configuration = false)
    {
        using var scope = ServiceProvider.CreateScope();
        using var context = scope.ServiceProvider.GetRequiredService<IEFContextFactory>().GetContext<T>(local: configuration);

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
        await using var context = await scope.ServiceProvider.GetRequiredService<IEFContextFactory>().GetContextAsync<T>();
        return await context.Database.ExecuteSqlRawAsync(command);
    }
}
