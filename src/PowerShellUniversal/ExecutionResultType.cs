/*
 * Four execution outcomes; Success is 0, so an unset result reads as Success.
 */
namespace PowerShellUniversal
{
    public enum ExecutionResultType
    {
        Success,
        EndpointNotFound,
        TerminatingError,
        NotAuthorized,
    }
}
