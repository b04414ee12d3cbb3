using System.Linq.Expressions;

namespace PowerShellUniversal;

/// <summary>
/// Query surface shared by tables.
/// </summary>
public interface IUaQueryable<T>
{
    /// <summary>
    /// Count of all rows.
    /// </summary>
    int Count();
    /// <summary>
    /// Async count of all rows.
    /// </summary>
    ValueTask<int> CountAsync();
    /// <summary>
    /// Counts only the rows that match the predicate.
    /// </summary>
    ValueTask<int> CountAsync(Expression<Func<T, bool>> predicate);
    /// <summary>
    /// True when at least one row exists.
    /// </summary>
    bool Exists();
    /// <summary>
    /// True when at least one row matches.
    /// </summary>
    bool Exists(Expression<Func<T, bool>> predicate);
    /// <summary>
    /// Throws when there are no rows; FirstOrDefault returns null instead.
    /// </summary>
    T First();
    /// <summary>
    /// Null when there are no rows.
    /// </summary>
    T? FirstOrDefault();
    /// <summary>
    /// Null when no row matches.
    /// </summary>
    T? FirstOrDefault(Expression<Func<T, bool>> predicate);
    /// <summary>
    /// Loads every row into an array.
    /// </summary>
    T[] ToArray();
    /// <summary>
    /// Returns the rows as an enumerable.
    /// </summary>
    IEnumerable<T> ToEnumerable();
    /// <summary>
    /// Loads every row into a list.
    /// </summary>
    List<T> ToList();

    /// <summary>
    /// Narrows the query with a filter and returns the filtered query.
    /// </summary>
    IUaQueryable<T> Where(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// Returns the query results from the query.
    /// </summary>
    ValueTask<IUaQueryable<T>> WhereAsync(Expression<Func<T, bool>> predicate);
    /// <summary>
    /// Returns the query results from the query.
    /// </summary>
    IEnumerable<T> Query(Expression<Func<T, bool>> predicate);
    /// <summary>
    /// Queries the backing database and returns the query results.
    /// </summary>
    Task<QueryResult<T>> QueryAsync(Func<IQueryable<T>, Task<QueryResult<T>>> process);
    /// <summary>
    /// Queries the backing database and returns the query results.
    /// </summary>
    Task<IEnumerable<T2>> QueryAsync<T2>(Func<IQueryable<T>, Task<IEnumerable<T2>>> process);
    /// <summary>
    /// Automatically Includes a property in the model when the query gets executed.
    /// </summary>
    IUaQueryable<T> Include<T1>(Expression<Func<T, T1>> dbref);

    /// <summary>
    /// Pages down into the query results.
    /// </summary>
    IEnumerable<T> Page<K>(Expression<Func<T, K>> orderBy, OrderDirection orderDirection, int skip, int take);

    /// <summary>
    /// Pages down into the query results
    /// </summary>
    /// <param name="predicate">A predicate expression for which rows to keep</param>
    /// <param name="orderBy">The property to order the query results by</param>
    /// <param name="orderDirection">The direction of the order by</param>
    /// <param name="skip">The number of rows to skip</param>
    /// <param name="take">The number of rows to take</param>
    Task<IEnumerable<T>> PageAsync<K>(Expression<Func<T, bool>> predicate, Expression<Func<T, K>> orderBy, OrderDirection orderDirection, int skip, int take);
}
