/*
 * Three read-only admin console gRPC calls, each shaping stored data into a protobuf response.
 * GetUserTokens checks the license, the user's existence and permissions, then filters, sorts and
 * pages that user's app tokens. GetHomeDashboard builds the home page from sections that each
 * depend on a request flag, a "/read" permission on the resource, or both. Several job sections
 * share one base job query and one cutoff time taken from the requested number of days.
 * GetAppState describes the node whose name matches this machine, combining its database row with
 * environment and settings values.
 */
using System.Globalization;
using Daldevel.PowerShellUniversal.Admin.V1;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using PowerShellUniversal.Dtos;
using PowerShellUniversal.Utility;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminConsoleGrpcService : ConsoleService.ConsoleServiceBase
{
    public override async Task<UserTokensResponse> GetUserTokens(UserTokensRequest request, ServerCallContext context)
    {
        AdminGrpc.EnsureLicense(licenseManager);
        // Existence is checked before permission, so an unknown identity gives NotFound even to
        // callers who could not view it.
        if (!await repository.TryGetIdentityUnrestrictedAsync(request.Identity))
            throw new RpcException(new Status(StatusCode.NotFound, $"User {request.Identity} not found"));

        // Either the broad "Users.Principal" resource or one named after the requested identity is
        // enough to view the tokens.
        if (!await IsAuthorized(context, "Users.Principal") && !await IsAuthorized(context, $"Users.{request.Identity}"))
            throw new RpcException(new Status(StatusCode.PermissionDenied, "You do not have access to view these tokens"));

        // A page or page size of zero or less becomes 1, so the Skip below never goes negative.
        var page = Math.Max(request.Page <= 0 ? 1 : request.Page, 1);
        var size = Math.Max(request.PageSize <= 0 ? 1 : request.PageSize, 1);
        // The identity is loaded once so the query can filter by its Id and every returned token
        // can carry its name.
        var identity = await repository.Tokens.GetIdentityUnrestrictedAsync(request.Identity);

        // QueryTokens is a local function that reads the captured request, page, size and
        // identity. Nothing runs against the database until CountAsync and ToArrayAsync.
        return await QueryTokens(repository.Tokens);

        async Task<UserTokensResponse> QueryTokens(IQueryable<AppToken> query)
        {
            query = query
                .Where(token => token.Identity != null && token.Identity.Id == identity.Id);

            if (!request.ShowRevoked)
                query = query.Where(token => !token.Revoked);

            // The search text is a substring match on Description or Role. Tokens with neither
            // value never match.
            if (!string.IsNullOrWhiteSpace(request.Search))
                query = query.Where(token => (token.Description != null && token.Description.Contains(request.Search)) ||
                                             (token.Role != null && token.Role.Contains(request.Search)));

            // Each sort key has an ascending and a descending arm. A missing or unknown key falls
            // back to ascending Id, so paging still gets a fixed order.
            query = request.Sort switch
            {
                "Identity" when request.Descending => query.OrderByDescending(token => token.Identity.Name),
                "Identity" => query.OrderBy(token => token.Identity.Name),
                "Created" when !request.Descending => query.OrderBy(token => token.Created),
                "Created" => query.OrderByDescending(token => token.Created),
                "Expiration" when !request.Descending => query.OrderBy(token => token.Expiration),
                "Expiration" => query.OrderByDescending(token => token.Expiration),
                "RevokedDate" when !request.Descending => query.OrderBy(token => token.RevokedDate),
                "RevokedDate" => query.OrderByDescending(token => token.RevokedDate),
                "LastUsed" when !request.Descending => query.OrderBy(token => token.LastUsed),
                "LastUsed" => query.OrderByDescending(token => token.LastUsed),
                "Role" when !request.Descending => query.OrderBy(token => token.Role),
                "Role" => query.OrderByDescending(token => token.Role),
                _ => query.OrderBy(token => token.Id)
            };

            // TotalCount is taken after filtering but before paging, so the client can work out
            // the page count. CanCopy is false only when the first settings row has
            // EnhancedAppTokenSecurity set to true; with no settings row it is true.
            var result = new UserTokensResponse
            {
                TotalCount = await query.CountAsync(context.CancellationToken),
                CanCopy = repository.GetTable<PowerShellUniversal.Settings>().FirstOrDefault()?.EnhancedAppTokenSecurity != true
            };
            // For example, page 3 with size 20 skips 40 rows and takes the next 20.
            var tokens = await query
                .Skip((page - 1) * size)
                .Take(size)
                .ToArrayAsync(context.CancellationToken);
            // The name comes from the identity loaded earlier rather than from each token. A null
            // LastUsed leaves the timestamp unset instead of sending a default time.
            result.Tokens.Add(tokens.Select(token => new UserToken
            {
                Id = token.Id.ToString(),
                Identity = identity.Name ?? "",
                Description = token.Description ?? "",
                Created = AdminGrpc.Timestamp(token.Created),
                Expiration = AdminGrpc.Timestamp(token.Expiration),
                Revoked = token.Revoked,
                RevokedDate = AdminGrpc.Timestamp(token.RevokedDate),
                LastUsed = token.LastUsed == null ? null : AdminGrpc.Timestamp(token.LastUsed.Value),
                Role = token.Role ?? ""
            }));

            return result;
        }
    }

    public override async Task<HomeDashboard> GetHomeDashboard(HomeDashboardRequest request, ServerCallContext context)
    {
        var principal = AdminGrpc.User(context.GetHttpContext().User);
        // A Days value of 0 gives a 30-day window. Otherwise, for example, Days = 7 puts the
        // cutoff seven days before now.
        var since = DateTime.UtcNow.AddDays(-request.Days == 0 ? -30 : -request.Days);
        var cancellationToken = context.CancellationToken;
        var utcHour = DateTime.UtcNow;
        var result = new HomeDashboard();

        // This local helper hides the class's IsAuthorized within this method. It checks the
        // principal against the resource name with "/read" appended.
        async Task<bool> IsAuthorized(string resource) => await authorizationService.IsAuthorized(principal, resource + "/read");
        async Task<IEnumerable<JobChartGroup>> GetJobChartData(IQueryable<Job> query)
        {
            // Each job is bucketed by the hour of its queued time, so 14:37 and 14:05 fall in the
            // same 14:00 UTC group.
            var groups = await query
                .Where(job => job.QueuedTime > since)
                // Group by hour
                .GroupBy(job => new DateTime(job.QueuedTime.Year, job.QueuedTime.Month, job.QueuedTime.Day, job.QueuedTime.Hour, 0, 0, DateTimeKind.Utc))
                .Select(group => new JobChartGroup(group.Key, group.Count()))
                .ToListAsync(cancellationToken);

            return groups;
        }

        async Task<IEnumerable<UserSessionChartGroup>> GetSessionChartData(IQueryable<UserSession> query)
        {
            var groups = await query
                .Where(session => session.ConnectedTime > since)
                // Group by hour
                .GroupBy(session => new DateTime(session.ConnectedTime.Year, session.ConnectedTime.Month, session.ConnectedTime.Day, session.ConnectedTime.Hour, 0, 0, DateTimeKind.Utc))
                .Select(group => new UserSessionChartGroup(group.Key, group.Count()))
                .ToListAsync(cancellationToken);
            return groups;
        }
        // Cancellation is checked before the count runs. Resources with a count of zero are left
        // out of the response rather than sent as 0.
        async Task AddCount<T>(string name) where T : class, IModel
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = await repository.GetTable<T>().CountAsync();
            if (count > 0)
                result.Resources.Add(new HomeResourceCount{ Type = name, Count = count });
        }

        // Destination is the target URL with a leading "." only when the URL is non-blank and
        // passes the destination service's check. Otherwise it is empty.
        HomeNotification Notification(Notification notification) => new()
        {
            Id = notification.Id.ToString(CultureInfo.InvariantCulture),
            Level = (int)notification.Level,
            Title = notification.Title ?? "",
            Description = notification.Description ?? "",
            CreatedAt = AdminGrpc.Timestamp(notification.CreatedTime),
            Destination = string.IsNullOrWhiteSpace(notification.TargetUrl) || !notificationDestinationService.IsValidNotificationTargetUrl(notification.TargetUrl)
                ? "": "." + notification.TargetUrl,
            StackTrace = notification.StackTrace ?? ""
        };

        // The module count comes from the content manager rather than the database, and is added
        // only when the request asks for it and Modules/read is granted.
        if (request.ModuleCount && await IsAuthorized("Modules"))
        {
            result.Resources.Add(new HomeResourceCount
            {
                Type = "Installed Modules",
                Count = contentManager.GetAvailableModules().Length
            });
        }

        if (request.LicenseSummary)
            result.Summaries.Add(AdminGrpc.ToSummary(licenseManager.Summary()));

        result.CacheResults = request.ContentCache;
        result.Health = cluster.IsHealthy;
        result.PowerShellUniversalVersion = environment.Version;
        result.ServiceStatusTypes = 5;
        result.Platform = environment.Platform;
        result.Architecture = environment.Architecture;
        result.IsContainer = environment.IsContainer;
        result.IsDocker = environment.IsDocker;
        result.IsKubernetes = environment.IsKubernetes;

        // This shared base query keeps jobs that have not ended or that ended after the cutoff.
        // The slowest-job list, the state counts and the chart all build on it.
        var jobLogs = repository.Jobs
            .Where(job => job.EndTime == null || job.EndTime > since);
        if (request.SlowestJobs)
        {
            var jobs = await jobLogs
                .OrderByDescending(job => job.Duration)
                .Take(request.SlowestJobCount == 0 ? 10 : request.SlowestJobCount)
                .ToArrayAsync(cancellationToken);
            result.SlowestJobs.Add(jobs.Select(job => new HomeSlowestJob
            {
                Id = job.Id,
                Name = job.Name ?? "",
                Seconds = job.Duration?.TotalSeconds ?? 0,
                StartTime = AdminGrpc.Timestamp(job.StartTime == null ? job.QueuedTime : job.StartTime.Value),
                EndTime = job.EndTime == null ? null : AdminGrpc.Timestamp(job.EndTime.Value),
                State = job.State == null ? "Failed" : job.State.Value.ToString()
            }));
        }

        if (await IsAuthorized("Users"))
            await AddCount<User>("Users");

        if (await IsAuthorized("Groups"))
            await AddCount<Group>("Groups");

        if (await IsAuthorized("Scripts"))
        {
            await AddCount<Script>("Scripts");
            await AddCount<ScriptBlock>("Script Blocks");
            var scriptBlocks = await repository.ScriptBlocks.CountAsync();
            var scripts = await repository.Scripts.CountAsync();
            // This is integer division: 45 script blocks over 10 scripts gives 4. With no scripts
            // the ratio is 0, which avoids dividing by zero.
            result.Resources.Add(new HomeResourceCount { Type = "Blocks Ratio", Count = scripts > 0 ? scriptBlocks / scripts : 0 });
        }

        if (await IsAuthorized("Nodes"))
        {
            await AddCount<Computer>("Devices");
            await AddCount<ComputerGroup>("Device Groups");
            var connectedNodes = await repository.Computers.CountAsync(node => node.State == ConnectionState.Connected);
            var nodes = await repository.Computers.CountAsync();
            result.Resources.Add(new HomeResourceCount
                { Type = "Devices Ratio", Count = nodes > 0 ? connectedNodes * 100 / nodes : 0 });
        }

        if (await IsAuthorized("Schedules"))
            await AddCount<Schedule>("Schedules");

        if (await IsAuthorized("Notifications"))
        {
            var notifications = await repository.Notifications.OrderByDescending(notification => notification.Id).Take(10)
                .ToArrayAsync(cancellationToken);
            result.Notifications.Add(notifications.Select(notification => Notification(notification)));
            // The unread count covers all notifications, not just the ten newest sent in the list.
            result.UnreadCount = await repository.Notifications.CountAsync(n => !n.Read);
        }

        if (await IsAuthorized("Jobs"))
        {
            result.SuccessCount = await jobLogs.CountAsync(job => job.EndState != null && job.EndState.State == 2);
            result.FailedCount = await jobLogs.CountAsync(job => job.EndState != null && job.EndState.State == 3);
            // The running, queued and blocked counts also require that the job has not ended, on
            // top of the base query.
            result.RunningCount = await jobLogs.CountAsync(job => job.State == JobState.Running && job.EndTime == null);
            result.QueuedCount = await jobLogs.CountAsync(job => job.State == JobState.Queued && job.EndTime == null);
            result.BlockedCount = await jobLogs.CountAsync(job => job.State == JobState.Waiting && job.EndTime == null);
            result.ErrorCount = await jobLogs.CountAsync(job => job.EndState != null && job.EndState.State == 3);

            // The chart query adds a queued-time cutoff on top of the base query's end-time
            // filter.
            var jobGroups = await GetJobChartData(jobLogs);
            // The chart point is stamped with the current hour, truncated to UTC, and holds one
            // count per hourly bucket.
            var jobPoint = new HomeJobChartPoint { Time = AdminGrpc.Timestamp(new DateTime(utcHour.Year, utcHour.Month, utcHour.Day, utcHour.Hour, 0, 0, DateTimeKind.Utc)) };
            jobPoint.Count.Add(jobGroups.Select(group => new HomeJobChartCountPoint { Count = group.Count, Time = AdminGrpc.Timestamp(group.Time) }));
            result.JobQueries.Add(jobPoint);
        }

        if (await IsAuthorized("UserSessions"))
        {
            // Session buckets are built the same way as job buckets, but from the connected time.
            var sessionGroups = await GetSessionChartData(repository.UserSessions);
            var sessionPoint = new HomeSessionChartPoint { Time = AdminGrpc.Timestamp(new DateTime(utcHour.Year, utcHour.Month, utcHour.Day, utcHour.Hour, 0, 0, DateTimeKind.Utc)) };
            sessionPoint.Count.Add(sessionGroups.Select(group => new HomeSessionChartCountPoint { Count = group.Count, Time = AdminGrpc.Timestamp(group.Time) }));
            result.SessionQueries.Add(sessionPoint);
        }

        // System information needs both the request flag and Configuration/read. Without both, the
        // response returns here with only the sections above filled in.
        if (!(request.SystemInformation && await IsAuthorized("Configuration")))
            return result;

        // The SQLite flag comes from comparing the EF Core provider name string.
        result.SqliteEngine = repository.Database.ProviderName == "Microsoft.EntityFrameworkCore.Sqlite";
        result.Hostname = environment.MachineName;
        result.AppVersion = environment.Version;
        result.UseDispatcher = settings.UseDispatcher;
        result.ProcessorCount = Environment.ProcessorCount;
        result.OsArchitecture = Environment.OSVersion.Platform.ToString();
        result.RuntimeVersion = Environment.Version.ToString();
        result.Workers = hangfireService.GetWorkers();
        return result;
    }

    public override async Task<AppStateResponse> GetAppState(Google.Protobuf.WellKnownTypes.Empty request, ServerCallContext context)
    {
        // The node is found by matching its stored name to this machine's name. With no match, an
        // empty response is returned.
        var computer = await repository.Computers
            .Where(node => node.Name == environment.MachineName)
            .FirstOrDefaultAsync(context.CancellationToken);

        if (computer == null)
            return new AppStateResponse();

        // With no dashboard record, a new unsaved default bound to this computer supplies the
        // Monitor and Files values.
        var dashboard = computer.Dashboards
                            .FirstOrDefault() ?? new ComputerDashboard
                        {
                            Computer = computer
                        };
        // All deployments are loaded into memory and matched on both name and version. With no
        // match, an empty Deployment supplies the values.
        var deployment = repository.Deployments.ToArray().FirstOrDefault(deployment => deployment.Name == computer.DeploymentName && deployment.Version == computer.DeploymentVersion) ??
                         new Deployment();
        // The as-cast yields null for any other database type. The fields that read it then fall
        // back to the environment's default schema version, a null provider and false flags.
        var database = repository.Database as Database;
        
        // Code is the protected form of the hyphenated ManagementId, and NodeId is the same id in
        // plain form. IsElectron is true when a loaded assembly is named PsuDesktop.
        // DatabaseCompatible compares the schema version with the minimum migration. WorkerCount
        // is 0 when tasks run in the web app. A null merge behavior maps to 1. ExportType reads
        // the first settings row, and First throws if that table is empty.
        return new AppStateResponse
        {
            Code = Hash.StringProtect(computer.ManagementId.ToString("D")),
            Name = environment.Title,
            Configured = true,
            IsElectron = AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == "PsuDesktop"),
            Edition = environment.Edition,
            DockerService = environment.DockerService,
            Platform = environment.Platform,
            Architecture = environment.Architecture,
            IsContainer = environment.IsContainer,
            IsDocker = environment.IsDocker,
            MachineName = environment.MachineName,
            DatabaseCompatible = (database?.SchemaVersion ?? environment.DefaultSchemaVersion) >= environment.MinMigration,
            WorkerCount = settings.RunTasksInWebApp ? 0 : settings.Workers,
            Database = new AppStateDatabase
            {
                Provider = database?.ConnectionOptions.ProviderName,
                Oracle = false,
                SqlServer = false,
                Connected = true,
                BackupSupported = database?.BackupSupported == true,
                RestoreDisabled = database?.RestoreDisabled == true
            },
            ReadOnly = environment.ReadOnly,
            IsDesktop = environment.IsDesktop,
            EnableConfigurationUpgrades = environment.EnableConfigurationUpgrades,
            NodeId = computer.ManagementId.ToString("D"),
            MonitorEnabled = dashboard.Monitor,
            ServicePanel = settings.EnableServicePanel,
            DeploymentVersion = computer.DeploymentVersion,
            DefaultModulePath = settings.DefaultModulePath ?? "",
            DefaultRepository = settings.DefaultRepository ?? "",
            PowerShellCommand = settings.PowerShellCommand ?? "",
            SelfServicePasswordReset = settings.SelfServicePasswordReset,
            SelfServiceRegister = settings.SelfServiceRegister,
            SelfServiceRegisterDefaultRoles = settings.SelfServiceRegisterDefaultRole ?? "",
            MultiFactorAuthEnabled = settings.MultiFactorAuthEnabled == true,
            CodeSigningEnabled = settings.SigningCerts is { Count: > 0 },
            DefaultModuleMergeBehavior = (PsApiModuleMergeBehavior)(settings.DefaultModuleMergeBehavior ?? 1),
            PasswordComplexityRequirements = new()
            {
                DisableMinimumLength = settings.PasswordComplexityRequirements?.DisableMinimumLength ?? false,
                MinimumLength = settings.PasswordComplexityRequirements?.MinimumLength ?? 0,
                DisableMaximumLength = settings.PasswordComplexityRequirements?.DisableMaximumLength ?? false,
                MaximumLength = settings.PasswordComplexityRequirements?.MaximumLength ?? 0,
                DisableLetters = settings.PasswordComplexityRequirements?.DisableLetters ?? false,
                DisableMixedCase = settings.PasswordComplexityRequirements?.DisableMixedCase ?? false,
                DisableNumbers = settings.PasswordComplexityRequirements?.DisableNumbers ?? false,
                DisableSymbols = settings.PasswordComplexityRequirements?.DisableSymbols ?? false,
                DisableNameMatching = settings.PasswordComplexityRequirements?.DisableNameMatching ?? false
            },
            Location = environment.RootPath ?? "/",
            Files = dashboard.Files,
            Deployment = new AppStateDeployment
            {
                CanUpdate = deployment.CanUpdate,
                Version = deployment.Version,
                UpdateUrl = deployment.UpdateUrl ?? ""
            },
            ExportType = (PsApiExportType)repository.Settings.First().EncryptionType
        };
    }
}
