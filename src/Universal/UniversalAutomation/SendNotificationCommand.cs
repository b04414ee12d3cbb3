/*
 * Builds a Notification from the parameters and sends it through the public client, once per
 * processed record.
 */
using System.Management.Automation;
using NodaTime.Extensions;
using PowerShellUniversal;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommunications.Send, "PSUNotification")]
    public class SendNotificationCommand : GrpcCommand
    {
        /// <summary>
        /// The parameter is mandatory and validated, so PowerShell rejects a null or empty title
        /// before ProcessRecord runs.
        /// </summary>
        [Parameter(Mandatory = true, Position = 0)]
        [ValidateNotNullOrEmpty]
        public string Title { get; set; } = null!;
        [Parameter(Position = 1)]
        public string? Description { get; set; }
        /// <summary>
        /// When omitted, Level stays at the enum's default value, and the optional strings stay
        /// null.
        /// </summary>
        [Parameter]
        public NotificationLevel Level { get; set; }
        [Parameter]
        public string? TargetUrl { get; set; }
        [Parameter]
        public string? StackTrace { get; set; }

        protected override void ProcessRecord()
        {
            var client = GetService<IPublicClient>();

            var notification = new Notification
            {
                Title = Title,
                Description = Description,
                Level = Level,
                TargetUrl = TargetUrl,
                StackTrace = StackTrace
            };

            client.SendNotificationAsync(notification).ToResult();
        }
    }
}
