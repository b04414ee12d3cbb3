/*
 * Statistics contract in which only GetStatsAsync is marked as an operation. TrackEndpoint returns
 * a profile that is later handed to EndTrackEndpoint, and the remaining calls adjust dashboard
 * connection counts.
 */
using System.ServiceModel;
using System.Threading.Tasks;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface IStatsService
    {
        [OperationContract]
        Task<Stats> GetStatsAsync();

        void Initialize();

        EndpointProfile TrackEndpoint(Endpoint endpoint);

        void EndTrackEndpoint(EndpointProfile endpoint);

        void IncrementDashboardConnection(Dashboard dashboard);

        void DecrementDashboardConnection(Dashboard dashboard);
    }
}
