/*
 * Proxy kinds, Grpc and Integrated, which share names with two execution service types.
 */
namespace PowerShellUniversal
{
    public enum ProxyType
    {
        Grpc,
        Integrated
    }
}
