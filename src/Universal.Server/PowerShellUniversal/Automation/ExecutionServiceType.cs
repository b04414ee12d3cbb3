/*
 * Lists the kinds of execution service that an IExecutionService reports about itself.
 */
namespace PowerShellUniversal.Automation;

public enum ExecutionServiceType
{
    Grpc,
    Integrated,
    Minimal,
    NamedPipes,
}
