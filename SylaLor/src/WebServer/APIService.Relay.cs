using System.Net.WebSockets;

namespace SylaLor.WebServer
{
	public partial class ApiService
	{
		/// <summary>Copies every message from one socket to the other until either closes or the token ends.</summary>
		private async Task RelayMessagesAsync(WebSocket from, WebSocket to, string label, CancellationToken ct)
		{
			byte[] buffer = new byte[64 * 1024];
			while (from.State == WebSocketState.Open && to.State == WebSocketState.Open && !ct.IsCancellationRequested)
			{
				WebSocketReceiveResult result = await from.ReceiveAsync(buffer, ct).ConfigureAwait(false);
				if (result.MessageType == WebSocketMessageType.Close)
				{
					log.Debug($"{label}: closed ({result.CloseStatusDescription})");
					return;
				}
				await to.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), result.MessageType, result.EndOfMessage, ct).ConfigureAwait(false);
			}
		}
	}
}
