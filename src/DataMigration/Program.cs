/*
 * Copies records from a LiteDB v5 database into SQL Server through the PsuDbContext Entity
 * Framework context, one table at a time. Main parses the options, can drop and create or migrate
 * the schema, then calls TransferItems for each entity type in dependency order. Identities go
 * before tokens and terminals, computers before jobs, and jobs before their logs, outputs,
 * parameters, feedback and notifications. The preProcess delegates relink references by looking up
 * rows already inserted by Id, so a table must be migrated before later tables can find its rows.
 * The static _options is set when parsing succeeds and is read by TransferItems.
 */
using CommandLine;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using PowerShellUniversal.Extensibility.Persistence;
using PowerShellUniversal.SQL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using UniversalAutomation;

namespace DataMigration
{
    public class Program
    {
        /// <summary>
        /// Assigned in Main's WithParsed callback before any TransferItems call; TransferItems
        /// reads ContinueOnError from it when a row fails.
        /// </summary>
        static Options _options;

        /// <summary>
        /// Saves each item with its own context and SaveChanges, so a failing row does not undo
        /// rows already written. With setIdentity true, the save is wrapped in IDENTITY_INSERT so
        /// the LiteDB Id is kept, which later Id lookups depend on.
        /// </summary>
        private static void TransferItems<T>(string connectionString, string tableName, IEnumerable<T> items, Func<T, PsuDbContext, T> preProcess = null, bool setIdentity = true) where T : IModel
        {
            foreach (var item in items)
            {
                // Null entries are skipped without any console output.
                if (item == null)
                {
                    continue;
                }

                // A new context per item keeps no tracked entities from earlier rows.
                using (var context = new PsuDbContext(connectionString))
                {
                    Console.WriteLine($"Migrating {tableName} {item.Id}");

                    try
                    {
                        var itemToProcess = item;

                        if (preProcess != null)
                        {
                            // preProcess runs before Add, so the references it swaps in are
                            // entities loaded by this context, not detached copies from LiteDB.
                            itemToProcess = preProcess(itemToProcess, context);
                        }

                        context.Add(itemToProcess);
                        // Opening the connection explicitly keeps the raw SET statements and
                        // SaveChanges on one connection. IDENTITY_INSERT only applies to the
                        // session that set it.
                        context.Database.OpenConnection();

                        if (setIdentity)
                        {
                            // SQL Server allows IDENTITY_INSERT on one table per session at a
                            // time, so it is switched OFF again after the save.
                            context.Database.ExecuteSqlRaw($"SET IDENTITY_INSERT [dbo].[{tableName}] ON");
                        }

                        context.SaveChanges();

                        if (setIdentity)
                        {
                            context.Database.ExecuteSqlRaw($"SET IDENTITY_INSERT [dbo].[{tableName}] OFF");
                        }
                    }
                    catch(Exception ex)
                    {
                        // The exception is printed and the loop moves to the next item. The OFF
                        // statement is skipped, but leaving the using block disposes the context.
                        if (_options.ContinueOnError)
                        {
                            Console.WriteLine(ex.ToString());

                            continue;
                        }

                        // Rethrowing ends the migration, and later tables are not touched.
                        throw;
                    }
                }
            }
        }

