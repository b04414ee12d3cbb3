/*
 * Exposes a database table of model type T through a generic table interface backed by Entity
 * Framework Core contexts taken from dependency-injection scopes. Single-shot writes and lookups
 * each create, use and dispose their own scope. Query reads go through the lazy Queryable
 * property, which opens a scope on first use. Where and Include wrap a filtered query in a new
 * SqlTable whose disposable is the parent, so disposing the child releases the parent's scope. The
 * terminal calls such as Count or ToList materialize results and then dispose, so a chain is
 * consumed once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PowerShellUniversal.SQL
{
    public class SqlTable<T> : ITable<T>, IDisposable where T : class, IModel
    {
        private readonly IQueryable<T>? _queryable;
        private PsuDbContext? _dbContext;
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// Whatever must be released when this instance is done: a DI scope it opened, or the
        /// parent SqlTable for a derived query.
        /// </summary>
        private IDisposable? _disposable;

        private SqlTable(IQueryable<T> queryable, IDisposable disposable)
        {
            _disposable = disposable;
            _queryable = queryable;
        }

        private SqlTable(PsuDbContext dbContext, IDisposable? disposable)
        {
            _dbContext = dbContext;
            _disposable = disposable;
        }

        public SqlTable(IServiceProvider serviceProvider) {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Picks a source in order: open a new scope if nothing exists yet and a service provider
        /// is available, else reuse the context, else the wrapped query. After Dispose clears the
        /// context, the next access on a provider-built table opens a fresh scope.
        /// </summary>
        IQueryable<T> Queryable
        {
            get
            {
                if (_queryable == null && _dbContext == null && _serviceProvider != null)
                {
                    var scope = _serviceProvider.CreateScope();
                    _dbContext = scope.ServiceProvider.GetRequiredService<PsuDbContext>();
                    // Stored so Dispose releases the scope, and with it the context, once a
                    // terminal call finishes.
                    _disposable = scope;
                    return _dbContext.Set<T>();
                }
                else if (_dbContext != null)
                {
                    return _dbContext.Set<T>();
                }
                else if (_queryable != null)
                {
                    return _queryable;

                }
                else
                {
                    throw new Exception("Queryable is null.");
                }
            }
        }

        public void Delete(T item)
        {
            // An entity with a default key is treated as never saved, so nothing is removed.
            if (item.Id == default)
                return;

            using (var scope = _serviceProvider.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<PsuDbContext>();
                context.Set<T>().Remove(item);
                context.SaveChanges();
            }
        }

        public IEnumerable<T> Get()
        {
            return ToArray();
        }

        public T Get(long id)
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<PsuDbContext>();
                return context.Set<T>().Where(m => m.Id == id).FirstOrDefault();
            }
        }

        public T Insert(T item)
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<PsuDbContext>();

                // Marking the detached entity as Added attaches it without a prior query, so
                // SaveChanges issues an insert.
                context.Entry(item).State = EntityState.Added;

                context.SaveChanges();

                // Clear change tracker.
                context.Entry(item).State = EntityState.Detached;

                return item;
            }
        }

        public void Update(T item)
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<PsuDbContext>();
                // Plain-text job logs are appended in SQL rather than overwritten: stored "abc"
                // plus log.Log "def" becomes "abcdef". The interpolated values become command
                // parameters.
                if (item is JobLog log && !log.Json)
                {
                    context.Database.ExecuteSqlInterpolated($@"
                    UPDATE JobLog
                    SET Log = CONCAT(Log, {log.Log})
                    WHERE Id = {log.Id}
                ");
                }
                else
                {
                    // Marking the whole entity Modified makes SaveChanges write every mapped
                    // column, not just the changed ones.
                    context.Entry(item).State = EntityState.Modified;
                    context.SaveChanges();

                    // Clear change tracker.
                    context.Entry(item).State = EntityState.Detached;
                }
            }
        }

        public int Count()
        {
            return DisposeAfterCall(m => m.Count());
        }

        public bool Exists()
        {
            return DisposeAfterCall(m => m.Any());
        }

        public T First()
        {
            return DisposeAfterCall(m => m.First());
        }

        public T FirstOrDefault()
        {
            return DisposeAfterCall(m => m.FirstOrDefault());
        }

        public T[] ToArray()
        {
            return DisposeAfterCall(m => m.ToArray());
        }

        public IEnumerable<T> ToEnumerable()
        {
            return DisposeAfterCall(m => m.ToArray());
        }

        public List<T> ToList()
        {
            return DisposeAfterCall(m => m.ToList());
        }

        public IDisposableQueryable<T> Where(Expression<Func<T, bool>> predicate)
        {
            // Passing this as the disposable chains cleanup. For table.Where(p).Count(), the child
            // counts, disposes itself, which disposes the parent and its scope.
            return new SqlTable<T>(Queryable.Where(predicate), this);
        }

        public IDisposableQueryable<T> Include<K>(Expression<Func<T, K>> dbref)
        {
            return new SqlTable<T>(Queryable.Include(dbref), this);
        }

        public IEnumerable<T> Page<K>(Expression<Func<T, K>> orderBy, OrderDirection orderDirection, int skip, int take)
        {
            if (orderDirection == OrderDirection.Asc)
            {
                // Compiling the expression binds to the in-memory Enumerable.OrderBy, so sorting,
                // skipping and taking run over rows read from the query.
                return Queryable.OrderBy(orderBy.Compile()).Skip(skip).Take(take).ToList();
            }

            return Queryable.OrderByDescending(orderBy.Compile()).Skip(skip).Take(take).ToList();
        }

        public IEnumerable<T> Query(Func<IUaQueryable<T>, IEnumerable<T>> query)
        {
            var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PsuDbContext>();
            // The caller's query runs against a table bound to this scope, and the scope is
            // released when the callback returns.
            using (var nQuery = new SqlTable<T>(context, scope))
            {
                return query(nQuery);
            }
        }

        public IDisposableQueryable<T> NewQuery()
        {
            var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PsuDbContext>();
            // The caller owns the returned table and must dispose it to release the scope.
            return new SqlTable<T>(context, scope);
        }

        public void Flush(T item)
        {
            // No action, we do not cache
        }

        /// <summary>
        /// The result is computed before Dispose, so materializing calls like ToArray read their
        /// rows while the context is still alive.
        /// </summary>
        X DisposeAfterCall<X>(Func<IQueryable<T>, X> call)
        {
            var returnValue = call(Queryable);
            Dispose();
            return returnValue;
        }

        public void Dispose()
        {
            _disposable?.Dispose();
            // Clearing both fields makes repeated Dispose calls harmless and lets the Queryable
            // getter open a new scope later.
            _disposable = null;
            _dbContext = null;
        }

        public void DeleteRange(Func<IQueryable<T>, IEnumerable<T>> query)
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PsuDbContext>();
            var dbSet = context.Set<T>();
            // The entities come from the same context that removes them, so they are already
            // tracked when RemoveRange marks them deleted.
            context.RemoveRange(query.Invoke(dbSet));
            context.SaveChanges();
        }

        public bool Exists(Expression<Func<T, bool>> predicate)
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<PsuDbContext>();
            var dbSet = context.Set<T>();
            // This uses its own short-lived scope and ignores any filter or context held by this
            // instance.
            return dbSet.Any(predicate);
        }
    }

}
