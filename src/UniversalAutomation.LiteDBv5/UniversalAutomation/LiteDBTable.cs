/*
 * Exposes a LiteDB collection of models as a chainable table: Where, Skip, Limit and Include each
 * return a new LiteDBTable holding the refined query while sharing the same repository, and
 * methods such as Count, First, ToArray or Page run that query. Insert, Update and Delete go
 * straight to the repository and ignore any filters built up on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using LiteDB;
using PowerShellUniversal;

namespace UniversalAutomation
{
    public class LiteDBTable<T>
        : ITable<T>
        where T : IModel
    {
        /// <summary>
        /// Null on a table made through the public constructor; set only by the private constructor
        /// when a query operator wraps a refined query.
        /// </summary>
        private readonly LiteQueryable<T> _queryable;
        private LiteRepository _liteRepository;

        public LiteDBTable(LiteRepository liteRepository)
        {
            _liteRepository = liteRepository;
        }

        private LiteDBTable(LiteQueryable<T> queryable, LiteRepository liteRepository)
        {
            _queryable = queryable;
            _liteRepository = liteRepository;
        }

        /// <summary>
        /// With no stored query, every access starts a fresh Query&lt;T&gt;() over the whole
        /// collection, so calls on the root table never share state with earlier chained calls.
        /// </summary>
        private LiteQueryable<T> Queryable => _queryable ?? _liteRepository.Query<T>();

        public void Delete(T item)
        {
            // Matches only on Id, so any model with the same Id is removed regardless of other
            // field values.
            _liteRepository.Delete<T>(x => x.Id == item.Id);
        }

        public IEnumerable<T> Get()
        {
            return ToArray();
        }

        public T Get(long id)
        {
            return Queryable.Where(m => m.Id == id).FirstOrDefault();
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

        public IUaQueryable<T> Limit(int limit)
        {
            return new LiteDBTable<T>(Queryable.Limit(limit), _liteRepository);
        }

        public T Single()
        {
            return Queryable.Single();
        }

        public IUaQueryable<T> Skip(int skip)
        {
            return new LiteDBTable<T>(Queryable.Skip(skip), _liteRepository);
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

        public IUaQueryable<T> Where(Expression<Func<T, bool>> predicate)
        {
            return new LiteDBTable<T>(Queryable.Where(predicate), _liteRepository);
        }

        public IUaQueryable<T> Include<K>(Expression<Func<T, K>> dbref)
        {
            return new LiteDBTable<T>(Queryable.Include(dbref), _liteRepository);
        }

        public IEnumerable<T> Page<K>(Expression<Func<T, K>> orderBy, OrderDirection orderDirection, int skip, int take)
        {
            if(orderDirection == OrderDirection.Ascending) {
                // Loads every matching document into memory and sorts there with the compiled key,
                // so skip 20 and take 10 return items 21 to 30 of the sorted sequence; ToList
                // fixes the page before returning.
                return Queryable.ToEnumerable().OrderBy(orderBy.Compile()).Skip(skip).Take(take).ToList();
            }

            return Queryable.ToEnumerable().OrderByDescending(orderBy.Compile()).Skip(skip).Take(take).ToList();
        }
    }
}
