/*
 * Finds the PowerShell modules installed under the PSModulePath folders and reports them for one
 * environment over a gRPC channel to a local port. Start builds a logging client and a
 * module-service client on that channel and passes the module-service client to ModuleLoadService.
 * LoadModules resolves each module folder to a manifest, a script-only module or a manifest in a
 * version subfolder. It uses ReadModuleInfo to turn each manifest into a Module and sends the
 * whole list in one SetModules call. Any failure is logged over the same channel before the
 * channel shuts down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Grpc.Core;
using PowerShellUniversal;
using ProtoBuf.Grpc.Client;
using PowerShellUniversal.Services;
using ProtoBuf.Grpc.Configuration;
using PowerShellUniversal.Utilities;
using Serilog;

namespace UniversalAutomation.Host
{
    public class ModuleEntryPoint
    {
        public void Start(string environment, int universalPort)
        {
            // Proxy use is turned off and both message size limits are set to -1, which gRPC
            // treats as no limit, so a long module list is not rejected for its size.
            var channel = new Channel(GrpcLoopbackTarget.ForGrpcCore(universalPort), ChannelCredentials.Insecure, new[]
            {
                new ChannelOption("grpc.enable_http_proxy", 0),
                new ChannelOption("grpc.max_receive_message_length", -1),
                new ChannelOption("grpc.max_send_message_length", -1),
            });

            var clientFactory = ClientFactory.Create(BinderConfiguration.Create());
            var grpcClient = channel.CreateGrpcService<IClientGrpc>(clientFactory);

            var module = new ModuleLoadService(channel.CreateGrpcService<IModuleService>(clientFactory));

            try
            {
                module.LoadModules(environment);
            }
            catch (Exception ex)
            {
                // The exception is swallowed and only logged at Debug level under the
                // ModuleDiscovery feature, so the caller of Start sees no error.
                grpcClient.Log(new AgentLogMessage
                {
                    Level = AgentLogLevel.Debug,
                    Message = $"Error ({environment}) - {ex.Message}",
                    Scope = "System",
                    Feature = "ModuleDiscovery",
                    Resource = environment
                });
            }
            finally
            {
                // This runs after the catch block, so the error log above is sent before the
                // channel closes; Wait blocks until shutdown finishes.
                channel.ShutdownAsync().Wait();
            }

        }
    }

    public class ModuleLoadService : IModuleLoadService
    {
        private IPublicModuleService _moduleService;

        public ModuleLoadService(IPublicModuleService moduleService)
        {
            _moduleService = moduleService;
        }

        public void LoadModules(string environment)
        {
            var modules = new List<Module>();

            var psModulePath = Environment.GetEnvironmentVariable("PSModulePath");

            // With PSModulePath unset, discovery ends without calling SetModules, so nothing is
            // reported for the environment.
            if (psModulePath == null)
            {
                return;
            }

            foreach (var psModule in psModulePath.Split(Path.PathSeparator).Where(Directory.Exists))
            {
                foreach (var modulePath in Directory.GetDirectories(psModule))
                {
                    var directoryInfo = new DirectoryInfo(modulePath);
                    var moduleManifest = Path.Combine(modulePath, $"{directoryInfo.Name}.psd1");

                    // no psd1 within module folder and
                    // child directory name not match parent directory name
                    if (!File.Exists(moduleManifest))
                    {
                        var moduleScript = Path.Combine(modulePath, $"{directoryInfo.Name}.psm1");
                        // A folder holding a .psm1 or .ps1 named after itself counts as a module
                        // with version Unknown, and it is added without the duplicate check used
                        // for manifests.
                        if (File.Exists(moduleScript))
                        {
                            modules.Add(new Module(directoryInfo.Name, "Unknown", directoryInfo.FullName) { Environment = environment });
                            continue;
                        }

                        var script = Path.Combine(modulePath, $"{directoryInfo.Name}.ps1");
                        if (File.Exists(script))
                        {
                            modules.Add(new Module(directoryInfo.Name, "Unknown", directoryInfo.FullName) { Environment = environment });
                            continue;
                        }

                        // This looks one level down for a version folder, for example
                        // Foo\1.2.0\Foo.psd1 under Foo. The first match replaces both the manifest
                        // path and directoryInfo, so the module is reported at the version folder.
                        // With no match, the missing Foo\Foo.psd1 path is passed on as it stands.
                        foreach (var _subdirectory in Directory.GetDirectories(directoryInfo.FullName))
                        {
                            var _moduleManifest = Path.Combine(_subdirectory, $"{directoryInfo.Name}.psd1");
                            if (File.Exists(_moduleManifest))
                            {
                                moduleManifest = _moduleManifest;
                                directoryInfo = new DirectoryInfo(_subdirectory);
                                break;
                            }
                        }
                    }

                    var moduleData = ReadModuleInfo(moduleManifest, directoryInfo);
                    // Null results are skipped, and so are modules already in the list as judged
                    // by Module's own equality.
                    if (moduleData == null || modules.Contains(moduleData))
                        continue;

                    moduleData.Environment = environment;
                    modules.Add(moduleData);
                }
            }

            var moduleResult = new Modules { Environment = environment, InstalledModules = modules };
            _moduleService.SetModules(moduleResult).ToResult();
        }

        private Module ReadModuleInfo(string moduleManifest, DirectoryInfo directoryInfo)
        {
            var fileInfo = new FileInfo(moduleManifest);
            try
            {
                var module = ModuleManifestReader.ReadStaticData(moduleManifest, new[] { "ModuleVersion", "Description", "PrivateData" });

                if (module == null)
                    return null;

                // The name comes from the manifest file name and the path from the resolved
                // folder. A manifest without ModuleVersion makes ToString throw, and the catch
                // below turns that into null, so the folder is skipped.
                var psuModule = new Module(Path.GetFileNameWithoutExtension(fileInfo.Name), module["ModuleVersion"].ToString(), directoryInfo.FullName);

                // Check if this is a PowerShell Gallery module.
                var psGetModuleInfo = Path.Combine(directoryInfo.FullName, "PSGetModuleInfo.xml");
                if (File.Exists(psGetModuleInfo))
                {
                    // Parse repository information
                    var psGetInfo = (PSObject)PSSerializer.Deserialize(File.ReadAllText(psGetModuleInfo));
                    if (psGetInfo.Properties["Repository"].Value is string repository)
                    {
                        psuModule.Repository = repository;
                    }
                }

                psuModule.Description = module["Description"]?.ToString();

                if (module["PrivateData"] is Hashtable privateData && privateData["PSData"] is Hashtable psData)
                {
                    if (psData["Tags"] is object[] tags)
                    {
                        // Extension is set only when PrivateData.PSData.Tags is an array. It is
                        // true if any tag equals PowerShellUniversal, ignoring case, or if the
                        // folder is named Universal.
                        psuModule.Extension = tags.Any(m => m.ToString().EqualsIgnoreCase("PowerShellUniversal")) || directoryInfo.Name.EqualsIgnoreCase("Universal");
                    }
                }

                return psuModule;
            }
            catch
            {
                // Any exception while reading the manifest or PSGetModuleInfo.xml drops only this
                // module, and the scan carries on.
                return null;
            }
        }
    }
}
