/*
 * Wraps a LiteRepository as an ITable of T. A root table queries the whole collection, and Where
 * or Include return views holding a prepared ILiteQueryable. Writes always go straight to the
 * repository by Id, whether called on a root table or a view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LiteDB;
using PowerShellUniversal;

namespace PowerShellUniversal.Extensibility;

/// <summary>
/// LiteDB adapter; it shares one repository, so Dispose does nothing and views can be reused.
/// </summary>
public class LiteDBTable<T> : ITable<T>
    where T : IModel
{
    /// <summary>
    /// Null for a table built with the public constructor. Set only through the private constructor
    /// used by Where and Include.
    /// </summary>
    private readonly ILiteQueryable<T> _queryable;
    private LiteRepository _liteRepository;

    public LiteDBTable(LiteRepository liteRepository)
    {
        _liteRepository = liteRepository;
    }

    private LiteDBTable(ILiteQueryable<T> queryable, LiteRepository liteRepository)
    {
        _queryable = queryable;
        _liteRepository = liteRepository;
    }

    private ILiteQueryable<T> Queryable
    {
        get
        {
            // Without a prior filter, each read starts a new query over the whole collection.
            if (_queryable == null)
            {
                return _liteRepository.Query<T>();
            }
            else
            {
                return _queryable;
            }
        }
    }

    public void Delete(T item)
    {
        // Deletes by Id alone, so only the item's Id needs to be correct.
        _liteRepository.Delete<T>(item.Id);
    }
   
    public void DeleteMany(BsonExpression predicate, string collectionName = null)
    {
        _liteRepository.DeleteMany<T>(predicate, collectionName);
    }
    public IEnumerable<T> Get()
    {
        return this.ToArray();
    }

    public T Get(long id)
    {
        // A root table sends the Id filter to LiteDB. A view enumerates its own query and compares
        // Ids in memory.
        return _queryable == null
            ? _liteRepository.Query<T>().Where(m => m.Id == id).FirstOrDefault()
            : _queryable.ToEnumerable().FirstOrDefault(m => m.Id == id);
    }

    public T Insert(T item)
    {
        _liteRepository.Insert<T>(item);
        return item;
    }

    public void Update(T item)
    {
        _liteRepository.Update<T>(item);
    }

    public int Count()
    {
        return Queryable.Count();
    }

    public bool Exists()
    {
        return Queryable.Exists();
    }

    public T First()
    {
        return Queryable.First();
    }

    public T FirstOrDefault()
    {
        return Queryable.FirstOrDefault();
    }

    public T[] ToArray()
    {
        return Queryable.ToArray();
    }

    public IEnumerable<T> ToEnumerable()
    {
        return Queryable.ToEnumerable();    
    }

    public List<T> ToList()
    {
        return Queryable.ToList();
    }

    public IDisposableQueryable<T> Where(Expression<Func<T, bool>> predicate)
    {
        // Each call builds a new view over the current query, so the original table is unchanged.
        return new LiteDBTable<T>(this.Queryable.Where(predicate), _liteRepository);
    }

    public IDisposableQueryable<T> Include<K>(Expression<Func<T, K>> dbref)
    {
        // Like Where, this returns a new view. The Include applies only to reads through that
        // view.
        return new LiteDBTable<T>(this.Queryable.Include(dbref), _liteRepository);
    }

    public IEnumerable<T> Page<K>(Expression<Func<T, K>> orderBy, OrderDirection orderDirection, int skip, int take)
    {
        if (orderDirection == OrderDirection.Ascending)
        {
            // Loads every document and then sorts, skips and takes in memory; cost grows with
            // collection size.
            return Queryable
            .ToEnumerable()
            .OrderBy(orderBy.Compile())
            .Skip(skip)
            .Take(take)
            .ToList();
        }
        else
        {
            return Queryable
            .ToEnumerable()
            .OrderByDescending(orderBy.Compile())
            .Skip(skip)
            .Take(take)
            .ToList();
        }
    }

    public void Flush(T item)
    {    
        throw new NotImplementedException();
    }

    public IDisposableQueryable<T> NewQuery()
    {
        // Returns this table itself, since no scope needs opening.
        return this;
    }

    public IEnumerable<T> Query(Func<IUaQueryable<T>, IEnumerable<T>> query)
    {
        // The callback receives this table, root or view, so its filters apply to what it reads.
        return query(this);
    }

    public void Dispose()
    {
    }

    public void DeleteRange(Func<IQueryable<T>, IEnumerable<T>> query)
    {
        // Loads the whole collection and runs the query in memory, then deletes matches one by one
        // by Id; a failure partway leaves earlier deletes done.
        var data = query(this.Queryable.ToArray().AsQueryable());
        foreach (var item in data)
        {
            this.Delete(item);
        }
    }

    public bool Exists(Expression<Func<T, bool>> predicate)
    {
        // On a view, the predicate is compiled and checked in memory over the view's results, not
        // translated by LiteDB.
        return _queryable == null
            ? _liteRepository.Query<T>().Where(predicate).Exists()
            : _queryable.ToEnumerable().Any(predicate.Compile());
    }
}
