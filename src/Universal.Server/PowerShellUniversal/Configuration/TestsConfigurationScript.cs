/*
 * Mirrors the test files found under the repository directory into the database's TestFile table.
 * ReadAsync lists every file under that directory that passes the test-file path rule. Then,
 * holding a one-slot lock, it deletes every stored TestFile and inserts one row per listed file,
 * storing the path relative to the repository directory. The SyncContext is checked before and
 * during this work so that a stale sync stops early. ShouldRead applies the same path rule as the
 * scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal.Models;
using PowerShellUniversal.Models.Testing;
using PowerShellUniversal.Utilities;
using UniversalAutomation;
using UniversalAutomation.Services;

namespace PowerShellUniversal.Configuration
{
    /// <summary>
    /// Registered as a singleton, so the one semaphore serializes reconciliation across the whole
    /// process.
    /// </summary>
    [Service(typeof (IConfigurationScript), ServiceLifetime.Singleton, false)]
    public class TestsConfigurationScript : IConfigurationScript
    {
        private IConfigurationService _configurationService;
        private IDatabase _database;
        /// <summary>
        /// Initial and maximum count are both 1, so only one ReadAsync can rebuild the table at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _reconciliationLock;

        public TestsConfigurationScript(IConfigurationService configurationService, IDatabase database)
        {
            _configurationService = configurationService;
            _database = database;
            _reconciliationLock = new SemaphoreSlim(1, 1);
            Type = typeof(TestFile);
            FileName = string.Empty;
        }

        public IEnumerable<TestFile> GetExistingItems()
        {
            // ToArray snapshots the table, so later filtering runs over a fixed copy.
            return _database.GetTable<TestFile>().ToArray();
        }

        public IEnumerable<TestFile> GetExistingItems(string filter)
        {
            return GetExistingItems().Where(item => ModelFilter.MatchesFilter(item, filter));
        }

        /// <summary>
        /// Returns the TestFile items typed as IModel. The filter defaults to null and is passed
        /// unchanged to ModelFilter.
        /// </summary>
        public IEnumerable<IModel> GetExistingModels(string filter = null)
        {
            return GetExistingItems(filter);
        }

        public async Task<ConfigurationResult> ReadAsync(SyncContext context, CancellationToken cancellationToken = default)
        {
            var testFolder = _configurationService.RepositoryDirectory;

            // A missing repository folder counts as success, and the table is left as it was.
            if (!Directory.Exists(testFolder))
            {
                return ConfigurationResult.Successful;
            }

            // Files are listed before the lock is taken, so the disk scan never holds it.
            var testFiles = Directory.EnumerateFiles(testFolder, "*", SearchOption.AllDirectories)
                .Where(FileUtilities.IsTestFilePath)
                .ToArray();

            await _reconciliationLock.WaitAsync(cancellationToken);
            try
            {
                // If a newer sync made this context stale while it waited for the lock, it returns
                // without touching the table.
                if (!context.IsCurrent)
                {
                    return ConfigurationResult.Successful;
                }

                var existing = await _database.GetTable<TestFile>().GetAsync();

                foreach (var item in existing)
                {
                    // A stale context ends the loop at once. Rows already deleted stay deleted,
                    // and success is still returned.
                    if (!context.IsCurrent)
                    {
                        return ConfigurationResult.Successful;
                    }

                    await _database.GetTable<TestFile>().DeleteAsync(item);
                }

                foreach (var testFile in testFiles)
                {
                    if (!context.IsCurrent)
                    {
                        return ConfigurationResult.Successful;
                    }

                    // For example, with repository C:\repo, a matching file C:\repo\sub\x is
                    // stored with Path sub\x.
                    var model = new TestFile
                    {
                        Path = Path.GetRelativePath(testFolder, testFile)
                    };
                    _database.Insert(model);
                }
            }
            finally
            {
                // Released in finally, so an early return or an exception never leaves later reads
                // blocked.
                _reconciliationLock.Release();
            }

            return new ConfigurationResult() { Success = true };
        }

        public Task WriteAsync(object item, Identity identity)
        {
            throw new NotImplementedException();
        }

        public Task RemoveAsync(object item, Identity identity)
        {
            throw new NotImplementedException();
        }

        public Type Type { get; }
        public string FileName { get; }

        public Task ExportToRepositoryAsync()
        {
            return Task.CompletedTask;
        }

        public string Description => Type.GetResourceDescription();

        public string CommandName => Type.GetResourceCommandName();

        /// <summary>
        /// Uses the same rule as the scan in ReadAsync, so any path accepted here is one a read
        /// would pick up.
        /// </summary>
        public bool ShouldRead(string relativePath)
        {
            return FileUtilities.IsTestFilePath(relativePath);
        }
    }
}
