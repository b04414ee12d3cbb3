/*
 * Contract for creating, updating and clearing notifications, including ones raised for job
 * starts, configuration changes and configuration errors.
 */
using System.Threading.Tasks;
using PowerShellUniversal;

namespace UniversalAutomation.Common.Interfaces
{
    public interface INotificationService
    {
        Task JobStarted(Job job);

        Task<Notification> SendNotification(Notification notification);

        /// <summary>
        /// Builds the Notification from plain fields; description and stackTrace are null unless
        /// given.
        /// </summary>
        Task<Notification> SendNotification(string title, NotificationLevel level, string description = null, string stackTrace = null);

        /// <summary>
        /// Takes a ConfigurationChangeRecord and returns the Notification created for it.
        /// </summary>
        Task<Notification> ConfigurationChangesDetected(ConfigurationChangeRecord record);

        Task UpdateNotification(Notification notification);

        Task ConfigurationError(string fileName, string message, string stackTrace = null);

        Task ClearNotificationsAsync();

        /// <summary>
        /// Takes the notifications to clear, where the parameterless overload takes none.
        /// </summary>
        Task ClearNotificationsAsync(System.Collections.Generic.IEnumerable<Notification> notifications);
    }
}
