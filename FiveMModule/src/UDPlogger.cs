using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FiveMModule;

/// <summary>Receives the log lines the server sends to its udpLogAddress, on a free port of the given address.</summary>
public class UDPlogger : IDisposable
{
    private readonly UdpClient client;

    public UDPlogger(IPAddress address)
    {
        client = new UdpClient(new IPEndPoint(address, 0));
        var endpoint = (IPEndPoint)client.Client.LocalEndPoint!;
        ListeningIP = endpoint.Address;
        ListeningPort = endpoint.Port;
    }

    public IPAddress ListeningIP { get; }
    public int ListeningPort { get; }

    /// <summary>Raised once for each line of each datagram.</summary>
    public event EventHandler<string>? MessageReceived;

    public async Task Listen()
    {
        try
        {
            while (true)
            {
                UdpReceiveResult packet = await client.ReceiveAsync();
                foreach (string line in Encoding.UTF8.GetString(packet.Buffer).Split('\n'))
                    MessageReceived?.Invoke(this, line.TrimEnd('\r'));
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    public void Dispose() => client.Dispose();
}
