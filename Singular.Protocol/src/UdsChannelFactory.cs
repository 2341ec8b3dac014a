/*
 * Builds a gRPC client channel whose HTTP connections all go to one Unix domain socket path. The
 * handler's connect callback ignores the host and port it is asked for, so the address passed to
 * the channel only sets the scheme and authority.
 */
using System.Net.Http;
using System.Net.Sockets;
using Grpc.Net.Client;

namespace Singular.Protocol;

/// <summary>Creates a gRPC channel that connects to a Unix domain socket path.</summary>
public static class UdsChannelFactory
{
    public static GrpcChannel Create(string socketPath)
    {
        var endpoint = new UnixDomainSocketEndPoint(socketPath);
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (_, ct) =>
            {
                // On a failed connect the socket is disposed before the error is rethrown; on
                // success the NetworkStream owns the socket and closes it when the stream is
                // disposed.
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                try { await socket.ConnectAsync(endpoint, ct); }
                catch { socket.Dispose(); throw; }
                return new NetworkStream(socket, ownsSocket: true);
            },
        };

        return GrpcChannel.ForAddress("http://localhost", new GrpcChannelOptions { HttpHandler = handler });
    }
}
