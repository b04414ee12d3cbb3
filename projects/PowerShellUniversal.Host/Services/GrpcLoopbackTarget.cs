namespace PowerShellUniversal.Services
{
    /// <summary>
    /// The address a child process dials to reach a gRPC server of this machine's server process.
    /// The servers bind "localhost" on a port the OS picks, so the client names the same host.
    /// </summary>
    public static class GrpcLoopbackTarget
    {
        /// <summary>
        /// Target string for a Grpc.Core channel ("host:port", no scheme).
        /// </summary>
        public static string ForGrpcCore(int port)
        {
            return $"localhost:{port}";
        }
    }
}
