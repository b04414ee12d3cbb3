using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    /// <summary>
    /// Represents a database transaction.
    /// </summary>
    public interface IDatabaseTransaction : IAsyncDisposable
    {
        /// <summary>
        /// Commits the work done in the transaction. Disposing it without a commit ends the
        /// transaction with no commit from this call.
        /// </summary>
        Task CommitAsync();

        /// <summary>
        /// Reads within the transaction.
        /// </summary>
        IEnumerable<T> Where<T>(Expression<Func<T, bool>> predicate) where T : class, IModel;
        /// <summary>
        /// Returns the first match read within the transaction, or null when nothing matches, since
        /// T is a class.
        /// </summary>
        T FirstOrDefault<T>(Expression<Func<T, bool>> predicate) where T : class, IModel;

        /// <summary>
        /// Writes within the transaction.
        /// </summary>
        Task<T> InsertAsync<T>(T item) where T : class, IModel;
        /// <summary>
        /// Updates the item within the transaction.
        /// </summary>
        Task UpdateAsync<T>(T item) where T : class, IModel;
        /// <summary>
        /// Deletes the item within the transaction.
        /// </summary>
        Task DeleteAsync<T>(T item) where T : class, IModel;
    }
}
