using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Daldevel.PowerShellUniversal.Admin.V1;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PowerShellUniversal;
using PowerShellUniversal.Data;
using PowerShellUniversal.Dtos;
using Universal.Server.Services;
using PSModule = PowerShellUniversal.Module;

namespace Universal.Server.Services.Admin;

internal sealed partial class AdminConsoleGrpcService : ConsoleService.ConsoleServiceBase
{
    public override Task<ConsoleExecutionChartResponse> GetExecutionChart(
        ConsoleExecutionChartRequest request,
        ServerCallContext context)
    {
        var intervalName = (request.Interval ?? ConsoleChartIntervals.Hour).ToLowerInvariant();
        var interval = ExecutionChartInterval.Create(intervalName);
        var since = DateTime.UtcNow.Add(-interval.Back);

        return AdminGrpc.WithDatabaseAsync(
            context,
            async dbContext =>
            {
                var groups = await dbContext.Jobs
                    .Where(job => job.EndTime >= since)
                    .GroupBy(job => new
                    {
                        Hour = new DateTime(job.EndTime.Year, job.EndTime.Month, job.EndTime.Day, job.EndTime.Hour, 0, 0, DateTimeKind.Utc),
                        job.Status
                    })
                    .Select(group => new JobChartGroup(group.Key.Hour, group.Count(), group.Key.Status))
                    .ToListAsync(context.CancellationToken);

                var now = DateTime.UtcNow;
                var utcHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
                var response = new ConsoleExecutionChartResponse();

                if (groups.Count == 0)
                {
                    return response;
                }

                for (var index = interval.Steps - 1; index >= 0; index--)
                {
                    var hourGroups = groups.Where(group => group.EndTime == utcHour.AddHours(-index)).ToList();
                    var utcTime = utcHour.AddHours(-index);
                    AddExecutionDatum(response.Completed, hourGroups, utcTime, JobStatus.Completed);
                    AddExecutionDatum(response.Failed, hourGroups, utcTime, JobStatus.Failed);
                }

                return response;
            },
            _logger);
    }

    public override Task<ConsoleUserSessionChartResponse> GetUserSessionChart(
        ConsoleUserSessionChartRequest request,
        ServerCallContext context)
    {
        var intervalName = (request.Interval ?? ConsoleChartIntervals.Hour).ToLowerInvariant();
        var interval = ExecutionChartInterval.Create(intervalName);
        var since = DateTime.UtcNow.Add(-interval.Back);

        return AdminGrpc.WithDatabaseAsync(
            context,
            async dbContext =>
            {
                var query = dbContext.UserSessions.Where(userSession => userSession.ConnectedTime >= since);
                var groups = await interval.GroupBy(query).ToListAsync(context.CancellationToken);

                var now = DateTime.UtcNow;
                var utcHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
                var response = new ConsoleUserSessionChartResponse();

                if (groups.Count == 0)
                {
                    return response;
                }

                for (var index = interval.Steps - 1; index >= 0; index--)
                {
                    var hourGroups = groups.Where(group => group.ConnectedTime == utcHour.AddHours(-index)).ToList();

                    response.Items.Add(new UserSessionChartDatum
                    {
                        Authenticated = hourGroups
                            .Where(group => group.Authenticated)
                            .Sum(group => group.Count),
                        Unauthenticated = hourGroups
                            .Where(group => !group.Authenticated)
                            .Sum(group => group.Count)
                    });
                }

                return response;
            },
            _logger);
    }

    public override Task<ConsoleNotificationsResponse> GetNotifications(
        ConsoleNotificationsRequest request,
        ServerCallContext context)
    {
        var connection = AdminGrpc.GetAdminConnection(
            context,
            new ConsoleNotificationsResponse());

        if (connection.Failed)
        {
            return Task.FromResult(connection.Response);
        }

        var (dbContext, _, authorization) = connection.Connection!;

        if (!HasNotificationReadAccess(authorization) || authorization.Type != AdminAuthorizationType.All)
        {
            return Task.FromResult(new ConsoleNotificationsResponse());
        }

        var offset = request.HasOffset ? request.Offset : 0;

        return LoadNotificationsAsync(dbContext, request, offset, context.CancellationToken);
    }

