using SylaLor.Providers;
using ModuleShared;
using Newtonsoft.Json.Linq;
using SQLiteNetExtensions.Attributes;
using System;
using System.Buffers;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using System.Collections.ObjectModel;

namespace SylaLor.WebServer
{
	public class WebSession : IWebSession
	{
		public readonly int SessionTimeout; //in minutes

		/// <summary>
		/// Remote host address
		/// </summary>
        public IPAddress Source { get; private set; }

        private IPAddress alternateSource;

		/// <summary>
		/// The effective source address. May optionally be spoofed header based on request origin
		/// </summary>
		public IPAddress AlternateSource { get => alternateSource ?? Source; set => alternateSource = value; }

        /// <summary>
        /// Unique ID for the session (not reused between restarts)
        /// </summary>
        public Guid SessionID { get; internal set; }

        /// <summary>
        /// Time the session was last known to contact the server
        /// </summary>
        public DateTime LastActivity { get; private set; }

        /// <summary>
        /// Time the session was created on the server
        /// </summary>
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// <para>Optional time representing the last time status updates were sent to the client</para>
        /// <para>Used for WebSocket connections when the client has changed pages and all new status updates are needed again</para>
        /// </summary>
        public DateTime LastUpdateTimestamp { get; set; }
        

        /// <summary>
        /// Legacy username field
        /// </summary>
        public string Username { get; set; }

		/// <summary>
		/// The UserID of the authenticated user
		/// </summary>
		public Guid UserId { get; set; }

        /// <summary>
        /// The email of the authorized user
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// The server considers this user as logged in
        /// </summary>
        public bool LoggedIn { get; set; }

		/// <summary>
		/// Compiled list of permission names assigned to the user
		/// </summary>
        public IList<string> Permissions { get; private set; }

		/// <summary>
		/// Locally sourced session type - Web WS FS API Screen ConsoleSocket)
		/// </summary>
		public string SessionType { get; set; }

		/// <summary>
		/// Forced type ( ID_INSTANCE_MANAGEMENT ) - Requires a remote connection in this session to operate
		/// </summary>
		public string CreateReason { get; private set; }

		/// <summary>
		/// The remote endpoint InstanceID
		/// </summary>
		public Guid? RemoteInstanceID { get; internal set; }

		/// <summary>
		/// The token used to connect to this instance
		/// </summary>
		public Guid? RemoteAuthToken { get; set; }

		/// <summary>
		/// External or custom authentication token used to auth endpoints
		/// </summary>
		public string ExtAuthToken { get; set; }

		/// <summary>
		/// Last module and method to have interacted with this session
		/// </summary>
        public string LastInvokedMethod { get; private set; }

		public string PreferredLocale { get; private set; }

		/// <summary>
		/// The origin HTTP request - May contain useful information such as X-Forwarded-IP For behind load balancers / proxies
		/// </summary>
        public HttpRequest OriginRequest { get; private set; }

		/// <summary>
		/// The session age is last contact + session length or connected to a websocket
		/// </summary>
        public bool IsExpired => DateTime.UtcNow.Subtract(LastActivity).TotalMinutes > SessionTimeout && !WebsocketsEnabled;

		/// <summary>
		/// Websocket connection(s) are available on this session - other instances of the same session may indicate it is active despite this session not being able to see the connections
		/// </summary>
		public bool WebsocketsEnabled => sockets.Any(s => s.Key.State == WebSocketState.Open);

		/// <summary>
		/// This is copied to a list so callers can enumerate it while sockets are added or removed.
		/// </summary>
		internal IEnumerable<WebSocket> OpenWebSockets => sockets.Keys.Where(s => s.State == WebSocketState.Open).ToList();

		internal void AddWebSocket(WebSocket socket)
		{
			if (socket != null)
			{
				// A socket that is added again gets a fresh queue, and sends chained on its old
				// queue are no longer tracked.
				sockets[socket] = new SocketSendQueue();
			}
		}

		internal void RemoveWebSocket(WebSocket socket)
		{
			if (socket != null)
			{
				sockets.TryRemove(socket, out _);
			}
		}

		internal bool HasWebSocket(WebSocket socket)
		{
			return socket != null && sockets.ContainsKey(socket);
		}

