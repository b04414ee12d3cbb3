using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;

namespace UniversalAutomation.Services;

/// <summary>
/// The admin console's notifications (failed sign-in attempts, configuration errors, job and
/// module notices), kept in the Notifications table.
/// </summary>
[Service(typeof(INotificationService), ServiceLifetime.Transient)]
public class NotificationService : INotificationService
{
    private readonly IDatabase _database;

    public NotificationService(IDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// A started job is shown in the job list; it makes no notification of its own.
    /// </summary>
    public Task JobStarted(Job job) => Task.CompletedTask;

    public async Task<Notification> SendNotification(Notification notification)
    {
        if (notification.CreatedTime == default)
        {
            notification.CreatedTime = DateTime.UtcNow;
        }

        return await _database.GetTable<Notification>().InsertAsync(notification);
    }

    public Task<Notification> SendNotification(string title, NotificationLevel level, string description = null, string stackTrace = null)
    {
        return SendNotification(new Notification { Title = title, Level = level, Description = description, StackTrace = stackTrace });
    }

    public Task<Notification> ConfigurationChangesDetected(ConfigurationChangeRecord record)
    {
        return SendNotification("Configuration changes detected", NotificationLevel.Information,
            $"{record.GroupName ?? record.Path} changed outside the server ({record.Source}).");
    }

    public Task UpdateNotification(Notification notification) => _database.GetTable<Notification>().UpdateAsync(notification);

    public Task ConfigurationError(string fileName, string message, string stackTrace = null)
    {
        return SendNotification($"Configuration error in {fileName}", NotificationLevel.Error, message, stackTrace);
    }

    public async Task ClearNotificationsAsync() => await ClearNotificationsAsync(await _database.GetTable<Notification>().GetAsync());

    public async Task ClearNotificationsAsync(IEnumerable<Notification> notifications)
    {
        var table = _database.GetTable<Notification>();
        foreach (var id in notifications.Select(m => m.Id).ToArray())
        {
            var stored = await table.GetAsync(id);
            if (stored != null)
            {
                await table.DeleteAsync(stored);
            }
        }
    }
}
