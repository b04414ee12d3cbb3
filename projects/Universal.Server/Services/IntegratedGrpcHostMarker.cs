namespace PowerShellUniversal.Services;

/// <summary>
/// Registered only in the container of the integrated gRPC host (the one child processes call back
/// into). The admin permission interceptor treats a call as integrated only when it arrives there
/// and carries the "psu-integrated: true" header.
/// </summary>
public sealed class IntegratedGrpcHostMarker
{
}
