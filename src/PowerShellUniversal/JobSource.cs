/*
 * Where a job was started from, such as a schedule, the API or an app.
 */
namespace PowerShellUniversal
{
    public enum JobSource
    {
        Manual,
        Scheduled,
        Api,
        Job,
        Trigger,
        App,
        McpTool,
        AiTool,
        Portal,
        Automatic
    }
}