    private async Task<ConsoleNotificationsResponse> LoadNotificationsAsync(
        UniversalDashboardDbContext dbContext,
        ConsoleNotificationsRequest request,
        long offset,
        CancellationToken cancellationToken)
    {
        var query = dbContext.Notifications.AsQueryable();

        if (!string.IsNullOrEmpty(request.Search))
        {
            query = query.Where(notification =>
                (notification.Title != null && notification.Title.Contains(request.Search)) ||
                (notification.Description != null && notification.Description.Contains(request.Search)));
        }

        if (request.HasLevel)
        {
            query = query.Where(notification => notification.Level == (PowerShellUniversal.NotificationLevel)request.Level);
        }

        var count = await query.CountAsync(cancellationToken);

        query = request.Sort switch
        {
            "Level" when !request.Descending => query.OrderBy(notification => notification.Level),
            "Level" when request.Descending => query.OrderByDescending(notification => notification.Level),
            "Title" when !request.Descending => query.OrderBy(notification => notification.Title),
            "Title" when request.Descending => query.OrderByDescending(notification => notification.Title),
            "Description" when !request.Descending => query.OrderBy(notification => notification.Description),
            "Description" when request.Descending => query.OrderByDescending(notification => notification.Description),
            "CreatedTime" when !request.Descending => query.OrderBy(notification => notification.CreatedTime),
            _ => query.OrderByDescending(notification => notification.CreatedTime)
        };

        var pageNotifications = await ((IOrderedQueryable<Notification>)query)
            .ThenByDescending(notification => notification.Id)
            .Skip((int)offset)
            .Take(request.PageSize)
            .ToListAsync(cancellationToken);

        var response = new ConsoleNotificationsResponse
        {
            TotalCount = count
        };

        response.Notifications.AddRange(pageNotifications.Select(notification => new HomeNotification
        {
            Id = notification.Id.ToString(CultureInfo.InvariantCulture),
            Level = (int)notification.Level,
            Title = notification.Title ?? "",
            Description = notification.Description ?? "",
            CreatedAt = AdminGrpc.Timestamp(notification.CreatedTime),
            Destination = !string.IsNullOrWhiteSpace(notification.TargetUrl) && _notificationService.IsValidNotificationTargetUrl(notification.TargetUrl)
                ? "." + notification.TargetUrl
                : "",
            StackTrace = notification.StackTrace ?? ""
        }));

        return response;
    }

    public override Task ChangeNotificationCount(
        ConsolePassThroughRequest request,
        IServerStreamWriter<ConsoleCountChange> responseStream,
        ServerCallContext context)
    {
        var changes = Channel.CreateUnbounded<bool>();

        async Task<List<NotificationCount>> GetData(IQueryable<Notification> query)
        {
            var grouped = await query
                .Where(notification => !notification.Viewed)
                .GroupBy(notification => notification.Level)
                .Select(group => new NotificationCount(group.Key, group.Count()))
                .ToListAsync(context.CancellationToken);

            return grouped;
        }

        return AdminGrpc.StreamCountOnChangesAsync(
            context,
            responseStream,
            ConsoleCountKind.Notification,
            changes,
            query => GetData(query),
            Broadcast.NotificationSubscriptionKey,
            signalRHub => signalRHub.Subscribe(Broadcast.NotificationSubscriptionKey),
            signalRHub => signalRHub.Unsubscribe(Broadcast.NotificationSubscriptionKey),
            () => changes.Writer.TryWrite(true),
            _logger);
    }

    private static void AddExecutionDatum(
        Google.Protobuf.Collections.RepeatedField<ExecutionChartDatum> target,
        List<JobChartGroup> groups,
        DateTime utcTime,
        JobStatus status)
    {
        target.Add(new ExecutionChartDatum
        {
            Label = utcTime.ToString("f", CultureInfo.CurrentCulture),
            Value = groups
                .Where(group => group.Status == status)
                .Sum(group => group.Count),
            Index = utcTime.Hour
        });
    }
}