        public static void Main(string[] args)
        {
            Parser.Default.ParseArguments<Options>(args)
        .WithParsed<Options>(o =>
        {
                _options = o;
                // Returning here leaves the callback before anything is written to SQL.
                if (!System.IO.File.Exists(o.LiteDBFile))
                {
                    Console.WriteLine("LiteDB database file does not exist.");

                    return;
                }

                var db = new LiteDBv5Database(o.LiteDBFile);

                // Create the tables
                if (!o.NoSchema)
                {
                    using (var context = new PsuDbContext(o.SqlConnectionString))
                    {
                        // --clean only takes effect when the schema step runs; with --noschema it
                        // is ignored.
                        if (o.Clean)
                        {
                            Console.WriteLine("Dropping database");

                            context.Database.EnsureDeleted();
                        }

                        Console.WriteLine("Creating database");
                        context.Database.CreateOrMigrate();
                    }
                }
                else
                {
                    Console.WriteLine("Assuming schema is installed.");
                }

                // Identities are migrated first because the AppToken, TerminalInstance, Job and
                // Notification fixups look them up by Id.
                TransferItems(o.SqlConnectionString, "Identity", db.Identities.Get());
                // AppTokens
                TransferItems(o.SqlConnectionString, "AppToken", db.AppTokens.ToList(), (item,dbContext) =>
                {
                    if (item.Identity != null)
                    {
                        // First throws if the identity row is absent, which fails only this token
                        // when ContinueOnError is set.
                        item.Identity = dbContext.Identity.Where(m => m.Id == item.Identity.Id).First();
                    }

                    if (item.CreatedBy != null)
                    {
                        item.CreatedBy = dbContext.Identity.Where(m => m.Id == item.CreatedBy.Id).First();
                    }

                    return item;
                });
                // Git Settings
                TransferItems(o.SqlConnectionString, "GitSettings", db.GitSettings.Get());
                TransferItems(o.SqlConnectionString, "GitStatus", db.GitStatus.Get());

                TransferItems(o.SqlConnectionString, "TerminalInstance", db.TerminalInstances.Get(), (item, dbContext) =>
                {
                    if (item.Identity != null)
                    {
                        item.Identity = dbContext.Identity.Where(m => m.Id == item.Identity.Id).First();
                    }

                    return item;
                });
                TransferItems(o.SqlConnectionString, "TerminalHistory", db.TerminalHistories.Get(), (item, dbContext) =>
                {
                    // TerminalInstance is dereferenced without a null check, so a history entry
                    // with no instance fails here.
                    item.TerminalInstance = dbContext.TerminalInstance.Where(m => m.Id == item.TerminalInstance.Id).First();

                    return item;
                });
                TransferItems(o.SqlConnectionString, "Activations", db.Activations.Get());

                TransferItems(o.SqlConnectionString, "Computer", db.Computers.Get());

                // Ensures at least one Computer row exists, adding this machine's name when none
                // was migrated.
                using (var context = new PsuDbContext(o.SqlConnectionString))
                {
                    if (!context.Computer.Any())
                    {
                        context.Computer.Add(new Computer { Name = Environment.MachineName });
                        context.SaveChanges();
                    }
                }

                // Jobs are read with Computer included so the fixup below has the computer Id to
                // match.
                TransferItems(o.SqlConnectionString, "Job", db.Jobs.Include(m => m.Computer).ToArray(), (item, dbContext) =>
                {
                    // The AppToken link is dropped, so migrated jobs carry no token.
                    item.AppToken = null;

                    if (item.Identity != null)
                    {
                        // Unlike the other fixups, FirstOrDefault is used: a missing identity,
                        // computer or parent leaves the link null instead of failing the job.
                        item.Identity = dbContext.Identity.Where(m => m.Id == item.Identity.Id).FirstOrDefault();
                    }

                    if (item.Computer != null)
                    {
                        item.Computer = dbContext.Computer.Where(m => m.Id == item.Computer.Id).FirstOrDefault();
                    }

                    if (item.ParentJob != null)
                    {
                        // Only parents already inserted earlier in this loop are found. A parent
                        // that comes later in the sequence resolves to null.
                        item.ParentJob = dbContext.Job.Where(m => m.Id == item.ParentJob.Id).FirstOrDefault();
                    }


                    return item;
                });
                // Job logs are fetched per job Id. A null result for a job is later skipped by
                // TransferItems.
                var jobLogs = new List<JobLog>();
                foreach (var job in db.Jobs.Get())
                {
                    jobLogs.Add(db.JobLogs.Get(job.Id));
                }

                // Saved without toggling IDENTITY_INSERT for this table.
                TransferItems(o.SqlConnectionString, "JobLog", jobLogs, setIdentity: false);
                TransferItems(o.SqlConnectionString, "JobOutput", db.JobOutput.Get(), (item, dbContext) =>
                {
                    // First throws when the output's job was not migrated, so the row fails.
                    item.Job = dbContext.Job.Where(m => m.Id == item.Job.Id).First();

                    return item;
                });
                TransferItems(o.SqlConnectionString, "JobParameter", db.JobParameters.Get(), (item, dbContext) =>
                {
                    item.Job = dbContext.Job.Where(m => m.Id == item.Job.Id).First();

                    return item;
                });
                TransferItems(o.SqlConnectionString, "JobPipelineOutput", db.JobPipelineOutput.Get(), (item, dbContext) =>
                {
                    item.Job = dbContext.Job.Where(m => m.Id == item.Job.Id).First();

                    return item;
                });

                TransferItems(o.SqlConnectionString, "JobFeedback", db.JobFeedback.Get(), (item, dbContext) =>
                {
                    item.Job = dbContext.Job.Where(m => m.Id == item.Job.Id).First();

                    return item;
                });

                TransferItems(o.SqlConnectionString, "Notification", db.Notifications.Get(), (item, dbContext) =>
                {
                    if (item.Job != null)
                    {
                        item.Job = dbContext.Job.Where(m => m.Id == item.Job.Id).First();
                    }

                    if (item.Identity != null)
                    {
                        item.Identity = dbContext.Identity.Where(m => m.Id == item.Identity.Id).First();
                    }

                    return item;
                });
                // Printed even when ContinueOnError skipped failed rows.
                Console.WriteLine("Done!");
            });
        }
    }
}
