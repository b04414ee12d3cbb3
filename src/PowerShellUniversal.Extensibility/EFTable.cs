/*
 * Stores and reads rows of model T through Entity Framework Core. Every call opens a new DI scope,
 * gets a TContext from IEFContextFactory with the instance's local and exclusive flags, does its
 * work and disposes the context before returning. Writes on exclusive instances are serialised by
 * a writer lock shared per TContext/T pair, and most tracked saves go through SaveWithRetry or its
 * async twin. After a successful save, those methods reload a static cache for instances built
 * with cache on. Reads without a predicate on a caching instance answer from that cache, while
 * predicate, paging and callback queries always go to the database through Queryable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;

namespace PowerShellUniversal.Extensibility
{
	public partial class EFTable<TContext, T> : ITable<T>, ICacheable, IUaQueryable<T> where TContext : PSUDataContext where T : class, IModel
	{
		/// <summary>
		/// The local and exclusive values are passed to the context factory on every call.
		/// Exclusive also decides whether writes wait on WriterLock, and cache decides whether this
		/// instance reads from and reloads the shared Cache.
		/// </summary>
		public EFTable(IServiceProvider serviceProvider, bool local, bool exclusive, bool cache = false)
		{
			this._serviceProvider = serviceProvider;
			this._local = local;
			this._exclusive = exclusive;
			this._cache = cache;
		}

		/// <summary>
		/// Rebuilds the shared cache from the database. Entries are replaced in place, so readers
		/// on other threads do not see the cache emptied during the refill.
		/// </summary>
		private void RefreshCache(DbContext dbContext)
		{
			if (!this._cache)
			{
				return;
			}
			// Going through Queryable means the cache holds the same rows that reads see, Variable
			// subclasses excluded. Each refresh reads the whole table.
			T[] array = EFTable<TContext, T>.Queryable(dbContext).ToArray<T>();
			EFTable<TContext, T>.ReplaceCache(array);
		}

		// TryAdd fails only on a duplicate key. If any Id repeats, the whole cache is dropped
		// rather than left half-filled.
		private static void ReplaceCache(T[] array)
		{
			// Entries go into a fresh dictionary first, so a duplicate is found before the shared
			// Cache is touched at all.
			Dictionary<string, T> fresh = new Dictionary<string, T>();
			// Any stops at the first TryAdd that fails. For Ids 1, 2, 2, the second 2 is rejected,
			// Any returns true and the cache is cleared instead of holding 1 and 2.
			if (array.Any((T item) => !fresh.TryAdd(item.Id.ToString(), item)))
			{
				EFTable<TContext, T>.Cache.Clear();
				return;
			}
			foreach (KeyValuePair<string, T> pair in fresh)
			{
				// Assigning by key overwrites existing entries in place, so a key that stays
				// present never goes missing for a concurrent reader.
				EFTable<TContext, T>.Cache[pair.Key] = pair.Value;
			}
			// ConcurrentDictionary.Keys returns a snapshot, so removing entries inside this loop
			// does not break the enumeration.
			foreach (string key in EFTable<TContext, T>.Cache.Keys)
			{
				if (!fresh.ContainsKey(key))
				{
					// Stale keys are removed only after the new values are in. For a cache of
					// {1,2,3} and fresh data of {2,3,4}, entries 2 and 3 are overwritten, 4 is
					// added and then 1 is removed.
					EFTable<TContext, T>.Cache.TryRemove(key, out T _);
				}
			}
		}

		/// <summary>
		/// Async twin of RefreshCache. It reads the table with ToArrayAsync and then applies the
		/// same ReplaceCache step.
		/// </summary>
		private async Task RefreshCacheAsync(DbContext dbContext)
		{
			if (this._cache)
			{
				T[] array = await EntityFrameworkQueryableExtensions.ToArrayAsync<T>(EFTable<TContext, T>.Queryable(dbContext), default(CancellationToken));
				EFTable<TContext, T>.ReplaceCache(array);
			}
		}

		/// <summary>
		/// For Variable, rows of derived types share the set, so the exact-type filter keeps
		/// subclasses out. Every read and bulk operation goes through this, so Variable counts,
		/// deletes and updates never touch derived rows. The filter must stay translatable by EF;
		/// GetType() == typeof(...) is used as a discriminator check.
		/// </summary>
		private static IQueryable<T> Queryable(DbContext dbContext)
		{
			IQueryable<T> result;
			// The check depends only on the closed generic type, so each EFTable<TContext, T>
			// always takes the same branch.
			if (typeof(T) == typeof(Variable))
			{
				IQueryable<Variable> models = dbContext.Set<Variable>();
				// The double cast through object is needed because IQueryable<Variable> does not
				// convert to IQueryable<T> at compile time. It always holds at run time, because
				// this branch runs only when T is Variable.
				result = (IQueryable<T>)(object)models.Where((Variable m) => m.GetType() == typeof(Variable));
			}
			else
			{
				result = dbContext.Set<T>();
			}
			return result;
		}

		/// <summary>
		/// Locking, retry, cache refresh and the exception unwrapping all happen in
		/// InsertObjectAsync.
		/// </summary>
		public virtual async Task<T> InsertAsync(T item)
		{
			return await this.InsertObjectAsync<T>(item);
		}

		/// <summary>
		/// Inserts in batches of 1000, saving after each batch. A failure partway leaves the
		/// earlier batches committed. For example, 2500 items give saves of 1000, 1000 and 500. An
		/// empty input does no save at all.
		/// </summary>
		public void InsertRange(IEnumerable<T> items)
		{
			if (this._exclusive)
			{
				// The lock is taken before the scope and context are created, so for exclusive
				// tables the whole batch sequence runs under one hold of the lock.
				EFTable<TContext, T>.WriterLock.Wait();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						int skip = 0;
						// The input is materialised once, so a lazy sequence is enumerated only a
						// single time across the batches.
						T[] array = items as T[] ?? items.ToArray<T>();
						// Batches are slices of the materialised array. The loop ends as soon as a
						// slice comes back empty, so 2000 items give two saves and a third, empty
						// slice.
						T[] array2 = array.Skip(skip).Take(1000).ToArray<T>();
						while (array2.Length != 0)
						{
							// Entities from earlier batches stay tracked in the same context. Each
							// later SaveChanges therefore scans a growing change tracker, although
							// only the new batch is inserted.
							dbContext.Set<T>().AddRange(array2);
							// Each batch gets its own retries. On a retry the same context writes
							// again whatever is still Added, while rows from earlier batches are
							// already Unchanged and are not resent.
							this.SaveWithRetry(dbContext);
							skip += 1000;
							// The next batch is taken by skipping again from the start of the
							// array, advanced by the fixed batch size of 1000.
							array2 = array.Skip(skip).Take(1000).ToArray<T>();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		/// <summary>
		/// Async twin of InsertRange, with the same 1000-row batches, per-batch saves and
		/// partial-commit behaviour on failure.
		/// </summary>
		public async Task InsertRangeAsync(IEnumerable<T> items)
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						int skip = 0;
						T[] array = items as T[] ?? items.ToArray<T>();
						T[] array2 = array.Skip(skip).Take(1000).ToArray<T>();
						while (array2.Length != 0)
						{
							await dbContext.Set<T>().AddRangeAsync(array2);
							await this.SaveWithRetryAsync(dbContext);
							skip += 1000;
							array2 = array.Skip(skip).Take(1000).ToArray<T>();
						}
					}
					finally
					{
						if (dbContext != null)
						{
							// The context is disposed inside the scope and before the lock is
							// released in the outer finally. The same order is kept in every async
							// method below.
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		/// <summary>
		/// Items with Id 0 are treated as never saved and ignored. Identity references are cleared
		/// and saved first, so the row delete does not hit a reference to it.
		/// </summary>
		public void Delete(T item)
		{
			if (this._exclusive)
			{
				EFTable<TContext, T>.WriterLock.Wait();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						// The Id check comes before any database work, so an unsaved item costs
						// only a scope and a context.
						if (item.Id != 0L)
						{
							// The helper's boolean result decides whether an extra save runs. That
							// save also refreshes the cache, so a caching table is refreshed twice
							// on this path.
							if (EFTable<TContext, T>.ClearIdentityReferences(dbContext, item))
							{
								this.SaveWithRetry(dbContext);
							}
							// Remove on a detached item attaches it and marks it Deleted, so EF
							// deletes by key without loading the row first.
							dbContext.Set<T>().Remove(item);
							this.SaveWithRetry(dbContext);
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		/// <summary>
		/// Async twin of Delete. It has the same Id 0 skip and the same two-step save for identity
		/// references.
		/// </summary>
		public async Task DeleteAsync(T item)
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						if (item.Id != 0L)
						{
							if (await EFTable<TContext, T>.ClearIdentityReferencesAsync(dbContext, item))
							{
								await this.SaveWithRetryAsync(dbContext);
							}
							dbContext.Set<T>().Remove(item);
							await this.SaveWithRetryAsync(dbContext);
						}
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		public IEnumerable<T> Get()
		{
			// Goes through ToArray, so cache or database is chosen there, and the caller gets an
			// array copy.
			return this.ToArray();
		}

		/// <summary>
		/// With the cache on, this returns the live ConcurrentDictionary value collection rather
		/// than a copy. Later refreshes can change what the caller sees.
		/// </summary>
		public async ValueTask<IEnumerable<T>> GetAsync()
		{
			IEnumerable<T> result;
			if (this._cache)
			{
				result = EFTable<TContext, T>.Cache.Values;
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						// Without the cache, the rows are read into an array before the context is
						// disposed.
						result = await EntityFrameworkQueryableExtensions.ToArrayAsync<T>(EFTable<TContext, T>.Queryable(dbContext), default(CancellationToken));
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// The cache lookup converts the id to the same string key used when filling it. A miss
		/// gives null without falling back to the database.
		/// </summary>
		public T Get(long id)
		{
			T result;
			if (this._cache)
			{
				T t;
				// On a miss, TryGetValue leaves t as default, which is null for this
				// class-constrained T.
				EFTable<TContext, T>.Cache.TryGetValue(id.ToString(), out t);
				result = t;
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						// AsNoTrackingWithIdentityResolution returns an untracked entity, so later
						// Update calls on it must attach it to their own context.
						result = EntityFrameworkQueryableExtensions.AsNoTrackingWithIdentityResolution<T>(EFTable<TContext, T>.Queryable(dbContext)).FirstOrDefault(m => m.Id == id);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Async twin of Get(long): it checks the cache by string key first and otherwise runs the
		/// same untracked query.
		/// </summary>
		public async ValueTask<T> GetAsync(long id)
		{
			T result;
			if (this._cache)
			{
				T t;
				EFTable<TContext, T>.Cache.TryGetValue(id.ToString(), out t);
				result = t;
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						result = await EntityFrameworkQueryableExtensions.AsNoTrackingWithIdentityResolution<T>(EFTable<TContext, T>.Queryable(dbContext)).FirstOrDefaultAsync(m => m.Id == id, default(CancellationToken));
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Attach then Add marks the entity as Added even when it carries a key, so an insert is
		/// always attempted. Only the inner cause of a DbUpdateException reaches the caller, and
		/// its original stack trace is lost by the rethrow.
		/// </summary>
		public virtual T Insert(T item)
		{
			if (this._exclusive)
			{
				EFTable<TContext, T>.WriterLock.Wait();
			}
			T result;
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						dbContext.Attach<T>(item);
						dbContext.Add<T>(item);
						try
						{
							this.SaveWithRetry(dbContext);
						}
						catch (DbUpdateException ex) when (ex.InnerException != null)
						{
							throw ex.InnerException;
						}
						// The same instance passed in is returned. After SaveChanges it carries
						// any key that the database generated.
						result = item;
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
			return result;
		}

		/// <summary>
		/// All items are marked Deleted and removed in a single save. A DbUpdateException here
		/// reaches the caller as is, without the unwrapping that the update methods do.
		/// </summary>
		public async Task DeleteRangeAsync(IEnumerable<T> items)
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						// RemoveRange attaches detached items as Deleted, so only their keys need
						// to be correct.
						dbContext.RemoveRange(items);
						await this.SaveWithRetryAsync(dbContext);
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		public void Update(T item)
		{
			if (this._exclusive)
			{
				EFTable<TContext, T>.WriterLock.Wait();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						// DbContext.Update marks every property modified. An entity whose
						// generated key is still unset is marked Added instead, so it is inserted.
						dbContext.Update<T>(item);
						try
						{
							this.SaveWithRetry(dbContext);
						}
						catch (DbUpdateException ex) when (ex.InnerException != null)
						{
							throw ex.InnerException;
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		/// <summary>
		/// Only the named properties are marked modified, so other columns keep their database
		/// values. An unknown name throws from EF before any save.
		/// </summary>
		public void Update(T item, params string[] properties)
		{
			if (this._exclusive)
			{
				EFTable<TContext, T>.WriterLock.Wait();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						// Attach starts the entity as Unchanged. With an empty properties array
						// nothing is flagged, so the save writes no row but still refreshes the
						// cache.
						dbContext.Attach<T>(item);
						foreach (string name in properties)
						{
							dbContext.Entry(item).Property(name).IsModified = true;
						}
						try
						{
							this.SaveWithRetry(dbContext);
						}
						catch (DbUpdateException ex) when (ex.InnerException != null)
						{
							throw ex.InnerException;
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		/// <summary>
		/// Same as the string-name overload, but the single property is picked by an expression.
		/// The expression must select a mapped property, or EF throws before the save.
		/// </summary>
		public void Update<TProp>(T item, Expression<Func<T, TProp>> updates)
		{
			if (this._exclusive)
			{
				EFTable<TContext, T>.WriterLock.Wait();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						dbContext.Attach<T>(item);
						// Only this one property is flagged, so no other column is written.
						dbContext.Entry(item).Property(updates).IsModified = true;
						try
						{
							this.SaveWithRetry(dbContext);
						}
						catch (DbUpdateException ex) when (ex.InnerException != null)
						{
							throw ex.InnerException;
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		public async Task UpdateAsync(T item)
		{
			// Locking, saving and exception unwrapping are done by UpdateObjectAsync, which writes
			// every column of the entity.
			await this.UpdateObjectAsync<T>(item);
		}

		/// <summary>
		/// Async twin of the expression Update. Attach plus one flagged property writes a single
		/// column.
		/// </summary>
		public async Task UpdateAsync<TProp>(T item, Expression<Func<T, TProp>> update)
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						dbContext.Attach<T>(item);
						dbContext.Entry(item).Property(update).IsModified = true;
						try
						{
							await this.SaveWithRetryAsync(dbContext);
						}
						catch (DbUpdateException ex) when (ex.InnerException != null)
						{
							throw ex.InnerException;
						}
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		/// <summary>
		/// The entity is loaded and tracked here, so only the properties the callback changes are
		/// written. A missing id throws before the callback runs.
		/// </summary>
		public async Task UpdateAsync(long id, Action<T> update)
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						// Find looks in the change tracker before querying by primary key. It does
						// not go through Queryable, so the Variable exact-type filter does not
						// apply here.
						T t = dbContext.Find<T>(new object[] { id });
						if (t == null)
						{
							throw new InvalidOperationException("Item with ID " + id + " not found.");
						}
						// The callback changes the tracked entity, and change detection in the
						// save picks up only the properties it actually altered.
						update(t);
						try
						{
							await this.SaveWithRetryAsync(dbContext);
						}
						catch (DbUpdateException ex) when (ex.InnerException != null)
						{
							throw ex.InnerException;
						}
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		/// <summary>
		/// Async twin of the property-name Update. Attach marks the entity Unchanged, then only the
		/// named columns are flagged and written.
		/// </summary>
		public async Task UpdateAsync(T item, params string[] properties)
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						dbContext.Attach<T>(item);
						foreach (string name in properties)
						{
							dbContext.Entry(item).Property(name).IsModified = true;
						}
						try
						{
							await this.SaveWithRetryAsync(dbContext);
						}
						catch (DbUpdateException ex) when (ex.InnerException != null)
						{
							throw ex.InnerException;
						}
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		/// <summary>
		/// No writer lock is taken. The process callback must finish all its database work before
		/// its task completes, because the context is disposed straight after.
		/// </summary>
		public async Task<TItem> QuerySingleAsync<TItem>(Func<IQueryable<T>, Task<TItem>> process)
		{
			TItem result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
				try
				{
					result = await process(EFTable<TContext, T>.Queryable(dbContext));
				}
				finally
				{
					if (dbContext != null)
					{
						await dbContext.DisposeAsync();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Every matching row is loaded into memory and tracked before the callback runs, then
		/// everything is saved in one go. With include set, the navigation is loaded too, so the
		/// callback can change related entities.
		/// </summary>
		public async Task UpdateWhereAsync(Expression<Func<T, bool>> predicate, Action<T> update, Expression<Func<T, object>> include = null)
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						// The predicate is applied after the Variable filter in Queryable, so
						// derived rows are never changed here.
						IQueryable<T> query = EFTable<TContext, T>.Queryable(dbContext).Where(predicate);
						if (include != null)
						{
							query = EntityFrameworkQueryableExtensions.Include<T, object>(query, include);
						}
						// The query runs synchronously even inside this async method. If no rows
						// match, the save writes nothing but the cache is still refreshed.
						query.ToList<T>().ForEach(update);
						try
						{
							await this.SaveWithRetryAsync(dbContext);
						}
						catch (DbUpdateException ex) when (ex.InnerException != null)
						{
							throw ex.InnerException;
						}
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		/// <summary>
		/// Runs a single UPDATE in the database without loading entities or calling SaveWithRetry.
		/// The cache is reloaded afterwards.
		/// </summary>
		public int SetProperty<TProp>(Expression<Func<T, bool>> predicate, Expression<Func<T, TProp>> property, TProp value)
		{
			if (this._exclusive)
			{
				EFTable<TContext, T>.WriterLock.Wait();
			}
			int result;
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						// ExecuteUpdate returns the number of affected rows. It bypasses the
						// change tracker, so the method has to call RefreshCache itself.
						result = EntityFrameworkQueryableExtensions.ExecuteUpdate<T>(EFTable<TContext, T>.Queryable(dbContext).Where(predicate), delegate(UpdateSettersBuilder<T> action)
						{
							action.SetProperty<TProp>(property, value);
						});
						// For a table with cache off this is a no-op. The count above is returned
						// either way.
						this.RefreshCache(dbContext);
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
			return result;
		}

		/// <summary>
		/// Like SetProperty, this takes the writer lock for exclusive tables.
		/// </summary>
		public async Task<int> SetPropertyAsync<TProp>(Expression<Func<T, bool>> predicate, Expression<Func<T, TProp>> property, TProp value)
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			int result;
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						// The returned value is the row count reported by the database for the
						// single UPDATE.
						result = await EntityFrameworkQueryableExtensions.ExecuteUpdateAsync<T>(EFTable<TContext, T>.Queryable(dbContext).Where(predicate), delegate(UpdateSettersBuilder<T> action)
											{
												action.SetProperty<TProp>(property, value);
											}, default(CancellationToken));
						await this.RefreshCacheAsync(dbContext);
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
			return result;
		}

		public async Task<T> FirstOrDefaultAsync()
		{
			T result;
			if (this._cache)
			{
				// Awaiting a completed task lets the cache branch finish synchronously while the
				// method stays async.
				await Task.CompletedTask;
				// ConcurrentDictionary has no defined order, so the cached first item need not
				// match the first row the database would return.
				result = EFTable<TContext, T>.Cache.Values.FirstOrDefault<T>();
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						result = await EntityFrameworkQueryableExtensions.FirstOrDefaultAsync<T>(EFTable<TContext, T>.Queryable(dbContext), default(CancellationToken));
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// A predicate always sends the query to the database, even on a caching table.
		/// </summary>
		public async Task<T> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate)
		{
			T result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
				try
				{
					result = await EntityFrameworkQueryableExtensions.FirstOrDefaultAsync<T>(EFTable<TContext, T>.Queryable(dbContext), predicate, default(CancellationToken));
				}
				finally
				{
					if (dbContext != null)
					{
						await dbContext.DisposeAsync();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Update marks every property of the entity and of its reachable graph as modified, so all
		/// columns are written.
		/// </summary>
		public async Task UpdateObjectAsync<TItem>(TItem item) where TItem : class
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						// TItem may be any entity type in the context, not only T, yet the lock
						// taken is still the one for T.
						dbContext.Update<TItem>(item);
						try
						{
							await this.SaveWithRetryAsync(dbContext);
						}
						catch (DbUpdateException ex) when (ex.InnerException != null)
						{
							throw ex.InnerException;
						}
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		public async Task<TItem> InsertObjectAsync<TItem>(TItem item) where TItem : class
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			TItem result;
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						// Attach then Add forces an insert even when the item already carries a
						// key, as in Insert. The same instance is returned after the save.
						dbContext.Attach<TItem>(item);
						dbContext.Add<TItem>(item);
						try
						{
							await this.SaveWithRetryAsync(dbContext);
						}
						catch (DbUpdateException ex) when (ex.InnerException != null)
						{
							throw ex.InnerException;
						}
						result = item;
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
			return result;
		}

		/// <summary>
		/// Only empties the shared cache. Nothing reloads it until the next save through a caching
		/// table, so cache-backed reads return empty results until then.
		/// </summary>
		public void ClearCache()
		{
			if (this._cache)
			{
				EFTable<TContext, T>.Cache.Clear();
			}
		}

		/// <summary>
		/// With caching on, the count comes from the cache, so it reflects the last refresh rather
		/// than the current database.
		/// </summary>
		public int Count()
		{
			int result;
			if (this._cache)
			{
				result = EFTable<TContext, T>.Cache.Count;
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						result = EFTable<TContext, T>.Queryable(dbContext).Count<T>();
					}
				}
			}
			return result;
		}

		public async ValueTask<int> CountAsync()
		{
			int result;
			if (this._cache)
			{
				// Same cache shortcut as Count: the number of cached entries at the last refresh.
				result = EFTable<TContext, T>.Cache.Count;
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						result = await EntityFrameworkQueryableExtensions.CountAsync<T>(EFTable<TContext, T>.Queryable(dbContext), default(CancellationToken));
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// A predicate count always queries the database.
		/// </summary>
		public async ValueTask<int> CountAsync(Expression<Func<T, bool>> predicate)
		{
			int result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
				try
				{
					result = await EntityFrameworkQueryableExtensions.CountAsync<T>(EFTable<TContext, T>.Queryable(dbContext), predicate, default(CancellationToken));
				}
				finally
				{
					if (dbContext != null)
					{
						await dbContext.DisposeAsync();
					}
				}
			}
			return result;
		}

		public bool Exists()
		{
			bool result;
			if (this._cache)
			{
				// IsEmpty answers from the cache without counting the entries.
				result = !EFTable<TContext, T>.Cache.IsEmpty;
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						result = EFTable<TContext, T>.Queryable(dbContext).Any<T>();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// With the cache on and empty, First throws even if the database has rows.
		/// </summary>
		public T First()
		{
			T result;
			if (this._cache)
			{
				result = EFTable<TContext, T>.Cache.Values.First<T>();
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						result = EFTable<TContext, T>.Queryable(dbContext).First<T>();
					}
				}
			}
			return result;
		}

		public T FirstOrDefault()
		{
			T result;
			if (this._cache)
			{
				// Returns null on an empty cache instead of throwing. The item picked depends on
				// the dictionary's internal order.
				result = EFTable<TContext, T>.Cache.Values.FirstOrDefault<T>();
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						result = EFTable<TContext, T>.Queryable(dbContext).FirstOrDefault<T>();
					}
				}
			}
			return result;
		}

		public T FirstOrDefault(Expression<Func<T, bool>> predicate)
		{
			T result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
				{
					result = EFTable<TContext, T>.Queryable(dbContext).FirstOrDefault(predicate);
				}
			}
			return result;
		}

		/// <summary>
		/// Always runs against the database, whatever the cache setting, and only rows that pass
		/// the Variable filter count.
		/// </summary>
		public bool Any(Expression<Func<T, bool>> predicate)
		{
			bool result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
				{
					result = EFTable<TContext, T>.Queryable(dbContext).Any(predicate);
				}
			}
			return result;
		}

		public async Task<bool> AnyAsync()
		{
			bool result;
			if (this._cache)
			{
				// Same as Exists(): true when the cache holds at least one entry.
				result = !EFTable<TContext, T>.Cache.IsEmpty;
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						result = await EntityFrameworkQueryableExtensions.AnyAsync<T>(EFTable<TContext, T>.Queryable(dbContext), default(CancellationToken));
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			return result;
		}

		public async Task<bool> AnyAsync(Expression<Func<T, bool>> predicate)
		{
			bool result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
				try
				{
					// A predicate check always goes to the database.
					result = await EntityFrameworkQueryableExtensions.AnyAsync<T>(EFTable<TContext, T>.Queryable(dbContext), predicate, default(CancellationToken));
				}
				finally
				{
					if (dbContext != null)
					{
						await dbContext.DisposeAsync();
					}
				}
			}
			return result;
		}

		public T First(Expression<Func<T, bool>> predicate)
		{
			T result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
				{
					// Throws InvalidOperationException when no row matches, unlike
					// FirstOrDefault(predicate), which returns null.
					result = EFTable<TContext, T>.Queryable(dbContext).First(predicate);
				}
			}
			return result;
		}

		public T[] ToArray()
		{
			T[] result;
			if (this._cache)
			{
				// ToArray makes a copy, so the caller's array does not change on later refreshes.
				result = EFTable<TContext, T>.Cache.Values.ToArray<T>();
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						result = EFTable<TContext, T>.Queryable(dbContext).ToArray<T>();
					}
				}
			}
			return result;
		}

		public IEnumerable<T> ToEnumerable()
		{
			IEnumerable<T> result;
			if (this._cache)
			{
				// The cache branch hands back Values directly, while the database branch returns
				// an array read before the context is disposed.
				result = EFTable<TContext, T>.Cache.Values;
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						result = EFTable<TContext, T>.Queryable(dbContext).ToArray<T>();
					}
				}
			}
			return result;
		}

		public List<T> ToList()
		{
			List<T> result;
			if (this._cache)
			{
				// A new list is built on each call, so callers may change it freely.
				result = EFTable<TContext, T>.Cache.Values.ToList<T>();
			}
			else
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						result = EFTable<TContext, T>.Queryable(dbContext).ToList<T>();
					}
				}
			}
			return result;
		}

		public IUaQueryable<T> Where(Expression<Func<T, bool>> predicate)
		{
			IUaQueryable<T> result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
				{
					// The filtered query is wrapped in a MemoryTable while the context is still
					// open. It is disposed when this method returns, so the caller gets nothing
					// usable if MemoryTable enumerates lazily.
					result = new MemoryTable<T>(EFTable<TContext, T>.Queryable(dbContext).Where(predicate));
				}
			}
			return result;
		}

		public async ValueTask<IUaQueryable<T>> WhereAsync(Expression<Func<T, bool>> predicate)
		{
			IUaQueryable<T> result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
				try
				{
					// Unlike Where, the rows are read into a list before the context is disposed,
					// so the returned MemoryTable holds plain objects.
					List<T> results = await EntityFrameworkQueryableExtensions.ToListAsync<T>(EFTable<TContext, T>.Queryable(dbContext).Where(predicate), default(CancellationToken));
					result = new MemoryTable<T>(results);
				}
				finally
				{
					if (dbContext != null)
					{
						await dbContext.DisposeAsync();
					}
				}
			}
			return result;
		}

		public IEnumerable<T> Query(Expression<Func<T, bool>> predicate)
		{
			IEnumerable<T> result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
				{
					// ToList runs the query before the context is disposed, so the result can be
					// enumerated after the method returns.
					result = EFTable<TContext, T>.Queryable(dbContext).Where(predicate).ToList<T>();
				}
			}
			return result;
		}

		public async Task<QueryResult<T>> QueryAsync(Func<IQueryable<T>, Task<QueryResult<T>>> process)
		{
			QueryResult<T> result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
				try
				{
					// The callback must produce a finished QueryResult before its task completes,
					// because the context is disposed right after.
					result = await process(EFTable<TContext, T>.Queryable(dbContext));
				}
				finally
				{
					if (dbContext != null)
					{
						await dbContext.DisposeAsync();
					}
				}
			}
			return result;
		}

		public async Task<IEnumerable<T2>> QueryAsync<T2>(Func<IQueryable<T>, Task<IEnumerable<T2>>> process)
		{
			IEnumerable<T2> result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
				try
				{
					// The returned enumerable must already be materialised. Enumerating a lazy
					// query over the disposed context would fail.
					result = await process(EFTable<TContext, T>.Queryable(dbContext));
				}
				finally
				{
					if (dbContext != null)
					{
						await dbContext.DisposeAsync();
					}
				}
			}
			return result;
		}

		public async Task<QueryResult<TItem>> QueryResultAsync<TItem>(Func<IQueryable<T>, Task<QueryResult<TItem>>> process)
		{
			QueryResult<TItem> result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
				try
				{
					// The same rule applies as for the other QueryAsync overloads, but here the
					// result may have a different item type.
					result = await process(EFTable<TContext, T>.Queryable(dbContext));
				}
				finally
				{
					if (dbContext != null)
					{
						await dbContext.DisposeAsync();
					}
				}
			}
			return result;
		}

		public IUaQueryable<T> Include<TK>(Expression<Func<T, TK>> dbref)
		{
			IUaQueryable<T> result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
				{
					// As with Where, the Include query is wrapped while the context is open, and
					// the context is disposed when the method returns.
					result = new MemoryTable<T>(EntityFrameworkQueryableExtensions.Include<T, TK>(EFTable<TContext, T>.Queryable(dbContext), dbref));
				}
			}
			return result;
		}

		/// <summary>
		/// Compiling orderBy turns the sort into a delegate. Ordering, Skip and Take then run in
		/// memory over the whole table, not in SQL. PageAsync keeps the expression so the database
		/// pages instead.
		/// </summary>
		public IEnumerable<T> Page<TK>(Expression<Func<T, TK>> orderBy, OrderDirection orderDirection, int skip, int take)
		{
			IEnumerable<T> result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
				{
					if (orderDirection == OrderDirection.Ascending)
					{
						result = EFTable<TContext, T>.Queryable(dbContext).OrderBy(orderBy.Compile()).Skip(skip).Take(take).ToList<T>();
					}
					else
					{
						result = EFTable<TContext, T>.Queryable(dbContext).OrderByDescending(orderBy.Compile()).Skip(skip).Take(take).ToList<T>();
					}
				}
			}
			return result;
		}

		public async Task<IEnumerable<T>> PageAsync<TK>(Expression<Func<T, bool>> predicate, Expression<Func<T, TK>> orderBy, OrderDirection orderDirection, int skip, int take)
		{
			IEnumerable<T> result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
				try
				{
					if (orderDirection == OrderDirection.Ascending)
					{
						// Here filtering, sorting and paging are all translated to SQL. With skip
						// 20 and take 10, rows 21 to 30 of the ordered, filtered set come back.
						List<T> list = await EntityFrameworkQueryableExtensions.ToListAsync<T>(EFTable<TContext, T>.Queryable(dbContext).Where(predicate).OrderBy(orderBy).Skip(skip).Take(take), default(CancellationToken));
						result = list;
					}
					else
					{
						// Same as the ascending branch, but ordered descending before Skip and
						// Take.
						List<T> list2 = await EntityFrameworkQueryableExtensions.ToListAsync<T>(EFTable<TContext, T>.Queryable(dbContext).Where(predicate).OrderByDescending(orderBy).Skip(skip).Take(take), default(CancellationToken));
						result = list2;
					}
				}
				finally
				{
					if (dbContext != null)
					{
						await dbContext.DisposeAsync();
					}
				}
			}
			return result;
		}

		public async Task DeleteWhereAsync(Expression<Func<T, bool>> query)
		{
			if (this._exclusive)
			{
				await EFTable<TContext, T>.WriterLock.WaitAsync();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					PSUDataContext dbContext = await contextFactory.GetContextAsync<TContext>(this._local, this._exclusive);
					try
					{
						// ExecuteDeleteAsync deletes in the database at once, bypassing the change
						// tracker. The save that follows has nothing to write; it serves only to
						// reload the cache through SaveWithRetryAsync.
						await EFTable<TContext, T>.Queryable(dbContext).Where(query).ExecuteDeleteAsync(default(CancellationToken));
						await this.SaveWithRetryAsync(dbContext);
					}
					finally
					{
						if (dbContext != null)
						{
							await dbContext.DisposeAsync();
						}
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		/// <summary>
		/// The query delegate receives a live queryable. Its result is enumerated here, and the
		/// rows it yields are tracked and deleted in one save.
		/// </summary>
		public void DeleteRange(Func<IQueryable<T>, IEnumerable<T>> query)
		{
			if (this._exclusive)
			{
				EFTable<TContext, T>.WriterLock.Wait();
			}
			try
			{
				using (IServiceScope scope = this._serviceProvider.CreateScope())
				{
					IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
					using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
					{
						// RemoveRange enumerates the callback's result here, so the query runs
						// against this context before the single save.
						dbContext.RemoveRange(query(EFTable<TContext, T>.Queryable(dbContext)));
						this.SaveWithRetry(dbContext);
					}
				}
			}
			finally
			{
				if (this._exclusive)
				{
					EFTable<TContext, T>.WriterLock.Release();
				}
			}
		}

		public bool Exists(Expression<Func<T, bool>> predicate)
		{
			bool result;
			using (IServiceScope scope = this._serviceProvider.CreateScope())
			{
				IEFContextFactory contextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();
				using (PSUDataContext dbContext = contextFactory.GetContext<TContext>(this._local, this._exclusive))
				{
					// Matches Any(predicate): a database query that applies the Variable filter.
					result = EFTable<TContext, T>.Queryable(dbContext).Any(predicate);
				}
			}
			return result;
		}

		public override string ToString()
		{
			// The local flag is formatted as True or False after the two type names.
			return string.Format("EFTable<{0}, {1}>, Local: {2}", typeof(TContext).Name, typeof(T).Name, this._local);
		}

		/// <summary>
		/// Saves with up to 10 attempts. Any exception counts as a failure, not only transient
		/// ones, and the 10th failure is rethrown. The delay grows as i*10 ms, so the waits are 0,
		/// 10, 20 ... 80 ms, about 360 ms in all before the last throw.
		/// </summary>
		private async Task SaveWithRetryAsync(DbContext context)
		{
			int i = 0;
			while (i < 10)
			{
				try
				{
					// An exception thrown here skips RefreshCacheAsync and goes to the catch,
					// which starts the next attempt.
					await context.SaveChangesAsync(default(CancellationToken));
					// The cache is reloaded only after a successful save, so a save that keeps
					// failing leaves the cache as it was. If the reload itself throws, that also
					// counts as a failed attempt and SaveChangesAsync runs again.
					await this.RefreshCacheAsync(context);
					break;
				}
				catch
				{
					// With i from 0, the check i >= 9 is reached only on the tenth failed attempt.
					if (i >= 9)
					{
						throw;
					}
					// The first retry waits 0 ms, because i is 0 on the first failure.
					await Task.Delay(i * 10);
				}
				i++;
			}
		}

		/// <summary>
		/// Blocking twin of SaveWithRetryAsync with the same 10-attempt and i*10 ms backoff rules.
		/// It sleeps the calling thread between attempts.
		/// </summary>
		private void SaveWithRetry(DbContext context)
		{
			for (int i = 0; i < 10; i++)
			{
				try
				{
					// Every attempt reuses the same context, so entries left Added, Modified or
					// Deleted by a failed attempt are simply written again.
					context.SaveChanges();
					this.RefreshCache(context);
					break;
				}
				catch
				{
					if (i >= 9)
					{
						throw;
					}
					// Thread.Sleep blocks the caller, and for exclusive tables the writer lock
					// stays held during each wait.
					Thread.Sleep(i * 10);
				}
			}
		}

		/// <summary>
		/// This is static per closed generic type, so every EFTable with the same TContext and T
		/// shares one writer lock, whichever instance took it. Only instances built with exclusive
		/// = true wait on it. Non-exclusive writers never take it.
		/// </summary>
		private static readonly SemaphoreSlim WriterLock = new SemaphoreSlim(1, 1);

		private IServiceProvider _serviceProvider;

		/// <summary>
		/// Passed with _exclusive to every GetContext or GetContextAsync call and shown by
		/// ToString.
		/// </summary>
		private bool _local;

		private bool _exclusive;

		private bool _cache;

		/// <summary>
		/// This cache is also static per TContext/T pair and is keyed by Id.ToString(). One table
		/// with cache = true refreshes the data that every instance of the same type pair reads
		/// when its own _cache is set.
		/// </summary>
		private static readonly ConcurrentDictionary<string, T> Cache = new ConcurrentDictionary<string, T>();
	}
}
