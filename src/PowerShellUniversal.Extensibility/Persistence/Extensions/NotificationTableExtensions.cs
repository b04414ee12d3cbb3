/*
 * Fetches up to the 20 most recent notifications, newest first by CreatedTime, running the query
 * inside the table's QuerySingleAsync callback.
 */
using PowerShellUniversal;
using Microsoft.EntityFrameworkCore;

namespace PowerShellUniversal.Extensibility.Persistence.Extensions;

public static class NotificationTableExtensions
{
    public static async Task<List<Notification>> GetLast20NotificationsAsync(this ITable<Notification> table)
    {
        var queryResult = await table.QuerySingleAsync<List<Notification>>(async m =>
        {
            // Ordering comes before Take, so a table with fewer than 20 rows returns all of them.
            var last20Notifications = m.OrderByDescending(x => x.CreatedTime).Take(20);
            var result = await last20Notifications.ToListAsync();

            return result;
        });
        return queryResult;
    }
}