		/// <summary>
		/// Indicates if the user is connected from the local system or network using RFC1918 addresses or localhost
		/// </summary>
		public bool ConnectedViaPrivateNetwork => Source.IsPrivateNetwork();

        private readonly Dictionary<string, bool?> PermissionsCache = [];
		private readonly object _permissionsCacheLock = new object();
		private readonly ConcurrentDictionary<WebSocket, SocketSendQueue> sockets = new ConcurrentDictionary<WebSocket, SocketSendQueue>();

		public WebSession(IPAddress Source, int SessionTimeout = 15, string SessionType = "", int ScrollbackMinutes = 10, string CreateReason = "", HttpRequest Origin = null)
        {
            this.Source = Source;
			this.SessionID = Guid.NewGuid();
			this.LastActivity = DateTime.UtcNow;
            this.StartTime = DateTime.UtcNow;
            this.SessionTimeout = SessionTimeout;
            ObservableCollection<string> permissionsList = new ObservableCollection<string>();
            this.Permissions = permissionsList;
            // Backdating by ScrollbackMinutes means the first status push includes that many
            // minutes of earlier updates. With the default, this is 10 minutes before creation.
            this.LastUpdateTimestamp = DateTime.UtcNow.AddMinutes(-ScrollbackMinutes);
            this.SessionType = SessionType;
			this.CreateReason = CreateReason;
			this.OriginRequest = Origin;
			// Any change to Permissions clears the cache, so results from PermissionState never go
			// stale after grants are edited.
			permissionsList.CollectionChanged += PermissionsList_CollectionChanged;
		}

        private void PermissionsList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            lock (_permissionsCacheLock)
            {
                PermissionsCache.Clear();
            }
        }

		/// <summary>
		/// Compares the permissions set in the session to decide if the user has the required permissions
		/// </summary>
		/// <param name="Node">The node to search for</param>
		/// <returns>True if the user was granted access to the node, otherwise false</returns>
		public bool HasPermission(Enum Node) => HasPermission(RequiresPermissionsAttribute.EnumToNode(Node));

        /// <summary>
        /// Compares the permissions set in the session to decide if the user has the required permissions
        /// </summary>
        /// <param name="Node">The node to search for</param>
        /// <returns>True if the user was granted access to the node, otherwise false</returns>
        public bool HasPermission(string Node) => PermissionState(Node) ?? false;

        /// <summary>
        /// Returns the state of the permission. This method does not default to false and it's result should not be evaluated in most cases.
        /// Use HasPermission if this behavior is needed.
        /// </summary>
        /// <param name="Node">The permission or node to check</param>
        /// <returns>A tri-state permission value with null being undetermined</returns>
        public static bool? CalculatePermissionState(string Node, IEnumerable<string> Nodes)
            => RequiresPermissionsAttribute.CalculatePermissionState(Node, Nodes);

        /// <summary>
        /// Returns the state of the permission. This method does not default to false and it's result should not be evaluated in most cases.
        /// Use HasPermission if this behavior is needed.
        /// </summary>
        /// <param name="Node">The permission or node to check</param>
        /// <returns>A tri-state permission value with null being undetermined</returns>
		public bool? PermissionState(Enum Node) => PermissionState(RequiresPermissionsAttribute.EnumToNode(Node));

        /// <summary>
        /// Returns the state of the permission. This method does not default to false and it's result should not be evaluated in most cases.
        /// Use HasPermission if this behavior is needed.
        /// </summary>
        /// <param name="Node">The permission or node to check</param>
        /// <returns>A tri-state permission value with null being undetermined</returns>
        public bool? PermissionState(string Node)
        {
            // Both lookup and compute happen under one lock, because Dictionary is not thread-safe
            // and the list-change handler clears it concurrently.
            lock (_permissionsCacheLock)
            {
                if (PermissionsCache.TryGetValue(Node, out bool? cached))
                {
                    return cached;
                }

                bool? val = CalculatePermissionState(Node, Permissions);
                // Null results are cached too, so undetermined nodes are not recalculated on every
                // check.
                PermissionsCache[Node] = val;
                return val;
            }
        }

