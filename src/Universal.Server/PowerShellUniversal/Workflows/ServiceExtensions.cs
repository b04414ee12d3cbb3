/*
 * Registers the Elsa workflow engine with the dependency container, choosing EF Core persistence
 * and a distributed lock provider that match the configured database type. It also provides
 * helpers that keep per-run state in the workflow execution context's Properties dictionary under
 * the $Workflow, $Output and $PreviousActivity keys. Each dictionary is created on first access
 * and then returned by reference, so what one activity writes is seen by later activities of the
 * same run. WorkflowActivityJobResource builds and parses a prefixed string that links a job to an
 * activity id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elsa;
using Elsa.Persistence.EFCore;
using Elsa.Persistence.EFCore.Extensions;
using Elsa.Persistence.EFCore.Sqlite;
using Elsa.Persistence.EFCore.SqlServer;
using Elsa.Workflows;
using Elsa.Workflows.Management.Contracts;
using Medallion.Threading;
using Medallion.Threading.Postgres;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using System.Management.Automation;
using Elsa.Persistence.EFCore.Modules.Management;
using Elsa.Workflows.Management.Features;
using Elsa.Persistence.EFCore.Modules.Runtime;
using Elsa.Workflows.Runtime.Features;
using Medallion.Threading.SqlServer;
using Medallion.Threading.FileSystem;
using Elsa.Expressions.JavaScript.ActivityProviders;
using System.IO;
using Elsa.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Elsa.Workflows.Runtime;
using PowerShellUniversal.Platform;

namespace PowerShellUniversal.Workflows
{
    public static class ServiceExtensions
    {
        /// <summary>
        /// Keys under which the state dictionaries are stored in the execution context's
        /// Properties.
        /// </summary>
        public const string OutputVariableKey = "$Output";
        public const string WorkflowVariableKey = "$Workflow";
        public const string PreviousActivityVariableKey = "$PreviousActivity";
        /// <summary>
        /// PowerShell expression that takes the first item of the deserialized Output list written
        /// by StorePreviousActivity.
        /// </summary>
        public const string PreviousActivityOutputExpression = "$PreviousActivity.Output | Select-Object -First 1";

        /// <summary>
        /// A parsable Data:RunElsaMigrations value wins. Otherwise Data:RunMigrations decides, and
        /// a missing or unparsable value means true. For example, if RunElsaMigrations is absent
        /// and RunMigrations is "false", the result is false; if RunMigrations is "abc", the result
        /// is true.
        /// </summary>
        internal static bool ShouldRunElsaMigrations(IConfiguration configuration)
        {
            if (bool.TryParse(configuration["Data:RunElsaMigrations"], out var specificSetting))
            {
                return specificSetting;
            }

            return !bool.TryParse(configuration["Data:RunMigrations"], out var legacySetting) || legacySetting;
        }

        /// <summary>
        /// Only the SQL Server, SQLite and PostgreSQL branches register Elsa and
        /// IWorkflowHostForEditor. For any other type, only the designer service, the filter-based
        /// triggers and AddPowerShellWorkflows are registered.
        /// </summary>
        public static void ConfigureElsa(this IServiceCollection services, PowerShellUniversal.Database dbSettings, string connectionString, ElsaDbContextOptions dbContextOptions, string[] plugins, bool runElsaMigrations = true)
        {
            // IModelService<Script> is resolved with GetService, so the designer receives null
            // when that service is not registered.
            services.AddScoped<WorkflowDesignerService>(sp => new WorkflowDesignerService(
                sp.GetRequiredService<IActivityRegistry>(),
                sp.GetRequiredService<IActivitySerializer>(),
                sp.GetRequiredService<IActivityFactory>(),
                sp.GetService<IModelService<Script>>()));

            services.AddFilterBasedTriggersFromAssembly(typeof(ServiceExtensions).Assembly);
            // The management and runtime stores in each branch share one connection string and one
            // migration flag, so both sets of tables live in the same database.
            if (dbSettings.IsSqlServer())
            {
                services.AddElsa(elsa =>
                {
                    elsa.UseWorkflowManagement(management =>
                    {
                        management.UseEntityFrameworkCore(options =>
                        {
                            options.UseSqlServer(connectionString, dbContextOptions);
                            options.RunMigrations = runElsaMigrations;
                        });
                    });
                    elsa.UseWorkflowRuntime(runtime =>
                    {
                        runtime.UseEntityFrameworkCore(options =>
                        {
                            options.UseSqlServer(connectionString, dbContextOptions);
                            options.RunMigrations = runElsaMigrations;
                        });
                        // Locks are held in the same SQL Server database, so server instances
                        // sharing that database coordinate workflow execution through it.
                        runtime.DistributedLockProvider = (a) => new SqlDistributedSynchronizationProvider(connectionString);
                    }
                    );
                    elsa.InstallDashboard = false;
                    elsa.ConfigureMvcOptions(a =>
                    {
                        // First throws InvalidOperationException if no convention with this exact
                        // type name is registered, which would stop startup.
                        a.Conventions.Remove(a.Conventions.First(m => m.GetType().Name == "ElsaFeaturesMvcOptionsConvention"));
                    });
                }).AddScoped<IWorkflowHostForEditor, WorkflowHostForEditor>();

            }
            else if (dbSettings.Type.Equals("SQLite", StringComparison.OrdinalIgnoreCase))
            {
                // Parsing the string here rejects unknown keywords with an exception before Elsa
                // is configured. The builder's ConnectionString property then supplies the
                // normalized form.
                var connectionStringBuilder = new SqliteConnectionStringBuilder(connectionString);
                services.AddElsa(elsa =>
                    {
                        elsa.UseWorkflowManagement(management =>
                        {
                            management.UseEntityFrameworkCore(options =>
                            {
                                options.RunMigrations = runElsaMigrations;
                                options.UseSqlite(connectionStringBuilder.ConnectionString, dbContextOptions);
                            });
                        });
                        elsa.UseWorkflowRuntime(runtime =>
                        {
                            runtime.UseEntityFrameworkCore(options =>
                            {
                                options.RunMigrations = runElsaMigrations;
                                options.UseSqlite(connectionStringBuilder.ConnectionString, dbContextOptions);
                            });
                            // SQLite offers no server-side locking, so locks are files in a temp
                            // folder. They only coordinate processes that share this machine's
                            // temp path. Create does nothing if the folder already exists.
                            var elsaLocksPath = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "UniversalAutomation", "ElsaDistributedLocks"));
                            elsaLocksPath.Create();

                            runtime.DistributedLockProvider = (a) => new FileDistributedSynchronizationProvider(elsaLocksPath);
                        }
                        );
                        elsa.InstallDashboard = false;
                        elsa.ConfigureMvcOptions(a =>
                        {
                            a.Conventions.Remove(a.Conventions.First(m => m.GetType().Name == "ElsaFeaturesMvcOptionsConvention"));
                        });
                    }).AddScoped<IWorkflowHostForEditor, WorkflowHostForEditor>();
            }
            else if (dbSettings.Type.Equals("PostgreSQL", StringComparison.OrdinalIgnoreCase))
            {
                services.AddElsa(elsa =>
                {
                    elsa.UseWorkflowManagement(management =>
                    {
                        management.UseEntityFrameworkCore(options =>
                        {
                            options.UsePostgreSql(connectionString, dbContextOptions);
                            options.RunMigrations = runElsaMigrations;
                        });
                    });
                    elsa.UseWorkflowRuntime(runtime =>
                    {
                        runtime.UseEntityFrameworkCore(options =>
                        {
                            options.UsePostgreSql(connectionString, dbContextOptions);
                            options.RunMigrations = runElsaMigrations;
                        });
                        // Uses PostgreSQL locks on the same database as the workflow stores.
                        runtime.DistributedLockProvider = (a) => new PostgresDistributedSynchronizationProvider(connectionString);
                    });
                    elsa.InstallDashboard = false;
                    elsa.ConfigureMvcOptions(a =>
                    {
                        a.Conventions.Remove(a.Conventions.First(m => m.GetType().Name == "ElsaFeaturesMvcOptionsConvention"));
                    });
                }).AddScoped<IWorkflowHostForEditor, WorkflowHostForEditor>();
            }

            // Runs whichever database branch was taken.
            services.AddPowerShellWorkflows();
        }

        public static Dictionary<string, object> GetWorkflowState(this WorkflowExecutionContext context)
        {
            // If the workflow does not have Workflow in Properties, take the parameters the run was
            // started with (input "$Workflow"), else create it. Otherwise, return it.
            if (!context.Properties.TryGetValue(WorkflowVariableKey, out Dictionary<string, object>? workflow))
            {
                // Only the first call seeds from Input. After that, the stored instance is
                // returned even if Input changes.
                workflow = context.Input.TryGetValue(WorkflowVariableKey, out Dictionary<string, object>? parameters) ? parameters : new Dictionary<string, object>();
                context.Properties[WorkflowVariableKey] = workflow;
            }

            return workflow;
        }

        /// <summary>
        /// The first call stores an empty dictionary with Add, and later calls return that same
        /// instance. Every activity of the run therefore writes into one shared output dictionary.
        /// </summary>
        public static Dictionary<string, object> GetOutputState(this WorkflowExecutionContext context)
        {
            // If the workflow does not have Output in Properties, create it. Otherwise, return it.
            if (!context.Properties.TryGetValue(OutputVariableKey, out Dictionary<string, object>? output))
            {
                output = new Dictionary<string, object>();
                context.Properties.Add(OutputVariableKey, output);
            }

            return output;
        }

        /// <summary>
        /// Holds details of the most recently completed activity; StorePreviousActivity clears and
        /// refills it.
        /// </summary>
        public static Dictionary<string, object> GetPreviousActivityState(this WorkflowExecutionContext context)
        {
            if (!context.Properties.TryGetValue(PreviousActivityVariableKey, out Dictionary<string, object>? previousActivity))
            {
                previousActivity = new Dictionary<string, object>();
                context.Properties.Add(PreviousActivityVariableKey, previousActivity);
            }

            return previousActivity;
        }

        /// <summary>
        /// Delegates to the workflow context, so all activities in a run share the workflow-level
        /// output dictionary.
        /// </summary>
        public static Dictionary<string, object> GetOutputState(this ActivityExecutionContext context)
        {
            return context.WorkflowExecutionContext.GetOutputState();
        }

        /// <summary>
        /// Only outputs[0] is read, so the list must have at least one element or indexing throws.
        /// That first item must deserialize from CLIXML to a Hashtable; any other value leaves the
        /// output state unchanged.
        /// </summary>
        public static void StoreOutput(this ActivityExecutionContext context, List<JobPipelineOutput> outputs)
        {
            var output = context.GetOutputState();

            if ((PSSerializer.Deserialize(outputs[0].Data) as PSObject)?.BaseObject is System.Collections.Hashtable result)
            {
                foreach (var key in result.Keys)
                {
                    // Keys are converted to strings. Blank keys are skipped, existing keys are
                    // overwritten and other existing entries are kept. For example, @{A=1; ' '=2}
                    // adds or replaces only "A" with 1.
                    if (!string.IsNullOrWhiteSpace(key?.ToString()))
                    {
                        output[key.ToString()!] = result[key];
                    }
                }
            }
        }

        public static void StorePreviousActivity(this ActivityExecutionContext context, Job job, IEnumerable<JobPipelineOutput>? outputs = null)
        {
            var previousActivity = context.WorkflowExecutionContext.GetPreviousActivityState();
            // Clearing first ensures that no key left by an earlier activity, such as Output,
            // survives into this one.
            previousActivity.Clear();

            previousActivity["ActivityId"] = context.Activity.Id;
            previousActivity["ActivityType"] = context.Activity.Type;
            // Falls back to the activity type when the activity has no name.
            previousActivity["ActivityName"] = context.Activity.Name ?? context.Activity.Type;
            previousActivity["JobId"] = job.Id;
            previousActivity["Status"] = job.Status.ToString();
            previousActivity["StartTime"] = job.StartTime;
            previousActivity["EndTime"] = job.EndTime;

            // The list is built once so the Count check and the projection do not enumerate the
            // caller's sequence twice.
            var typedOutputs = outputs?.ToList();
            // When outputs is null or empty, no Output key is written. If every entry has blank
            // Data, Output is an empty list.
            if (typedOutputs is { Count: > 0 })
            {
                previousActivity["Output"] = typedOutputs
                    .Where(output => !string.IsNullOrWhiteSpace(output.Data))
                    .Select(output =>
                    {
                        // Each non-blank entry is deserialized separately, so Output holds one
                        // item per pipeline record, in order.
                        return PSSerializer.Deserialize(output.Data);
                    })
                    .ToList();
            }
        }
    }

    /// <summary>
    /// Create and TryParse form a round trip. For example, Create("abc") gives
    /// "PSU.WorkflowActivity:abc", and TryParse on that string returns true with "abc".
    /// </summary>
    internal static class WorkflowActivityJobResource
    {
        private const string Prefix = "PSU.WorkflowActivity:";

        public static string Create(string activityId)
        {
            return Prefix + activityId;
        }

        public static bool TryParse(string? resource, out string activityId)
        {
            // The prefix match is ordinal and case-sensitive. A null resource or one with a
            // different prefix returns false.
            if (resource?.StartsWith(Prefix, StringComparison.Ordinal) == true)
            {
                activityId = resource[Prefix.Length..];
                // The bare prefix, or the prefix followed only by whitespace, returns false even
                // though activityId is still set to the remainder.
                return !string.IsNullOrWhiteSpace(activityId);
            }

            activityId = string.Empty;
            return false;
        }
    }
}
