/*
 * Points where middleware can run, from HTTP requests and Git sync to job invocation and scheduled
 * commands.
 */
namespace PowerShellUniversal
{
    public enum MiddlewareType
    {
        Http,
        GitSync,
        AppTokenValidate,
        ConfigurationSync,
        JobInvoke,
        JobExecute,
        ConfigurationChange,
        Deployment,
        Task,
        ScheduledCommand,
        ScheduledCommandBackground
    }
}
