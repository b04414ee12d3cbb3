/*
 * Keeps models in memory in a concurrent dictionary keyed by each model's Id and answers the table
 * and query calls directly from that dictionary. Predicates arrive as expressions, are compiled to
 * delegates and run over the current values. Where and Limit copy the selected items into a new
 * table, so callers can go on chaining queries. The async members finish synchronously and call
 * the same synchronous logic, and inserts with Id 0 get the next id above the largest key.
 */
namespace PowerShellUniversal
{
    using System.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Collections.Concurrent;

    public class MemoryTable<T> : ITable<T>, ICacheable, IUaQueryable<T> where T : IModel
    {
        /// <summary>
        /// The dictionary stores references to the models, so changes made to an item after it is
        /// inserted show up in this table without another Update call.
        /// </summary>
        public ConcurrentDictionary<long, T> Items;
        public MemoryTable(IEnumerable<T> items)
        {
            // ToDictionary throws ArgumentException if two items share an Id, so a duplicate input
            // fails the whole construction instead of keeping one of them.
            Items = new ConcurrentDictionary<long, T>(items.ToDictionary(m => m.Id, m => m));
        }

        public MemoryTable(params T[] items) {
            Items = new ConcurrentDictionary<long, T>(items.ToDictionary(m => m.Id, m => m));
        }

        public MemoryTable() {
            Items = new ConcurrentDictionary<long, T>();
        }

        public int Count() {
            return Items.Count;
        }

        public async ValueTask<int> CountAsync()
        {
            await Task.CompletedTask;
            return Count();
        }

        public async ValueTask<int> CountAsync(Expression<Func<T, bool>> predicate)
        {
            await Task.CompletedTask;
            // The predicate is compiled again on every call, and the match is done in memory over
            // all current values.
            return Items.Values.Count(predicate.Compile());
        }

        public Task<T> InsertAsync(T item) {
            return Task.FromResult(Insert(item));
        }
        public void InsertRange(IEnumerable<T> items) {
            foreach(var item in items) {
                Insert(item);
            }
        }

        public Task InsertRangeAsync(IEnumerable<T> items) {
            foreach(var item in items) {
                Insert(item);
            }

            return Task.CompletedTask;
        }

        public void Delete(T item) {
            if(item != null) {
                // A null item is ignored, and an Id that is not present is a no-op because
                // TryRemove then returns false.
                Items.TryRemove(item.Id, out var removed);
            }
        }

        public Task DeleteAsync(T item) {
            Delete(item);
            return Task.CompletedTask;
        }

        public bool Exists()
        {
            return Items.Any();
        }

        public T First() {
            // Throws InvalidOperationException on an empty table, and the dictionary gives no
            // defined order, so which item comes first is arbitrary.
            return Items.Values.First();
        }

        public T FirstOrDefault() {
            return Items.Values.FirstOrDefault();
        }

        public T FirstOrDefault(Expression<Func<T, bool>> predicate) {
            return Items.Values.FirstOrDefault(predicate.Compile());
        }

        public IEnumerable<T> Get() {
            return Items.Values;
        }

        public async ValueTask<IEnumerable<T>> GetAsync()
        {
            await Task.CompletedTask;
            return Get();
        }

        public T Get(long id) {
            // Returns default(T) when the id is absent, which is null when T is a reference type;
            // UpdateAsync(long) and Update(long) depend on that to skip missing ids.
            if(Items.ContainsKey(id) && Items.TryGetValue(id, out var item)) {
                return item;
            }

            return default(T);
        }

        public async ValueTask<T> GetAsync(long id)
        {
            await Task.CompletedTask;
            return Get(id);
        }

        /// <summary>
        /// Id 0 marks a new item, and its id is assigned on the passed object itself, which is also
        /// returned.
        /// </summary>
        public T Insert(T item) {
            if(item.Id == 0)
            {
                do
                {
                    // For keys {3, 7} the next id is 8, and an empty table starts at 1; if another
                    // thread takes 8 first, TryAdd fails and the loop computes the id again.
                    var nextId = Items.Any() ? Items.Keys.Max() + 1 : 1L;
                    item.Id = nextId;
                } while (!Items.TryAdd(item.Id, item));

                return item;
            }

            // For a non-zero Id that is already present, TryAdd leaves the stored item in place,
            // yet the passed item is still returned as if it had been inserted.
            Items.TryAdd(item.Id, item);
            return item;
        }

