/*
 * Sets or removes an endpoint's schedule; removal goes by id, while setting takes the whole
 * endpoint.
 */
using System.Threading.Tasks;
using UniversalDashboard.Models;

namespace UniversalDashboard.Interfaces
{
    public interface IScheduledEndpointManager
    {
        Task RemoveSchedule(string id);
        Task SetEndpointSchedule(AbstractEndpoint endpoint);
    }
}
