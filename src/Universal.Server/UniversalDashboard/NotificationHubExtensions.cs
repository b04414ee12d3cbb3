/*
 * Extension methods on IHubContext<NotificationHub> that let server code outside the hub broadcast
 * events. Each one sends a single client method name to every connected client through
 * Clients.All, with no filter by user. Most job events carry one string that is passed through as
 * given, so any serialization is up to the caller. DashboardLogUpdated sends a numeric id, and the
 * license, stats and update events send no argument. Client listeners must register these exact
 * method names, since a mismatch leaves the event unhandled.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using PowerShellUniversal;
using UniversalDashboard;

namespace UniversalDashboard
{
    public static class NotificationHubExtensions
    {
        public static async Task LicenseChanged(this IHubContext<NotificationHub> hub)
        {
            // Sent with no arguments, so listeners receive only the event name.
            await hub.Clients.All.SendAsync("licenseChanged");
        }

        public static async Task StatsChanged(this IHubContext<NotificationHub> hub)
        {
            await hub.Clients.All.SendAsync("statsChanged");
        }

        public static async Task UpdateAvailable(this IHubContext<NotificationHub> hub)
        {
            await hub.Clients.All.SendAsync("updateAvailable");
        }

        public static async Task JobStarted(this IHubContext<NotificationHub> hub, string job)
        {
            // The job string is forwarded unchanged, and the other job-state events below follow
            // the same pattern with their own names.
            await hub.Clients.All.SendAsync("jobStarted", job);
        }

        public static async Task JobCanceled(this IHubContext<NotificationHub> hub, string job)
        {
            await hub.Clients.All.SendAsync("jobCanceled", job);
        }

        public static async Task JobFailed(this IHubContext<NotificationHub> hub, string job)
        {
            await hub.Clients.All.SendAsync("jobFailed", job);
        }

        public static async Task JobCompleted(this IHubContext<NotificationHub> hub, string job)
        {
            await hub.Clients.All.SendAsync("jobCompleted", job);
        }

        public static async Task JobCanceling(this IHubContext<NotificationHub> hub, string job)
        {
            await hub.Clients.All.SendAsync("jobCanceling", job);
        }

        public static async Task JobWaitingOnFeedback(this IHubContext<NotificationHub> hub, string job)
        {
            await hub.Clients.All.SendAsync("jobWaitingOnFeedback", job);
        }

        public static async Task SendNotification(this IHubContext<NotificationHub> hub, string notification)
        {
            await hub.Clients.All.SendAsync("sendNotification", notification);
        }

        public static async Task JobRunning(this IHubContext<NotificationHub> hub, string job)
        {
            await hub.Clients.All.SendAsync("jobRunning", job);
        }

        public static async Task SendJobStreamOutput(this IHubContext<NotificationHub> hub, string outputToStream)
        {
            // Stream output, pipeline output and job logs each go under a separate client method
            // name so that clients can route them apart.
            await hub.Clients.All.SendAsync("sendJobStreamOutput", outputToStream);
        }

        public static async Task SendJobPipelineOutput(this IHubContext<NotificationHub> hub, string pipelineOutput)
        {
            await hub.Clients.All.SendAsync("sendJobPipelineOutput", pipelineOutput);
        }

        public static async Task SendJobLog(this IHubContext<NotificationHub> hub, string jobLog)
        {
            await hub.Clients.All.SendAsync("sendJobLog", jobLog);
        }

        public static async Task JobProgress(this IHubContext<NotificationHub> hub, string job)
        {
            await hub.Clients.All.SendAsync("jobProgress", job);
        }

        public static async Task SendConnectionId(this IHubContext<NotificationHub> hub, string connectionId)
        {
            // This is the only method that builds its own message. For connectionId "abc", clients
            // receive "A connection with ID 'abc' has just connected" under "writeMessage", a name
            // that differs from the method's.
            await hub.Clients.All.SendAsync("writeMessage", $"A connection with ID '{connectionId}' has just connected");
        }

        public static async Task TagDeleted(this IHubContext<NotificationHub> hub, string tag)
        {
            await hub.Clients.All.SendAsync("tagDeleted", tag);
        }

        public static async Task DashboardLogUpdated(this IHubContext<NotificationHub> hub, long dashboardId)
        {
            // The dashboard id is sent as a number rather than a string.
            await hub.Clients.All.SendAsync("dashboardLogUpdated", dashboardId);
        }
    }
}
