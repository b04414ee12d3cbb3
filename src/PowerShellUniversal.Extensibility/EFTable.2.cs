/*
 * Exposes the Entity Framework Core set of T as a table, where the DbContext is resolved from a
 * service provider by a configured context type. Writes and single lookups each open their own DI
 * scope and dispose it before returning. Query chains work differently. The root table opens a
 * scope on its first read. Where and Include wrap the current queryable in a new table whose
 * disposal reaches back to its parent. Terminal calls such as Count or ToList dispose that chain
 * once they finish. NewQuery and Query hand out tables bound to a fresh scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace PowerShellUniversal.Extensibility;

public class EFTable<T> : ITable<T>
    where T : class, IModel
{
    /// <summary>
    /// Set only on tables built by Where and Include; when set, reads run against it instead of a
    /// DbSet.
    /// </summary>
    private IQueryable<T> _queryable;
    /// <summary>
    /// Context from a scope this table opened or was given; Dispose clears it, so the next read on
    /// a root table opens a new scope.
    /// </summary>
    private DbContext _dbContext;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// What Dispose releases: a DI scope, or for a derived table its parent table, so disposing a
    /// chain reaches the scope at its root.
    /// </summary>
    private IDisposable _disposable;
    private Type DbContextType { get; }

    private EFTable(IQueryable<T> queryable, IDisposable disposable)
    {
        _disposable = disposable;
        _queryable = queryable;
    }

    private EFTable(DbContext dbContext, IDisposable disposable)
    {
        _dbContext = dbContext;
        _disposable = disposable;
    }

    public EFTable(Type dbContextType, IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        this.DbContextType = dbContextType;
    }

    private IQueryable<T> Queryable
    {
        get
        {
            // A root table with no live context opens a scope here and keeps it until Dispose,
            // because results are read after this getter returns.
            if (_queryable == null && _dbContext == null && _serviceProvider != null)
            {
                var scope = _serviceProvider.CreateScope();
                _dbContext = scope.ServiceProvider.GetRequiredService(DbContextType) as DbContext;
                _disposable = scope;
                return _dbContext.Set<T>();
            }
            else if (_dbContext != null)
            {
                return _dbContext.Set<T>();
            }
            else if (_queryable == null)
            {
                // A table built from a context has no provider, so once Dispose has cleared its
                // context it cannot reopen a scope and ends here.
                throw new Exception("Queryable is null.");
            }

            return _queryable;
        }
    }

    public void Delete(T item)
    {
        // An Id of 0 is treated as never saved, so nothing is removed.
        if (item.Id != 0)
        {
            using (var scope = _serviceProvider.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService(DbContextType) as DbContext;
                context.Set<T>().Remove(item);
                context.SaveChanges();
            }
        }
    }

    public IEnumerable<T> Get()
    {
        return this.ToArray();
    }

    public T Get(long id)
    {
        using (var scope = _serviceProvider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService(DbContextType) as DbContext;
            return context.Set<T>().Where(m => m.Id == id).FirstOrDefault();
        }
    }

    public T Insert(T item)
    {
        using (var scope = _serviceProvider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService(DbContextType) as DbContext;
            // Marking the entity Added attaches it without a query; after SaveChanges it is
            // detached so it keeps no link to a context that is disposed with the scope.
            context.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Added;
            context.SaveChanges();
            context.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Detached;

            return item;
        }
    }

    public void Update(T item)
    {
        using (var scope = _serviceProvider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService(DbContextType) as DbContext;

            // Modified flags every property, so the whole row is written, not only the changed
            // columns.
            context.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
            context.SaveChanges();
            context.Entry(item).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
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

    /// <summary>
    /// The new table keeps this one as its disposable, so disposing the result after a terminal
    /// call also disposes this table and its scope.
    /// </summary>
    public IDisposableQueryable<T> Where(Expression<Func<T, bool>> predicate)
    {
        return new EFTable<T>(Queryable.Where(predicate), (IDisposable)this);
    }

    public IDisposableQueryable<T> Include<K>(Expression<Func<T, K>> dbref)
    {
        return new EFTable<T>(Queryable.Include<T, K>(dbref), (IDisposable)this);
    }

    public IEnumerable<T> Page<K>(Expression<Func<T, K>> orderBy, OrderDirection orderDirection, int skip, int take)
    {
        if (orderDirection == OrderDirection.Ascending)
        {
            // Compiling orderBy turns this into in-memory LINQ: rows are read, then sorted,
            // skipped and taken in process; with skip 20 and take 10 the result is items 21 to 30
            // of the sorted sequence.
            return Queryable
            .OrderBy(orderBy.Compile())
            .Skip(skip)
            .Take(take)
            .ToList();
        }
        else
        {
            return Queryable
            .OrderByDescending(orderBy.Compile())
            .Skip(skip)
            .Take(take)
            .ToList();
        }
    }

    public IEnumerable<T> Query(Func<IUaQueryable<T>, IEnumerable<T>> query)
    {
        var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService(DbContextType) as DbContext;
        // Disposing uq disposes the scope once query has run.
        using (var uq = new EFTable<T>(context, (IDisposable)scope))
        {
            return query(uq);
        }
    }

    /// <summary>
    /// The caller owns the returned table and disposes it to release the scope.
    /// </summary>
    public IDisposableQueryable<T> NewQuery()
    {
        var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService(DbContextType) as DbContext;
        return new EFTable<T>(context, scope);
    }

    public void Flush(T item)
    {
    }

    /// <summary>
    /// Runs one terminal operation on the current queryable, then disposes this table even if the
    /// call throws.
    /// </summary>
    private X DisposeAfterCall<X>(Func<IQueryable<T>, X> call)
    {
        try
        {
            return call(this.Queryable);
        }
        finally
        {
            this.Dispose();
        }
    }

    public void Dispose()
    {
        _disposable?.Dispose();
        _disposable = null;
        _dbContext = null;
    }

    public void DeleteRange(Func<IQueryable<T>, IEnumerable<T>> query)
    {
        using(var scope = _serviceProvider.CreateScope()) 
        {
            var context = scope.ServiceProvider.GetRequiredService(DbContextType) as DbContext;
            // The query is applied to the set, and all of its results are removed and saved in one
            // call.
            context.RemoveRange(query(context.Set<T>()));
            context.SaveChanges();
        }
    }

    public bool Exists(Expression<Func<T, bool>> predicate)
    {
        using (var scope = _serviceProvider.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService(DbContextType) as DbContext;
            return context.Set<T>().Any(predicate);
        }
    }
}
