/*
 * Syncs the database's TestFile rows with the *.tests.ps1 files found on disk under the sync root.
 * New paths are inserted, and rows whose path no longer exists are deleted. Writes and removals
 * coming from the other side are no-ops, so in this class the disk is the only source of test
 * files.
 */
using PowerShellUniversal;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Universal.Server.Services.Configuration
{
    public class TestFilesConfigurationScript : UniversalAutomation.Services.IConfigurationScript
    {
        private PowerShellUniversal.IDatabase db;

        public TestFilesConfigurationScript(
            PowerShellUniversal.IDatabase database)
        {
            this.db = database;
        }

        public async System.Threading.Tasks.Task<UniversalAutomation.ConfigurationResult> ReadAsync(UniversalAutomation.Services.SyncContext context)
        {
            // A missing root returns success without touching the database, so existing rows are
            // kept rather than cleared.
            if (!Directory.Exists(context.RootPath))
            {
                return UniversalAutomation.ConfigurationResult.Successful;
            }

            var files = Directory.GetFiles(context.RootPath, "*.tests.ps1", SearchOption.AllDirectories).Select(file => new PowerShellUniversal.Models.Testing.TestFile()
            {
                Path = file
            }).ToList();

            foreach (var file in files)
            {
                // One lookup per file by exact Path; a path that is already stored is left as it
                // is.
                var existingFile = await db.GetTable<PowerShellUniversal.Models.Testing.TestFile>().FirstOrDefaultAsync(f => f.Path == file.Path);

                if (existingFile == null)
                {
                    await db.InsertAsync(file);
                }
            }

            // Reloads every row, including those just inserted. Example: disk holds a and b,
            // database holds b and c; the loop above inserts a, and this pass deletes c.
            var existingFiles = ((PowerShellUniversal.IUaQueryable<PowerShellUniversal.Models.Testing.TestFile>)db.GetTable<PowerShellUniversal.Models.Testing.TestFile>()).ToList();

            foreach (var existingFile in existingFiles)
            {
                if (files.All(f => f.Path != existingFile.Path))
                {
                    await db.DeleteAsync(existingFile);
                }
            }

            return UniversalAutomation.ConfigurationResult.Successful;
        }

        public async System.Threading.Tasks.Task WriteAsync(object item, PowerShellUniversal.Identity identity)
        {
            await Task.CompletedTask;
        }

        public async System.Threading.Tasks.Task RemoveAsync(object item, PowerShellUniversal.Identity identity)
        {
            await Task.CompletedTask;
        }

        public Type Type => typeof(PowerShellUniversal.Models.Testing.TestFile);

        public string FileName => "tests.ps1";

        public bool ShouldRead(string relativePath)
        {
            return true;
        }
    }
}