        public IUaQueryable<T> Limit(int limit) {
            // Takes the first limit values in dictionary enumeration order, with no sorting, and
            // wraps them in a new table that shares the same item references.
            return new MemoryTable<T>(Items.Values.Take(limit));
        }

        public IEnumerable<T> Page<TK>(Expression<Func<T, TK>> orderBy, OrderDirection orderDirection, int skip, int take) {
            if (orderDirection == OrderDirection.Ascending) {
                // Sorting happens before paging, so skip 10 and take 5 return the 11th to 15th
                // items of the sorted sequence.
                return Items.Values.OrderBy(orderBy.Compile()).Skip(skip).Take(take);
            }
            else {
                return Items.Values.OrderByDescending(orderBy.Compile()).Skip(skip).Take(take);
            }
        }

        public Task<IEnumerable<T>> PageAsync<TK>(Expression<Func<T, bool>> predicate, Expression<Func<T, TK>> orderBy, OrderDirection orderDirection, int skip, int take) {
            var values = Items.Values.Where(predicate.Compile());

            // Filters first, then sorts and pages the matches only, so skip and take count within
            // the filtered set.
            return Task.FromResult((orderDirection == OrderDirection.Ascending ? values.OrderBy(orderBy.Compile()) : values.OrderByDescending(orderBy.Compile())).Skip(skip).Take(take));
        }

        public IQueryable<T> ToQuery() {
            // The queryable runs as LINQ to Objects over the values, so provider-specific query
            // features are not translated.
            return Items.Values.AsQueryable();
        }

        public T[] ToArray() {
            return Items.Values.ToArray();
        }

        public IEnumerable<T> ToEnumerable() {
            return Items.Values;

        }
        public List<T> ToList() {
            return Items.Values.ToList();
        }

        public Task DeleteRangeAsync(IEnumerable<T> items) {
            foreach(var item in items) {
                Delete(item);
            }

            return Task.CompletedTask;
        }

        public void Update(T item) {
            // Works as an upsert, replacing the stored item with the same Id or adding it if the
            // Id is absent.
            if (Items.ContainsKey(item.Id))
            {
                Items[item.Id] = item;
            }
            else
            {
                Items.TryAdd(item.Id, item);
            }
        }

        /// <summary>
        /// The expression is not read, so the whole stored item is replaced by the passed object.
        /// </summary>
        public void Update<TProp>(T item, Expression<Func<T, TProp>> updates) {
            Update(item);
        }
        public void Update(T item, params string[] properties) {
            Update(item);
        }
        public Task UpdateAsync(T item) {
            Update(item);
            return Task.CompletedTask;
        }
        public async Task UpdateAsync<TProp>(T item, Expression<Func<T, TProp>> update) {
            await Task.CompletedTask;
            Update(item);
        }
        public async Task UpdateAsync(T item, params string[] properties) {
            await Task.CompletedTask;
            Update(item);
        }
        public int SetProperty<TProp>(Expression<Func<T, bool>> predicate, Expression<Func<T, TProp>> property, TProp value)
        {
            var compiled = predicate.Compile();
            var count = 0;
            foreach(var item in Items.Values.Where(compiled)) {
                // Only a plain property access such as m => m.Name yields a PropertyInfo; any
                // other expression, such as one with a conversion, sets nothing and leaves the
                // count at 0.
                var propertyInfo = (property.Body as MemberExpression)?.Member as PropertyInfo;

                if(propertyInfo != null) {
                    propertyInfo.SetValue(item, value);
                    // The count covers items whose property was set, not every item matching the
                    // predicate.
                    count++;
                }
            }

            return count;
        }

        public Task<int> SetPropertyAsync<TProp>(Expression<Func<T, bool>> predicate, Expression<Func<T, TProp>> property, TProp value) {
            return Task.FromResult(SetProperty(predicate, property, value));
        }

        public Task<QueryResult<TItem>> QueryResultAsync<TItem>(Func<IQueryable<T>, Task<QueryResult<TItem>>> process)
        {
            return process(Items.Values.AsQueryable());
        }

        public Task<TItem> QuerySingleAsync<TItem>(Func<IQueryable<T>, Task<TItem>> process)
        {
            return process(Items.Values.AsQueryable());
        }

        public Task UpdateWhereAsync(Expression<Func<T, bool>> predicate, Action<T> update, Expression<Func<T, object>> include = null)
        {
            // The update action changes each matching item in place, and the include argument
            // plays no part in the result.
            foreach (var item in Items.Values.Where(predicate.Compile())) {
                update(item);
            }

            return Task.CompletedTask;
        }

