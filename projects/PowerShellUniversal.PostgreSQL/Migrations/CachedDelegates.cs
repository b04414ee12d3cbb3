using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

namespace PowerShellUniversal.PostgreSQL.Migrations;

/// <summary>
/// The constraints of the tag link tables that AddTagJoinTables creates: each table's key is its
/// two id columns, and each column refers to the Id of its table, deleting with it.
/// </summary>
internal sealed class CachedDelegates
{
    public static readonly CachedDelegates Instance = new();

    public void ConfigureDashboardTagTable<T>(CreateTableBuilder<T> table) => LinkTable(table, "DashboardTag", "DashboardsId", "Apps", "TagId", "Tags");

    public void ConfigureEndpointTagTable<T>(CreateTableBuilder<T> table) => LinkTable(table, "EndpointTag", "EndpointsId", "Endpoints", "TagId", "Tags");

    public void BuildScriptTagTable<T>(CreateTableBuilder<T> table) => LinkTable(table, "ScriptTag", "ScriptsId", "Scripts", "TagId", "Tags");

    public void BuildTagVariableTable<T>(CreateTableBuilder<T> table) => LinkTable(table, "TagVariable", "TagsId", "Tags", "VariablesId", "Variable");

    private static void LinkTable<T>(CreateTableBuilder<T> table, string name, string first, string firstTable, string second, string secondTable)
    {
        table.PrimaryKey($"PK_{name}", Columns<T>(first, second));
        table.ForeignKey($"FK_{name}_{firstTable}_{first}", Columns<T>(first), firstTable, "Id", onDelete: ReferentialAction.Cascade);
        table.ForeignKey($"FK_{name}_{secondTable}_{second}", Columns<T>(second), secondTable, "Id", onDelete: ReferentialAction.Cascade);
    }

    /// <summary>
    /// x => x.A, or x => (x.A, x.B): the column selector the builder maps to column names.
    /// </summary>
    private static Expression<Func<T, object>> Columns<T>(params string[] names)
    {
        var parameter = Expression.Parameter(typeof(T), "x");
        var members = names.Select(name => (Expression)Expression.Property(parameter, name)).ToArray();
        var body = members.Length == 1
            ? members[0]
            : Expression.New(typeof(ValueTuple<,>).MakeGenericType(members[0].Type, members[1].Type).GetConstructors()[0], members);
        return Expression.Lambda<Func<T, object>>(Expression.Convert(body, typeof(object)), parameter);
    }
}
