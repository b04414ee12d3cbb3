using System.Linq.Expressions;

namespace PowerShellUniversal;

/// <summary>
/// Represents a strong-typed DbSet of IModel entities.
/// </summary>
/// <typeparam name="T">The model type of this table.</typeparam>
public interface ITable<T> : ICacheable, IUaQueryable<T>
    where T : IModel
{
    /// <summary>
    /// Returns all model instances from the database. Does not cache the results.
    /// </summary>
    /// <returns>An enumerated list of model instances.</returns>
    IEnumerable<T> Get();

    /// <summary>
    /// Returns all model instances from the database. Does not cache the results.
    /// </summary>
    /// <returns>An enumerated list of model instances.</returns>
    ValueTask<IEnumerable<T>> GetAsync();

    /// <summary>
    /// Returns a specific model instance by its ID from the database. May return from cache if IModelCacheing is implemented.
    /// </summary>
    /// <returns>An instance of the modelt with the specified ID.</returns>
    T? Get(long id);

    /// <summary>
    /// Returns a specific model instance by its ID from the database. May return from cache if IModelCacheing is implemented.
    /// </summary>
    /// <returns>An instance of the modelt with the specified ID.</returns>
    ValueTask<T?> GetAsync(long id);

    /// <summary>
    /// Inserts a new model into the table.
    /// </summary>
    /// <param name="item">The instance to add.</param>
    T Insert(T item);

    /// <summary>
    /// Inserts a new model into the table.
    /// </summary>
    /// <param name="item">The instance to add.</param>
    Task<T> InsertAsync(T item);

    /// <summary>
    /// Bulk inserts new models into the table. All models at once.
    /// </summary>
    /// <param name="items">The instances to add.</param>
    void InsertRange(IEnumerable<T> items);

    /// <summary>
    /// Bulk inserts new models into the table. All models at once.
    /// </summary>
    /// <param name="items">The instances to add.</param>
    Task InsertRangeAsync(IEnumerable<T> items);

    /// <summary>
    /// Deletes a model from the table.
    /// </summary>
    /// <param name="item">The instance to remove.</param>
    void Delete(T item);

    /// <summary>
    /// Deletes a model from the table.
    /// </summary>
    /// <param name="item">The instance to remove.</param>
    Task DeleteAsync(T item);

    /// <summary>
    /// Deletes a collection of models from the table.
    /// </summary>
    /// <param name="query">The query to use to collect models to delete.</param>
    void DeleteRange(Func<IQueryable<T>, IEnumerable<T>> query);

    /// <summary>
    /// Deletes a collection of models from the table.
    /// </summary>
    /// <param name="items">The models to remove from the table.</param>
    Task DeleteRangeAsync(IEnumerable<T> items);

    /// <summary>
    /// Marks a model as dirty and updates it. Changing values of field should be performed outside of this method.
    /// </summary>
    /// <param name="item">The instance to update.</param>
    void Update(T item);

    /// <summary>
    /// Updates properties of an existing model and saves it to the database.
    /// </summary>
    /// <param name="item">The instance to update.</param>
    /// <param name="updates">Expression used to reference which properties to update.</param>
    void Update<TProp>(T item, Expression<Func<T, TProp>> updates);

    /// <summary>
    /// Updates properties of an existing model and saves it to the database.
    /// </summary>
    /// <param name="item">The instance to update.</param>
    /// <param name="properties">List of properties to update.</param>
    void Update(T item, params string[] properties);

    /// <summary>
    /// Updates a model in the table.
    /// </summary>
    /// <param name="item">The instance to update.</param>
    Task UpdateAsync(T item);

    /// <summary>
    /// Updates properties of an existing model and saves it to the database.
    /// </summary>
    /// <param name="item">The instance to update.</param>
    /// <param name="updates">Expression used to reference which properties to update.</param>
    Task UpdateAsync<TProp>(T item, Expression<Func<T, TProp>> updates);

    /// <summary>
    /// Applies an update to the model with the specified ID.
    /// </summary>
    /// <param name="id">The ID of the model to update.</param>
    /// <param name="update">Action that changes the model.</param>
    Task UpdateAsync(long id, Action<T> update);

    /// <summary>
    /// Updates properties of an existing model and saves it to the database.
    /// </summary>
    /// <param name="item">The instance to update.</param>
    /// <param name="properties">List of properties to update.</param>
    Task UpdateAsync(T item, params string[] properties);

    /// <summary>
    /// Sets a property on the models that match the predicate.
    /// </summary>
    /// <param name="predicate">A predicate expression for which rows to change.</param>
    /// <param name="property">The property to set.</param>
    /// <param name="value">The value to set.</param>
    int SetProperty<TProp>(Expression<Func<T, bool>> predicate, Expression<Func<T, TProp>> property, TProp value);

    /// <summary>
    /// Sets a property on the models that match the predicate.
    /// </summary>
    /// <param name="predicate">A predicate expression for which rows to change.</param>
    /// <param name="property">The property to set.</param>
    /// <param name="value">The value to set.</param>
    Task<int> SetPropertyAsync<TProp>(Expression<Func<T, bool>> predicate, Expression<Func<T, TProp>> property, TProp value);

    /// <summary>
    /// Queries the backing database and returns the query results.
    /// </summary>
    Task<QueryResult<TItem>> QueryResultAsync<TItem>(Func<IQueryable<T>, Task<QueryResult<TItem>>> process);

    /// <summary>
    /// Queries the backing database and returns a single result.
    /// </summary>
    Task<TItem> QuerySingleAsync<TItem>(Func<IQueryable<T>, Task<TItem>> process);

    /// <summary>
    /// Applies an update to the models that match the predicate.
    /// </summary>
    /// <param name="predicate">A predicate expression for which rows to update.</param>
    /// <param name="update">Action that changes each model.</param>
    /// <param name="include">Optional property to include when loading the models.</param>
    Task UpdateWhereAsync(Expression<Func<T, bool>> predicate, Action<T> update, Expression<Func<T, object>>? include = null);

    /// <summary>
    /// Synchronous existence check with a filter.
    /// </summary>
    bool Any(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// True when the table has at least one row.
    /// </summary>
    Task<bool> AnyAsync();

    /// <summary>
    /// Async existence check with a filter.
    /// </summary>
    Task<bool> AnyAsync(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// Throws when nothing matches; use FirstOrDefaultAsync to get null instead.
    /// </summary>
    T First(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// Null when the table is empty.
    /// </summary>
    Task<T?> FirstOrDefaultAsync();

    /// <summary>
    /// Null when no row matches.
    /// </summary>
    Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// Deletes the models that match the query.
    /// </summary>
    /// <param name="query">A predicate expression for which rows to delete.</param>
    Task DeleteWhereAsync(Expression<Func<T, bool>> query);
}