        public Task UpdateAsync(long id, Action<T> update)
        {
            var item = Get(id);

            // A missing id returns a completed task without calling update.
            if(item == null) {
                return Task.CompletedTask;
            }

            update(item);

            return Task.CompletedTask;
        }

        public void Update(long id, Action<T> update)
        {
            var item = Get(id);

            if(item == null) {
                return;
            }

            update(item);
        }

        public bool Any(Expression<Func<T, bool>> predicate)
        {
            return Items.Values.Any(predicate.Compile());
        }

        public async Task<bool> AnyAsync()
        {
            await Task.CompletedTask;

            return Items.Any();
        }

        public async Task<bool> AnyAsync(Expression<Func<T, bool>> predicate)
        {
            await Task.CompletedTask;
            return Items.Values.Any(predicate.Compile());
        }

        public T First(Expression<Func<T, bool>> predicate)
        {
            return Items.Values.First(predicate.Compile());
        }

        public async Task<T> FirstOrDefaultAsync()
        {
            await Task.CompletedTask;
            return Items.Values.FirstOrDefault();
        }

        public async Task<T> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate)
        {
            await Task.CompletedTask;
            return Items.Values.FirstOrDefault(predicate.Compile());
        }

        public Task UpdateCollectionAsync<TItem>(T item, Func<T, IList<TItem>> collection, Func<TItem, TItem> update, bool insertIfMissing = false) where TItem : class, IModel
        {
            return Task.CompletedTask;
        }

        public Task UpdateObjectAsync<TItem>(TItem item) where TItem : class
        {
            return Task.CompletedTask;
        }

        public Task<TItem> InsertObjectAsync<TItem>(TItem item) where TItem : class
        {
            return Task.FromResult(item);
        }

        public async Task DeleteWhereAsync(Expression<Func<T, bool>> query)
        {
            // The matches are copied to a list first so the dictionary is not changed while it is
            // being enumerated.
            var items = Items.Values.Where(query.Compile()).ToList();
            foreach(var item in items) {
                await DeleteAsync(item);
            }
            await Task.CompletedTask;
        }

        public void UpdateCollection<TItem>(T item, Func<T, IList<TItem>> collection) where TItem : class, IModel
        {
        }

        public void Attach(T item) { }

        public IUaQueryable<T> Where(Expression<Func<T, bool>> predicate)
        {
            // The expression runs through an in-memory queryable and the results are copied into a
            // new table, so later inserts or deletes there leave this table unchanged, though both
            // tables share the item objects.
            return new MemoryTable<T>(Items.Values.AsQueryable().Where(predicate).ToList());
        }

        public async ValueTask<IUaQueryable<T>> WhereAsync(Expression<Func<T, bool>> predicate)
        {
            await Task.CompletedTask;
            return new MemoryTable<T>(Items.Values.AsQueryable().Where(predicate).ToList());
        }

        public IEnumerable<T> Query(Expression<Func<T, bool>> predicate)
        {
            return Items.Values.Where(predicate.Compile());
        }

        /// <summary>
        /// The process function gets a LINQ to Objects queryable over all values, and its task is
        /// returned as is.
        /// </summary>
        public Task<QueryResult<T>> QueryAsync(Func<IQueryable<T>, Task<QueryResult<T>>> process)
        {
            return process(Items.Values.AsQueryable());
        }

        public Task<IEnumerable<T2>> QueryAsync<T2>(Func<IQueryable<T>, Task<IEnumerable<T2>>> process)
        {
            return process(Items.Values.AsQueryable());
        }

        public QueryResult<T> Query(Func<IQueryable<T>, QueryResult<T>> filter)
        {
            return filter(Items.Values.AsQueryable());
        }

        /// <summary>
        /// Returns this same table, because in-memory items need no related data loaded.
        /// </summary>
        public IUaQueryable<T> Include<TK>(Expression<Func<T, TK>> dbref) { return this; }

        public bool Exists(Expression<Func<T, bool>> predicate)
        {
            var del = predicate.Compile();
            return Items.Values.Any(del);
        }

        public void DeleteRange(Func<IQueryable<T>, IEnumerable<T>> query)
        {
            // Each item the query returns is removed by its Id, so items that did not come from
            // this table are removed only if an item with the same Id is stored.
            foreach(var item in query(Items.Values.AsQueryable()))
            {
                Delete(item);
            }
        }

        public void ClearCache() { }
    }
}
