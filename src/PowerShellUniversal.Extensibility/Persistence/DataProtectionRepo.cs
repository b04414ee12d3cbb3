/*
 * Stores ASP.NET Core data protection key XML in the database through a scoped IEFContextFactory,
 * and falls back to an in-process list when the database cannot be reached. Each read and write
 * opens its own service scope and context, so no context is held between calls. Keys whose save
 * failed are kept as XML strings in _fallbackElements, guarded by _fallbackSync, and are appended
 * to every later read whether or not the database answers.
 */
using System;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;

namespace PowerShellUniversal.Extensibility.Persistence
{
    /// <summary>
    /// Custom XmlRepository that keeps using the EF Factory everywhere.
    /// </summary>
    public class DataProtectionRepo<TContext> : IXmlRepository where TContext : PSUDataContext, IDataProtectionKeyContext
    {
        /// <summary>
        /// Root provider; each operation creates a scope from it to resolve the factory and the
        /// logger.
        /// </summary>
        private readonly IServiceProvider _services;
        private readonly object _fallbackSync = new();
        /// <summary>
        /// Raw XML of keys that could not be saved; it lives only as long as this instance.
        /// </summary>
        private readonly List<string> _fallbackElements = new();

        public DataProtectionRepo(IServiceProvider services)
        {
            _services = services ?? throw new ArgumentNullException(nameof(services));
        }

        /// <summary>
        /// Reads every stored row without change tracking and skips rows whose Xml is null or
        /// empty, then adds the in-memory keys. A database or timeout failure anywhere in the
        /// exception chain returns only the in-memory keys; any other exception, including
        /// malformed XML, reaches the caller.
        /// </summary>
        public virtual IReadOnlyCollection<XElement> GetAllElements()
        {
            try
            {
                using var scope = _services.CreateScope();
            var efContextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();

            using var context = efContextFactory.GetContext<TContext>();

            var result = new List<XElement>();
            foreach (var key in context.DataProtectionKeys.AsNoTracking())
            {
                if (!string.IsNullOrEmpty(key.Xml))
                {
                    result.Add(XElement.Parse(key.Xml));
                }
            }

            // Locked because StoreElement may add to the list from another thread while it is
            // being enumerated.
            lock (_fallbackSync)
            {
                foreach (var fallbackXml in _fallbackElements)
                {
                    result.Add(XElement.Parse(fallbackXml));
                }
            }

            return result.AsReadOnly();
            }
            catch (Exception ex) when (IsDatabaseUnavailable(ex))
            {
                GetLogger().LogWarning(ex, "Database unavailable while loading data protection keys. Using in-memory fallback key ring.");

                lock (_fallbackSync)
                {
                    return _fallbackElements.Select(XElement.Parse).ToList().AsReadOnly();
                }
            }
        }

        public void StoreElement(XElement element, string friendlyName)
        {
            // Serialized before the try so the same unformatted string can go to the fallback list
            // if the save fails.
            var elementXml = element.ToString(SaveOptions.DisableFormatting);
            try
            {
                using var scope = _services.CreateScope();
                var efContextFactory = scope.ServiceProvider.GetRequiredService<IEFContextFactory>();

                using var context = efContextFactory.GetContext<TContext>();
                var key = new DataProtectionKey
                {
                    FriendlyName = friendlyName,
                    Xml = elementXml
                };

                context.DataProtectionKeys.Add(key);
                // A failure here that IsDatabaseUnavailable accepts leaves the key only in memory;
                // other exceptions reach the caller.
                context.SaveChanges();
            }
            catch (Exception ex) when (IsDatabaseUnavailable(ex))
            {
                GetLogger().LogWarning(ex, "Database unavailable while storing data protection key. Keeping key in memory until database is reachable.");

                lock (_fallbackSync)
                {
                    _fallbackElements.Add(elementXml);
                }
            }
        }

        private ILogger<DataProtectionRepo<TContext>> GetLogger()
        {
            using var scope = _services.CreateScope();
            return scope.ServiceProvider.GetRequiredService<ILogger<DataProtectionRepo<TContext>>>();
        }

        /// <summary>
        /// Walks the InnerException chain, so a DbException or TimeoutException wrapped inside
        /// another exception still counts as an outage.
        /// </summary>
        private static bool IsDatabaseUnavailable(Exception exception)
        {
            ArgumentNullException.ThrowIfNull(exception);

            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is System.Data.Common.DbException || current is TimeoutException)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
