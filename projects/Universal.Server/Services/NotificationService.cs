using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PowerShellUniversal;
using UniversalAutomation;
using UniversalAutomation.Common.Interfaces;
using UniversalDashboard;

namespace Universal.Server.Services;

/// <summary>
/// The server's notifications: stored in the Notification table (the admin console lists and
/// clears them there), raised as the NotificationCreated event for triggers, and pushed to the
/// admin console's NotificationHub clients ("sendNotification"; started jobs as "jobStarted").
/// </summary>
[Service(typeof(INotificationService), ServiceLifetime.Transient)]
public class NotificationService : INotificationService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { ReferenceHandler = ReferenceHandler.IgnoreCycles };

    private readonly IDatabase _database;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<NotificationService> _logger;

    public NotificationService(IDatabase database, IServiceProvider serviceProvider, ILogger<NotificationService> logger)
    {
        _database = database;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task JobStarted(Job job)
    {
        await PushAsync(hub => hub.JobStarted(JsonSerializer.Serialize(job, JsonOptions)));
    }

    public async Task<Notification> SendNotification(Notification notification)
    {
        if (notification.CreatedTime == default)
            notification.CreatedTime = DateTime.UtcNow;

        notification = await _database.GetTable<Notification>().InsertAsync(notification);
        _serviceProvider.GetService<IJobService>()?.TriggerEvent(EventType.NotificationCreated, notification);
        await PushAsync(hub => hub.SendNotification(JsonSerializer.Serialize(notification, JsonOptions)));
        return notification;
    }

    public Task<Notification> SendNotification(string title, NotificationLevel level, string description = null, string stackTrace = null)
    {
        return SendNotification(new Notification
        {
            Title = title,
            Level = level,
            Description = description,
            StackTrace = stackTrace,
            CreatedTime = DateTime.UtcNow
        });
    }

    public Task<Notification> ConfigurationChangesDetected(ConfigurationChangeRecord record)
    {
        return SendNotification("Configuration changes detected", NotificationLevel.Information,
            $"{record.Path} changed ({record.Source}): {record.AffectedResourceSummary}");
    }

    public async Task UpdateNotification(Notification notification)
    {
        await _database.GetTable<Notification>().UpdateAsync(notification);
    }

    public async Task ConfigurationError(string fileName, string message, string stackTrace = null)
    {
        await SendNotification($"Error reading {fileName}", NotificationLevel.Error, message, stackTrace);
    }

    public async Task ClearNotificationsAsync()
    {
        await _database.GetTable<Notification>().DeleteWhereAsync(m => true);
    }

    public async Task ClearNotificationsAsync(IEnumerable<Notification> notifications)
    {
        var ids = notifications.Select(m => m.Id).ToArray();
        await _database.GetTable<Notification>().DeleteWhereAsync(m => ids.Contains(m.Id));
    }

    /// <summary>
    /// A console that is not connected (or a hub that is not mapped) misses the push, not the
    /// notification: it is stored either way.
    /// </summary>
    private async Task PushAsync(Func<IHubContext<NotificationHub>, Task> push)
    {
        var hub = _serviceProvider.GetService<IHubContext<NotificationHub>>();
        if (hub == null)
            return;

        try
        {
            await push(hub);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not push a notification to the admin console.");
        }
    }
}
