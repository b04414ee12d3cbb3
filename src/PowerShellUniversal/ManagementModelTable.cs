/*
 * Decorates an ITable<T> so that each insert, update, delete and property-set call is handed to
 * ManagementModelMutation as a delegate wrapping the matching call on the inner table. Reads,
 * counts, existence checks, paging and query composition call the inner table directly. Callers
 * are expected to go through Wrap, which adds the decorator only for the fixed set of model types
 * in RequiresGate and does not stack a second layer on a table that is already wrapped. The
 * wrapper holds no state beyond the inner table reference, so read results and cache clearing come
 * from that inner table.
 */
using System;
using System.Threading.Tasks;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Intelligence;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal
{
    /// <summary>
    /// Transparent wrapper over <see cref="ITable{TItem}"/> that routes all write
    /// methods through <see cref="PowerShellUniversal.Platform.ManagementModelMutation"/>.
    /// Read and query methods are passed straight through to the inner table.
    /// </summary>
    internal sealed class ManagementModelTable<T> : ITable<T>, ICacheable, IUaQueryable<T>
        where T : IModel
    {
        /// <summary>
        /// The single table every member forwards to; it is set once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly ITable<T> _inner;

        /// <summary>
        /// Wraps unconditionally with no RequiresGate check; Wrap is the path that applies the type
        /// filter.
        /// </summary>
        public ManagementModelTable(ITable<T> table)
        {
            _inner = table;
        }

        /// <summary>
        /// Compares exact types, so a subclass of a listed model does not match; for example T =
        /// Tag yields true, while any T outside these fourteen yields false and Wrap returns the
        /// table untouched.
        /// </summary>
        internal static bool RequiresGate =>
            typeof(T) == typeof(ExecutionEnvironment)
            || typeof(T) == typeof(Tag)
            || typeof(T) == typeof(Trigger)
            || typeof(T) == typeof(Role)
            || typeof(T) == typeof(Identity)
            || typeof(T) == typeof(Vault)
            || typeof(T) == typeof(RateLimitRule)
            || typeof(T) == typeof(EndpointDocumentation)
            || typeof(T) == typeof(AiAgent)
            || typeof(T) == typeof(AiTool)
            || typeof(T) == typeof(McpServer)
            || typeof(T) == typeof(PortalPage)
            || typeof(T) == typeof(PortalComponent)
            || typeof(T) == typeof(PortalComponentProperty);

        /// <summary>
        /// Returns the original instance when no gating is needed, so callers may receive either
        /// the decorator or the table they passed in.
        /// </summary>
        internal static ITable<T> Wrap(ITable<T> table)
        {
            // The type test stops double wrapping: for T = Role, Wrap(Wrap(t)) gives back the same
            // single decorator as Wrap(t), so each mutation is routed through
            // ManagementModelMutation once rather than twice.
            if (RequiresGate && !(table is ManagementModelTable<T>))
            {
                return new ManagementModelTable<T>(table);
            }
            return table;
        }

        // ---- ITable<T> write methods ----

        public T Insert(T item) =>
            ManagementModelMutation.Run(() => _inner.Insert(item));

        /// <summary>
        /// The inner call sits inside a lambda, so the inner task is not created until RunAsync
        /// invokes the delegate; calling _inner.InsertAsync directly here would start the write
        /// before the mutation runner gets control.
        /// </summary>
        public System.Threading.Tasks.Task<T> InsertAsync(T item) =>
            ManagementModelMutation.RunAsync(() => _inner.InsertAsync(item));

        /// <summary>
        /// If the enumerable is lazy, it is enumerated by the inner table inside the Run delegate,
        /// not by this wrapper.
        /// </summary>
        public void InsertRange(System.Collections.Generic.IEnumerable<T> items) =>
            ManagementModelMutation.Run(() => _inner.InsertRange(items));

        public System.Threading.Tasks.Task InsertRangeAsync(System.Collections.Generic.IEnumerable<T> items) =>
            ManagementModelMutation.RunAsync(() => _inner.InsertRangeAsync(items));

        public void Delete(T item) =>
            ManagementModelMutation.Run(() => _inner.Delete(item));

        public System.Threading.Tasks.Task DeleteAsync(T item) =>
            ManagementModelMutation.RunAsync(() => _inner.DeleteAsync(item));

        /// <summary>
        /// Unlike the async variant, which takes concrete items, this overload takes a selector
        /// over IQueryable&lt;T&gt;; the inner table evaluates that selector within the Run
        /// delegate.
        /// </summary>
        public void DeleteRange(
            System.Func<System.Linq.IQueryable<T>, System.Collections.Generic.IEnumerable<T>> query) =>
            ManagementModelMutation.Run(() => _inner.DeleteRange(query));

        public System.Threading.Tasks.Task DeleteRangeAsync(
            System.Collections.Generic.IEnumerable<T> items) =>
            ManagementModelMutation.RunAsync(() => _inner.DeleteRangeAsync(items));

        public void Update(T item) =>
            ManagementModelMutation.Run(() => _inner.Update(item));

        public void Update<TProp>(T item, System.Linq.Expressions.Expression<System.Func<T, TProp>> updates) =>
            ManagementModelMutation.Run(() => _inner.Update(item, updates));

        /// <summary>
        /// Property names are forwarded exactly as given; the inner table decides which members
        /// they match.
        /// </summary>
        public void Update(T item, params string[] properties) =>
            ManagementModelMutation.Run(() => _inner.Update(item, properties));

        public System.Threading.Tasks.Task UpdateAsync(T item) =>
            ManagementModelMutation.RunAsync(() => _inner.UpdateAsync(item));

        public System.Threading.Tasks.Task UpdateAsync<TProp>(
            T item, System.Linq.Expressions.Expression<System.Func<T, TProp>> updates) =>
            ManagementModelMutation.RunAsync(() => _inner.UpdateAsync(item, updates));

        /// <summary>
        /// The update action is applied to whatever entity the inner table resolves for the id, and
        /// that whole call runs inside the delegate given to RunAsync.
        /// </summary>
        public System.Threading.Tasks.Task UpdateAsync(long id, System.Action<T> update) =>
            ManagementModelMutation.RunAsync(() => _inner.UpdateAsync(id, update));

        public System.Threading.Tasks.Task UpdateAsync(T item, params string[] properties) =>
            ManagementModelMutation.RunAsync(() => _inner.UpdateAsync(item, properties));

        /// <summary>
        /// The delegate yields the inner table's row count, and this method returns whatever int
        /// Run gives back.
        /// </summary>
        public int SetProperty<TProp>(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate,
            System.Linq.Expressions.Expression<System.Func<T, TProp>> property,
            TProp value) =>
            ManagementModelMutation.Run(() => _inner.SetProperty(predicate, property, value));

        public System.Threading.Tasks.Task<int> SetPropertyAsync<TProp>(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate,
            System.Linq.Expressions.Expression<System.Func<T, TProp>> property,
            TProp value) =>
            ManagementModelMutation.RunAsync(() => _inner.SetPropertyAsync(predicate, property, value));

        /// <summary>
        /// include defaults to null and is forwarded unchanged, so the inner table decides what a
        /// missing include means.
        /// </summary>
        public System.Threading.Tasks.Task UpdateWhereAsync(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate,
            System.Action<T> update,
            System.Linq.Expressions.Expression<System.Func<T, object>> include = null) =>
            ManagementModelMutation.RunAsync(() => _inner.UpdateWhereAsync(predicate, update, include));

        public System.Threading.Tasks.Task DeleteWhereAsync(
            System.Linq.Expressions.Expression<System.Func<T, bool>> query) =>
            ManagementModelMutation.RunAsync(() => _inner.DeleteWhereAsync(query));

        // ---- ICacheable (1 method) ----

        public void ClearCache() => _inner.ClearCache();

        // ---- Read-only methods (pass-through) ----

        public System.Collections.Generic.IEnumerable<T> Get() => _inner.Get();

        /// <summary>
        /// From here on no call passes through ManagementModelMutation; these reads reach the inner
        /// table directly.
        /// </summary>
        public System.Threading.Tasks.ValueTask<System.Collections.Generic.IEnumerable<T>> GetAsync() =>
            _inner.GetAsync();

        public T Get(long id) => _inner.Get(id);

        public System.Threading.Tasks.ValueTask<T> GetAsync(long id) => _inner.GetAsync(id);

        /// <summary>
        /// The process function receives the inner table's IQueryable, so any query it composes is
        /// executed by the inner table.
        /// </summary>
        public System.Threading.Tasks.Task<QueryResult<TItem>> QueryResultAsync<TItem>(
            System.Func<System.Linq.IQueryable<T>, System.Threading.Tasks.Task<QueryResult<TItem>>> process) =>
            _inner.QueryResultAsync(process);

        public System.Threading.Tasks.Task<TItem> QuerySingleAsync<TItem>(
            System.Func<System.Linq.IQueryable<T>, System.Threading.Tasks.Task<TItem>> process) =>
            _inner.QuerySingleAsync(process);

        public bool Any(System.Linq.Expressions.Expression<System.Func<T, bool>> predicate) =>
            _inner.Any(predicate);

        public System.Threading.Tasks.Task<bool> AnyAsync() =>
            _inner.AnyAsync();

        public System.Threading.Tasks.Task<bool> AnyAsync(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate) =>
            _inner.AnyAsync(predicate);

        // ---- IUaQueryable<T> bridge methods (delegate through to _inner path) ----

        public T First(System.Linq.Expressions.Expression<System.Func<T, bool>> predicate) =>
            _inner.First(predicate);

        public System.Threading.Tasks.Task<T> FirstOrDefaultAsync() =>
            _inner.FirstOrDefaultAsync();

        public System.Threading.Tasks.Task<T> FirstOrDefaultAsync(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate) =>
            _inner.FirstOrDefaultAsync(predicate);

        /// <summary>
        /// Count and the other synchronous helpers below add no filtering of their own and return
        /// the inner result as is.
        /// </summary>
        public int Count() => _inner.Count();

        public System.Threading.Tasks.ValueTask<int> CountAsync() =>
            _inner.CountAsync();

        public System.Threading.Tasks.ValueTask<int> CountAsync(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate) =>
            _inner.CountAsync(predicate);

        public bool Exists() => _inner.Exists();

        public bool Exists(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate) =>
            _inner.Exists(predicate);

        public T First() => _inner.First();

        public T FirstOrDefault() => _inner.FirstOrDefault();

        public T FirstOrDefault(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate) =>
            _inner.FirstOrDefault(predicate);

        public T[] ToArray() => _inner.ToArray();

        public System.Collections.Generic.IEnumerable<T> ToEnumerable() => _inner.ToEnumerable();

        public System.Collections.Generic.List<T> ToList() => _inner.ToList();

        // ---- Query composition methods ----

        public IUaQueryable<T> Where(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate) =>
            _inner.Where(predicate);

        /// <summary>
        /// As with Where, the queryable produced here is the inner table's own object rather than
        /// this wrapper, so calls made on it afterwards go straight to the inner table.
        /// </summary>
        public System.Threading.Tasks.ValueTask<IUaQueryable<T>> WhereAsync(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate) =>
            _inner.WhereAsync(predicate);

        public System.Collections.Generic.IEnumerable<T> Query(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate) =>
            _inner.Query(predicate);

        public System.Threading.Tasks.Task<QueryResult<T>> QueryAsync(
            System.Func<System.Linq.IQueryable<T>, System.Threading.Tasks.Task<QueryResult<T>>> process) =>
            _inner.QueryAsync(process);

        public System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<T2>> QueryAsync<T2>(
            System.Func<System.Linq.IQueryable<T>, System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<T2>>> process) =>
            _inner.QueryAsync<T2>(process);

        /// <summary>
        /// Include likewise returns the inner table's queryable instead of a new decorator.
        /// </summary>
        public IUaQueryable<T> Include<T1>(
            System.Linq.Expressions.Expression<System.Func<T, T1>> dbref) =>
            _inner.Include(dbref);

        /// <summary>
        /// skip and take are passed on without checks; how zero or negative values behave depends
        /// on the inner table.
        /// </summary>
        public System.Collections.Generic.IEnumerable<T> Page<K>(
            System.Linq.Expressions.Expression<System.Func<T, K>> orderBy,
            OrderDirection orderDirection, int skip, int take) =>
            _inner.Page(orderBy, orderDirection, skip, take);

        /// <summary>
        /// Filtering by predicate, ordering and paging are all done by the inner table in a single
        /// call.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<T>> PageAsync<K>(
            System.Linq.Expressions.Expression<System.Func<T, bool>> predicate,
            System.Linq.Expressions.Expression<System.Func<T, K>> orderBy,
            OrderDirection orderDirection, int skip, int take) =>
            _inner.PageAsync(predicate, orderBy, orderDirection, skip, take);
    }
}
