// Stand-in for RCONPlugin's QuakeRconClient (another plugin, not part of this project): Quake-style
// remote console over UDP. A command goes out as 0xFF 0xFF 0xFF 0xFF "rcon <password> <command>",
// and the server answers 0xFF 0xFF 0xFF 0xFF "print\n<output>".
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public class QuakeRconClient(object context)
    {
        private static readonly byte[] Header = [0xFF, 0xFF, 0xFF, 0xFF];
        private UdpClient client;
        private string password;

        public Task Connect(IPAddress address, int port, string password, CancellationToken token)
        {
            client = new UdpClient(address.AddressFamily);
            client.Connect(address, port);
            this.password = password;
            return Task.CompletedTask;
        }

        /// <summary>Sends one command and returns the server's answer, or null when none comes within five seconds.</summary>
        public async Task<string> SendMessage(string command)
        {
            byte[] packet = [.. Header, .. Encoding.UTF8.GetBytes($"rcon {password} {command}")];
            await client.SendAsync(packet);
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                UdpReceiveResult reply = await client.ReceiveAsync(timeout.Token);
                string text = Encoding.UTF8.GetString(reply.Buffer, Header.Length, reply.Buffer.Length - Header.Length);
                return text.StartsWith("print\n") ? text[6..] : text;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        public void Disconnect()
        {
            client?.Dispose();
            client = null;
        }
    }
}
