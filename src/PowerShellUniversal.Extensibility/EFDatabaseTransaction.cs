using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace PowerShellUniversal.Extensibility
{
    /// <summary>
    /// Represents a database transaction using Entity Framework Core.
    /// </summary>
    public sealed class EFDatabaseTransaction : IDatabaseTransaction
    {
        private readonly IDbContextTransaction transaction;
        private readonly IServiceScope scope;
        private readonly PSUDataContext context;

        /// <summary>
        /// Initializes a new instance of the EFDatabaseTransaction class.
        /// </summary>
        /// <param name="context">The database context for the transaction.</param>
        /// <param name="transaction">The EF Core transaction interface.</param>
        /// <param name="scope">The service scope that should be disposed with the transaction.</param>
        public EFDatabaseTransaction(PSUDataContext context, IDbContextTransaction transaction, IServiceScope scope)
        {
            this.context = context;
            this.transaction = transaction;
            this.scope = scope;
        }

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        /// <returns>A task that represents the asynchronous commit operation.</returns>
        public async Task CommitAsync()
        {
            // Tracked changes are saved even when no transaction is held. In that case this method
            // is only a save.
            await context.SaveChangesAsync();

            if (this.transaction != null)
            {
                await this.transaction.CommitAsync();
            }
        }

        /// <inheritdoc />
        public IEnumerable<T> Where<T>(Expression<Func<T, bool>> predicate) where T : class, IModel
        {
            // ToList runs the query right away, so the results are loaded before the context or
            // transaction can be disposed.
            return this.context.Set<T>().Where(predicate).ToList();
        }

        /// <inheritdoc />
        public T FirstOrDefault<T>(Expression<Func<T, bool>> predicate) where T : class, IModel
        {
            return this.context.Set<T>().FirstOrDefault(predicate);
        }

        /// <inheritdoc />
        public async Task<T> InsertAsync<T>(T item) where T : class, IModel
        {
            this.context.Set<T>().Add(item);
            // Each insert, update and delete saves at once. Inside a transaction the rows stay
            // uncommitted until the transaction commits.
            await this.context.SaveChangesAsync();
            return item;
        }

        /// <inheritdoc />
        public async Task UpdateAsync<T>(T item) where T : class, IModel
        {
            this.context.Set<T>().Update(item);
            await this.context.SaveChangesAsync();
        }

        /// <inheritdoc />
        public Task DeleteAsync<T>(T item) where T : class, IModel
        {
            this.context.Set<T>().Remove(item);
            // Returns the save task directly instead of awaiting it. Any exception therefore
            // surfaces when the caller awaits.
            return context.SaveChangesAsync();
        }

        /// <inheritdoc />
        public async ValueTask DisposeAsync()
        {
            // Disposing a transaction that was not committed rolls it back.
            if (this.transaction != null)
            {
                await this.transaction.DisposeAsync();
            }

            // The context is disposed only when this wrapper owns a scope. Wrappers built with a
            // null scope leave the context to whoever created it.
            if (this.scope != null)
            {
                await this.context.DisposeAsync();
                this.scope.Dispose();
            }
        }
    }
}
