/*
 * A gRPC contract, using protobuf-net.Grpc CallContext, for a host that starts, reads, writes,
 * resizes and closes pseudo-terminals. Start takes PtyHostStart, the other four take
 * PtyHostRequest, and every call returns PtyHostResponse.
 */
using System.Threading.Tasks;
using System.ServiceModel;
using ProtoBuf.Grpc;

namespace PowerShellUniversal
{
    [ServiceContract]
    public interface IPtyTerminalHostGrpc
    {
        ValueTask<PtyHostResponse> StartPtyAsync(PtyHostStart request, CallContext context = default);
        ValueTask<PtyHostResponse> ReadPtyAsync(PtyHostRequest request, CallContext context = default);
        ValueTask<PtyHostResponse> WritePtyAsync(PtyHostRequest request, CallContext context = default);
        ValueTask<PtyHostResponse> ResizePtyAsync(PtyHostRequest request, CallContext context = default);
        ValueTask<PtyHostResponse> ClosePtyAsync(PtyHostRequest request, CallContext context = default);
    }
}
