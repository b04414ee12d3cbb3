using PowerShellUniversal;
using UniversalAutomation.Common.Interfaces;

namespace Universal.Server.Services.Admin;

/// <summary>
/// The server's notifications: stored in the database, listed and cleared by the admin console,
/// raised for configuration errors and detected configuration changes.
/// </summary>
[Service(typeof(INotificationService))]
internal sealed class NotificationService(IDatabase database) : INotificationService
{
    /// <summary>A started job raises no notification of its own.</summary>
    public Task JobStarted(Job job) => Task.CompletedTask;

    public async Task<Notification> SendNotification(Notification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        if (notification.CreatedTime == default)
        {
            notification.CreatedTime = DateTime.UtcNow;
        }

        return await database.GetTable<Notification>().InsertAsync(notification);
    }

    public Task<Notification> SendNotification(string title, NotificationLevel level, string description = null, string stackTrace = null) =>
        SendNotification(new Notification { Title = title, Level = level, Description = description, StackTrace = stackTrace });

    public Task<Notification> ConfigurationChangesDetected(ConfigurationChangeRecord record) =>
        SendNotification("Configuration changes detected", NotificationLevel.Information,
            $"{record?.Path} changed outside the admin console ({record?.GroupName ?? record?.ResourceType}).");

    public Task UpdateNotification(Notification notification) => database.GetTable<Notification>().UpdateAsync(notification);

    public Task ConfigurationError(string fileName, string message, string stackTrace = null) =>
        SendNotification($"Configuration error in {fileName}", NotificationLevel.Error, message, stackTrace);

    public Task ClearNotificationsAsync() => database.GetTable<Notification>().DeleteWhereAsync(notification => true);

    public async Task ClearNotificationsAsync(IEnumerable<Notification> notifications)
    {
        var ids = (notifications ?? []).Select(notification => notification.Id).ToHashSet();
        await database.GetTable<Notification>().DeleteWhereAsync(notification => ids.Contains(notification.Id));
    }
}
