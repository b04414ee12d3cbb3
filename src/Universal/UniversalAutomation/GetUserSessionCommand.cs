/*
 * Returns user sessions in one of two ways. An Id lookup goes through the generic model service.
 * Otherwise the user-session service is called with optional Source, UserName and ComputerName
 * filters, which are marked as supporting wildcards. The filter values go into the request
 * unchanged, and no filtering is done locally.
 */
using PowerShellUniversal;
using PowerShellUniversal.Platform;
using System.Management.Automation;

namespace UniversalAutomation
{
    [Cmdlet(VerbsCommon.Get, "PSUUserSession", DefaultParameterSetName = "All")]
    public class GetUserSessionCommand : GrpcCommand
    {
        [Parameter(Mandatory = true, ParameterSetName = "Id", Position = 0)]
        public long Id { get; set; }

        [Parameter(ParameterSetName = "All")]
        [SupportsWildcards()]
        public string? Source { get; set; }

        [Parameter(ParameterSetName = "All")]
        [SupportsWildcards()]
        public string? UserName { get; set; }

        [Parameter(ParameterSetName = "All")]
        [SupportsWildcards()]
        public string? ComputerName { get; set; }

        protected override void EndProcessing()
        {
            var client = GetService<IModelService<UserSession>>();

            if (ParameterSetName == "Id")
            {
                WriteObject(client.Get(Id).ToResult(), true);
            }
            else
            {
                // The second service is resolved only on the filtered path. Filters the caller did
                // not bind stay null in the request.
                var service = GetService<IUserSessionService>();
                var request = new UserSessionRequest
                {
                    Source = Source,
                    UserName = UserName,
                    ComputerName = ComputerName
                };

                WriteObject(service.GetAll(request).ToResult(), true);
            }
        }
    }
}
