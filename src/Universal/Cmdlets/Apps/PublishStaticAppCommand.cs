/*
 * Cmdlet that exports an app as a static site. It runs the Definition script block and serializes
 * the resulting dashboard to JSON. It then copies the bundled wwwroot from beside the assembly
 * into DestinationPath and writes the JSON files the client reads. Endpoint.StaticOutput is a
 * shared static dictionary that is reset before the script block runs, so that output produced
 * while the app is built collects there. Each entry becomes a file under
 * api/internal/component/element, and the dictionary is set back to null at the end. An existing
 * destination is removed only with -Force.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Newtonsoft.Json;
using PowerShellUniversal;
using PowerShellUniversal.Clients;
using Universal.Cmdlets;
using UniversalDashboard;
using UniversalDashboard.Models;
using UniversalDashboard.Utilities;

namespace Universal.Cmdlets.Apps
{
    [Cmdlet(VerbsData.Publish, "PSUStaticApp")]
    public class PublishStaticAppCommand : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public string DestinationPath { get; set; }
        [Parameter(Mandatory = true, ParameterSetName = "Definition")]
        public ScriptBlock Definition { get; set; }
        [Parameter()]
        public SwitchParameter Force { get; set; }
        protected override void EndProcessing()
        {
            // This must be set before Definition is invoked, because entries gathered while the
            // app is built land in this dictionary.
            UniversalDashboard.Models.Endpoint.StaticOutput = new Dictionary<string, string>();

            // Sets the default theme variable in the session before the app's script block is
            // invoked.
            SessionState.PSVariable.Set("UDDefaultTheme", "AntDesign");

            // Only the first object the script block emits is used as the app; emitting nothing
            // aborts the export.
            var app = Definition.Invoke().FirstOrDefault();
            if (app == null)
            {
                throw new Exception("No app was returned from the script block.");
            }

            var obj = new UniversalDashboard.Models.Dashboard(app);
            // Null values are dropped and reference loops are skipped while the dashboard model is
            // serialized, and CustomContractResolver supplies the contract for each type.
            var serializerSettings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                ContractResolver = new CustomContractResolver()
            };

            var json = JsonConvert.SerializeObject(obj, Formatting.None, serializerSettings);


            // Resolves the PowerShell path, relative to the current location, into a file-system
            // path without requiring it to exist.
            var staticPath = SessionState.Path.GetUnresolvedProviderPathFromPSPath(DestinationPath);

            // An existing folder stops the export unless -Force is given. With -Force the whole
            // tree is deleted first, so no earlier files remain.
            if (Directory.Exists(staticPath) && !Force)
            {
                throw new Exception("Destination path already exists. Use -Force to overwrite.");
            }
            else if (Directory.Exists(staticPath))
            {
                Directory.Delete(staticPath, true);
            }

            // wwwroot is looked up in the folder that holds the executing assembly's file.
            var currentDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            if (currentDirectory == null)
            {
                throw new Exception("Unable to determine assembly directory.");
            }

            var wwwroot = Path.Combine(currentDirectory, "wwwroot");

            // When no wwwroot folder is present, only the api/internal JSON files further down are
            // written.
            if (Directory.Exists(wwwroot))
            {
                if (!Directory.Exists(staticPath))
                {
                    Directory.CreateDirectory(staticPath);
                }

                // CopyDirectory copies without overwriting, which works here because the target
                // was deleted or newly created above.
                CopyDirectory(wwwroot, staticPath, true);

                // The templates and themes folders are removed from the exported copy.
                if (Directory.Exists(Path.Combine(staticPath, "templates")))
                {
                    Directory.Delete(Path.Combine(staticPath, "templates"), true);
                }

                if (Directory.Exists(Path.Combine(staticPath, "themes")))
                {
                    Directory.Delete(Path.Combine(staticPath, "themes"), true);
                }

                // Changes the x-psu-static meta flag in the root index.html from false to true.
                // The markup must match exactly, or the replacement leaves the file unchanged.
                var html = System.IO.File.ReadAllText(Path.Combine(staticPath, "index.html"));
                html = html.Replace("<meta name=\"x-psu-static\" content=\"false\">", "<meta name=\"x-psu-static\" content=\"true\">");
                System.IO.File.WriteAllText(Path.Combine(staticPath, "index.html"), html);

                // Each page in the app hashtable's pages list gets a folder named after its URL
                // with the slashes trimmed, for example '/reports/' becomes 'reports', holding its
                // own index.html.
                if (app.BaseObject is Hashtable appHash)
                {
                    if (appHash["pages"] is IEnumerable<PowerShellUniversal.DashboardPage> pages)
                    {
                        foreach (var page in pages)
                        {
                            Directory.CreateDirectory(Path.Combine(staticPath, page.Url.Trim('/')));

                            var indexPage = Path.Combine(staticPath, page.Url.Trim('/'), "index.html");

                            // Reads the pristine wwwroot copy, then rewrites the favicon and
                            // bundle references as root-absolute paths so they resolve from the
                            // nested page folder.
                            var pageHtml = System.IO.File.ReadAllText(Path.Combine(wwwroot, "index.html"));
                            pageHtml = pageHtml.Replace("<meta name=\"x-psu-static\" content=\"false\">", "<meta name=\"x-psu-static\" content=\"true\">");
                            pageHtml = pageHtml.Replace("favicon.ico", "/favicon.ico");
                            pageHtml = pageHtml.Replace("materialui.index.bundle.js", "/materialui.index.bundle.js");
                            System.IO.File.WriteAllText(indexPage, pageHtml);
                        }
                    }
                }


                // web.config in IIS form: every path goes to the static file modules, every
                // extension is served as application/octet-stream, and index.json is the default
                // document.
                System.IO.File.WriteAllText(Path.Combine(staticPath, "web.config"), "<configuration>\r\n                <system.webServer>\r\n                    <handlers>\r\n                       <clear />\r\n                        <add name=\"StaticFile\" path=\"*\" verb=\"*\" modules=\"StaticFileModule,DefaultDocumentModule,DirectoryListingModule\" resourceType=\"Either\" requireAccess=\"Read\" />\r\n                    </handlers>\r\n                    <staticContent>\r\n                        <mimeMap fileExtension=\"*\" mimeType=\"application/octet-stream\" />\r\n                    </staticContent>\r\n                    <defaultDocument>\r\n                        <files>\r\n                            <add value=\"index.json\" />\r\n                        </files>\r\n                    </defaultDocument>\r\n                </system.webServer>   \r\n            </configuration>");
            }

            // dashboard.json under api/internal is written even when wwwroot was absent.
            var internalFolder = Path.Combine(staticPath, "api", "internal");
            var dashboard = Path.Combine(internalFolder, "dashboard.json");

            if (!Directory.Exists(internalFolder))
            {
                Directory.CreateDirectory(internalFolder);
            }

            System.IO.File.WriteAllText(dashboard, json);

            var elementFolder = Path.Combine(staticPath, "api", "internal", "component", "element");

            if (!Directory.Exists(elementFolder))
            {
                Directory.CreateDirectory(elementFolder);
            }

            // Each element output collected during the build becomes <key>.json in the element
            // folder.
            foreach (var element in UniversalDashboard.Models.Endpoint.StaticOutput)
            {
                System.IO.File.WriteAllText(Path.Combine(elementFolder, element.Key + ".json"), element.Value);
            }

            UniversalDashboard.Models.Endpoint.StaticOutput = null;
        }

        /// <summary>
        /// Copies the files of sourceDir into destinationDir and, when recursive, descends into
        /// each subdirectory under the same name. A missing source throws
        /// DirectoryNotFoundException, and FileInfo.CopyTo throws if a target file already exists,
        /// since no overwrite flag is passed.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException($"Source directory not found: {dir.FullName}");

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                file.CopyTo(targetFilePath);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
    }
}
