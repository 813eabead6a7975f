using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;

namespace Shared.Base.Stream;

/// <summary>
/// Opens a TCP text stream to a peer on this machine (the VPN driver), at the host and port the
/// settings give; a connect failure is a SocketException (an IOException).
/// </summary>
public class TcpTextCommunicationFactory : ITextCommunicationFactory
{
    private readonly string _host;
    private readonly int _port;

    public TcpTextCommunicationFactory(string host, int port)
    {
        _host = host;
        _port = port;
    }

    public System.IO.Stream Create()
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            socket.Connect(_host, _port);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        return new NetworkStream(socket, ownsSocket: true);
    }
}