        /// <summary>
        /// Updates the last activity of the session to the current time.
        /// </summary>
        public void UpdateLastActivity() => LastActivity = DateTime.UtcNow;

		/// <summary>
		/// Very basic comparison of address and session id
		/// </summary>
		/// <param name="obj">Session to compare this session to</param>
		/// <returns>True if the session represents the same session</returns>
		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (obj is not WebSession session)
            {
                return false;
            }

            // Both address and ID must match, so the same SessionID seen from another Source
            // counts as a different session.
            return this.Source.Equals(session.Source) && this.SessionID == session.SessionID;
		}

		/// <summary>
		/// Create a hashcode for comparison.
		/// </summary>
		/// <returns>int hashcode</returns>
		public override int GetHashCode() => this.Source.GetHashCode() ^ this.SessionID.GetHashCode();

		public Task WSSend(string Data) => WSSend(Data, CancellationToken.None);

		public Task WSSend(string Data, CancellationToken cancellationToken = default)
		{
			List<Task> pendingSends = null;
			foreach (var socket in sockets)
			{
				Task pendingSend = QueueSend(socket.Key, socket.Value, Data, cancellationToken);
				if (pendingSend != null)
				{
					pendingSends ??= new List<Task>();
					pendingSends.Add(pendingSend);
				}
			}

			// When nothing was queued, a completed task is returned, so callers can always await
			// the result.
			return pendingSends == null ? Task.CompletedTask : Task.WhenAll(pendingSends);
		}

		internal Task WSSendTo(WebSocket socket, string Data, CancellationToken cancellationToken = default)
		{
			if (socket == null || !sockets.TryGetValue(socket, out SocketSendQueue queue))
			{
				return Task.CompletedTask;
			}

			return QueueSend(socket, queue, Data, cancellationToken) ?? Task.CompletedTask;
		}

		private Task QueueSend(WebSocket socket, SocketSendQueue queue, string data, CancellationToken cancellationToken)
		{
			// Closed sockets get no queued work; null tells the callers to leave this socket out
			// of the combined task.
			if (socket.State != WebSocketState.Open)
			{
				return null;
			}

			// The lock keeps two concurrent callers from both reading the same Chain and forking
			// it, which would let their sends run in parallel.
			lock (queue.Lock)
			{
				// Each send is chained after the previous one on the same socket, so messages go
				// out in call order and never overlap; a WebSocket allows only one outstanding
				// send at a time.
				queue.Chain = SendAfterAsync(queue.Chain, socket, data, cancellationToken);
				return queue.Chain;
			}
		}

		private async Task SendAfterAsync(Task previous, WebSocket socket, string data, CancellationToken cancellationToken)
		{
			// A faulted earlier send would rethrow here and skip this send. In practice SendAsync
			// catches its own errors, so the chain stays unfaulted.
			await previous.ConfigureAwait(false);
			await SendAsync(socket, data, cancellationToken).ConfigureAwait(false);
		}

		private async Task SendAsync(WebSocket socket, string data, CancellationToken cancellationToken)
		{
			// This is checked again at run time because the socket may have closed while the send
			// was waiting in the chain.
			if (socket.State != WebSocketState.Open || cancellationToken.IsCancellationRequested)
			{
				return;
			}

			try
			{
				byte[] bytes = Encoding.UTF8.GetBytes(data);
				// The linked source ends the send when either the caller cancels or SendTimeout
				// passes, whichever is first.
				using var sendTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				sendTimeout.CancelAfter(SendTimeout);
				await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, sendTimeout.Token).ConfigureAwait(false);
			}
			catch
			{
				RemoveWebSocket(socket);
			}
		}

		private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(30);

		/// <summary>
		/// Updates the last method to have responded to this session
		/// </summary>
		/// <param name="Module"></param>
		/// <param name="Method"></param>
		public void UpdateLastInvoked(string Module, string Method)
		{
			LastInvokedMethod = Module + "." + Method;
		}

		public override string ToString()
		{
			return $"({Username ?? "Not Logged In"} [{Source}]- {SessionID}";
		}

		private sealed class SocketSendQueue
		{
			public readonly object Lock = new object();
			public Task Chain = Task.CompletedTask;
		}
	}
}
