/*
 * ApiService serves the HTTP and WebSocket API and keeps an in-memory table of web sessions keyed
 * by Guid. An HTTP call goes through HandleRequest: endpoint filtering, JSON body parsing, finding
 * the session ID in a Bearer header or the body, and a GetSession lookup with optional IP
 * stickiness. InvokeAPI then dispatches to the WebMethodObjects entry named by the module, and
 * WriteResponse writes the result. WebSocket text frames are parsed as calls and sent through the
 * same InvokeAPI path, and replies are tagged with __MESSAGEID; a socket for another instance ID
 * is relayed to that instance. Sessions are created by CreateSession, pruned by EndOldSessions and
 * ended explicitly; ending a session drops it from the table and sends close frames to its
 * sockets. AddCoreModule must run before "Core" calls resolve, and PushMethodsFeatureRefresh
 * supplies the feature manager that remote relaying needs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using ModuleShared;
using ModuleShared.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity;

namespace SylaLor.WebServer
{
	public partial class ApiService
	{
		/// <summary>
		/// JSON shape of one WebSocket text message. Module and Method must be non-empty or the
		/// message is discarded, and MessageId is echoed back as __MESSAGEID so the client can
		/// match replies.
		/// </summary>
		public sealed class WebSocketApiCall
		{
			public string Module { get; set; }
			public string Method { get; set; }
			public JObject Params { get; set; }
			public string MessageId { get; set; }
			public string SessionId { get; set; }
		}

		private ModuleShared.IAMPInstanceInfo instanceInfo;

		/// <summary>
		/// Touched concurrently by HTTP handlers, WebSocket loops and cleanup, so removal always
		/// goes through TryRemove and a lost race is simply skipped.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, WebSession> Sessions = new ConcurrentDictionary<Guid, WebSession>();
		public const string UserAgentHeader = "User-Agent";

		/// <summary>
		/// Resolved lazily from features on the first remote WebSocket request and cached after
		/// that.
		/// </summary>
		private IInstanceAuthInfoProvider authinfoprovider;
		private IFeatureManager features;

		/// <summary>
		/// Limit on one buffered message across all its fragments. It is checked after each
		/// 4096-byte read, so the buffer can pass the limit by up to one chunk before the
		/// connection is closed.
		/// </summary>
		private const int MaxWebsocketMessageSize = 1024 * 1024;

		private readonly IUnityContainer container;
		private readonly ILogger log;

		private readonly Config config;

		internal WebMethods baseMethods;


		/// <summary>
		/// Body field read as the session ID only when no Bearer Authorization header is present.
		/// </summary>
		private const string SessionKeyVar = "SESSIONID";

		/// <summary>
		/// Used by WriteResponse for ordinary results; the converter lets IPAddress values in
		/// results be serialized.
		/// </summary>
		private readonly JsonSerializer APISer = JsonSerializer.Create(new JsonSerializerSettings { Converters = { new IPAddressConverter() } });


		public ApiService(IUnityContainer container, Config config, ILogger log, IAMPInstanceInfo info)
		{
			instanceInfo = info;
			this.container = container;
			this.log = log;
			this.config = config;
		}

		/// <summary>
		/// Only logged-in sessions, most recent activity first. The query is lazy, so it reflects
		/// the table at the time it is enumerated.
		/// </summary>
		internal IEnumerable<WebSessionSummary> GetActiveSessions()
		{
			return Sessions.Values.Where(s => s.LoggedIn).Select((WebSession v) => WebSessionSummary.FromWebSession(v)).OrderByDescending((WebSessionSummary v) => v.LastActivity);
		}

		public void EndSession(Guid Id)
		{
			// Removing first means only the caller that wins TryRemove closes the sockets; an
			// unknown Id does nothing.
			if (Sessions.TryRemove(Id, out WebSession session))
			{
				EndSessionSocket(session, "Session ended");
			}
		}

		public void EndUserSessions(string Username)
		{
			if (string.IsNullOrWhiteSpace(Username) || (Sessions == null))
			{
				return;
			}

			// Keys are collected into a list first, and TryRemove then skips any session that
			// another caller has already removed.
			foreach (Guid sessionId in Sessions.Where(s => s.Value.Username == Username).Select(s => s.Key).ToList())
			{
				if (Sessions.TryRemove(sessionId, out WebSession session))
				{
					EndSessionSocket(session, "Session ended");
				}
			}
		}

		private void EndSessionSocket(WebSession session, string reason)
		{
			if (session == null)
			{
				return;
			}

			// Detaching the socket makes HandleWebsocket's HasWebSocket check fail, so that
			// receive loop stops. The close is not awaited, so this method returns before any
			// close frame is sent.
			foreach (WebSocket socket in session.OpenWebSockets)
			{
				session.RemoveWebSocket(socket);
				_ = CloseWebsocketOutputQuietly(socket, reason);
			}
		}

		/// <summary>
		/// Sends only this side's close frame and does not wait for the peer's reply. Sockets not
		/// in Open or CloseReceived are skipped, the send is limited to 5 seconds, and failures are
		/// logged at Debug level instead of thrown, because callers discard the task.
		/// </summary>
		private async Task CloseWebsocketOutputQuietly(WebSocket? socket, string reason)
		{
			if (socket == null)
			{
				return;
			}

			if (socket.State != WebSocketState.Open && socket.State != WebSocketState.CloseReceived)
			{
				return;
			}

			try
			{
				using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
				await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, reason, closeTimeout.Token);
			}
			catch (Exception ex)
			{
				log.Debug($"Unable to send websocket close frame: {ex.Message}");
			}
		}

		public void EndOldSessions()
		{
			if (Sessions == null)
			{
				return;
			}

			// IsExpired != false matches both expired sessions and null entries.
			foreach (Guid sessionId in Sessions.Where(s => s.Value?.IsExpired != false).Select(s => s.Key).ToList())
			{
				log.Debug($"Ending session {sessionId} - No activity for the session timeout period.");

				if (Sessions.TryRemove(sessionId, out WebSession session))
				{
					EndSessionSocket(session, "Session timed out");
				}
			}

			// Within each username group, keeps the 20 sessions with the latest LastActivity. For
			// example, a user with 23 sessions loses the 3 oldest. This runs after the expiry
			// pass, so expired sessions do not count toward the 20.
			foreach (Guid sessionId in Sessions.GroupBy(s => s.Value?.Username).SelectMany((IGrouping<string, KeyValuePair<Guid, WebSession>> userSessions) => userSessions.OrderByDescending(s => s.Value?.LastActivity).Skip(20)).Select(s => s.Key).ToList())
			{
				log.Debug($"Ending session {sessionId} - Exceeds the maximum allowed sessions for the user.");

				if (Sessions.TryRemove(sessionId, out WebSession session))
				{
					EndSessionSocket(session, "Session replaced");
				}
			}
		}

		public void Broadcast(PushedMessage message, Enum RequiredPermission)
		{
			// Converts the enum permission to its node string and uses the string overload.
			Broadcast(message, RequiresPermissionsAttribute.EnumToNode(RequiredPermission));
		}

		public void Broadcast(PushedMessage message, string RequiredPermission = null)
		{
			// Targets only sessions with WebSockets enabled. A null permission reaches all of
			// them; otherwise each session must hold that permission.
			List<WebSession> list = Sessions.Where((KeyValuePair<Guid, WebSession> s) => s.Value.WebsocketsEnabled && (RequiredPermission == null || s.Value.HasPermission(RequiredPermission)))
				.Select((KeyValuePair<Guid, WebSession> s) => s.Value)
				.ToList();

			if (list.Count == 0)
			{
				return;
			}

			// Serialized once and the same string is sent to every target.
			string toSend = message.SerializeToJSON();

			// The combined task is not awaited, so Broadcast returns before the sends complete.
			Task.WhenAll(list.Select((WebSession target) => target.WSSend(toSend)));
		}

		internal async Task HandleRemoteWebsocket(HttpContext context, string remoteInstanceId, string sessionId)
		{
			// An ID matching this instance is served as an ordinary local WebSocket.
			if (remoteInstanceId == instanceInfo.InstanceId.ToString())
			{
				await HandleWebsocket(context, sessionId);
				return;
			}

			HttpRequest request = context.Request;
			HttpResponse response = context.Response;

			// Without a feature manager, set by PushMethodsFeatureRefresh, no auth-info provider
			// can be requested.
			if (features == null)
			{
				response.StatusCode = StatusCodes.Status500InternalServerError;
				return;
			}

			if (authinfoprovider == null)
			{
				authinfoprovider = features.RequestFeature<IInstanceAuthInfoProvider>();
			}
			if (authinfoprovider == null)
			{
				response.StatusCode = StatusCodes.Status404NotFound;
				return;
			}

			if (!context.WebSockets.IsWebSocketRequest)
			{
				response.StatusCode = StatusCodes.Status400BadRequest;
				return;
			}

			// Checks before the accept can still answer with an HTTP status; after the accept,
			// failures are reported as WebSocket close statuses.
			if (!Guid.TryParse(remoteInstanceId, out Guid remoteGuid))
			{
				response.StatusCode = StatusCodes.Status400BadRequest;
				return;
			}

			StringValues userAgent = request.Headers.ValueOrDefault(UserAgentHeader, "UnknownUA");

			log.Debug($"Remote WebSocket proxy request from client for remote instance '{remoteInstanceId}' (UA: '{userAgent}')");

			using var incomingSocket = await context.WebSockets.AcceptWebSocketAsync();

			log.Debug($"Incoming WebSocket accepted for remote instance '{remoteInstanceId}'");

			// The provider maps the instance Guid and session ID to the target URL; null means no
			// endpoint is known.
			Uri targetWebsocketUrl = authinfoprovider.InstanceWebsocketUrl(remoteGuid, sessionId);

			if (targetWebsocketUrl == null)
			{
				log.Debug($"No websocket endpoint known for remote instance '{remoteInstanceId}'");
				await CloseWebsocketQuietly(incomingSocket, WebSocketCloseStatus.EndpointUnavailable, "Unknown remote instance");

				return;
			}

			log.Debug($"Resolved remote WebSocket URL: '{targetWebsocketUrl}'");

			using var remoteSocket = new ClientWebSocket();

			// Forwards the client's User-Agent, or "UnknownUA", to the remote instance.
			remoteSocket.Options.SetRequestHeader(UserAgentHeader, userAgent);

			try
			{
				// The connect is tied to RequestAborted, so a client that disconnects cancels a
				// pending connect.
				await remoteSocket.ConnectAsync(targetWebsocketUrl, context.RequestAborted);

				log.Debug($"Successfully connected to remote WebSocket for instance '{remoteInstanceId}' - relay started");
			}
			catch (Exception ex)
			{
				log.Warning($"WebSocket proxy failed to connect to remote '{targetWebsocketUrl}': {ex.Message}");
				await CloseWebsocketQuietly(incomingSocket, WebSocketCloseStatus.InternalServerError, "Remote connection failed");

				return;
			}

			// Cancelled either by a client abort or explicitly once either relay direction has
			// finished.
			using var relayCts = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
			CancellationToken ct = relayCts.Token;

			Task clientToRemote = RelayMessagesAsync(incomingSocket, remoteSocket, "Client->Remote", ct);
			Task remoteToClient = RelayMessagesAsync(remoteSocket, incomingSocket, "Remote->Client", ct);

			// Whichever direction completes first triggers cancellation of the other. Both are
			// then awaited so their exceptions are observed and logged instead of lost.
			await Task.WhenAny(clientToRemote, remoteToClient);

			await relayCts.CancelAsync();

			try
			{
				await Task.WhenAll(clientToRemote, remoteToClient);
			}
			catch (Exception ex) when (IsClientDisconnect(ex))
			{
				log.Debug($"Relay tasks ended: {ex.Message}");
			}
			catch (Exception ex)
			{
				log.Warning($"Error awaiting relay tasks: {ex.Message}");
			}

			// Both ends get a close attempt; CloseWebsocketQuietly skips any socket that is no
			// longer Open or CloseReceived.
			await CloseWebsocketQuietly(incomingSocket, WebSocketCloseStatus.NormalClosure, "Proxy closed");
			await CloseWebsocketQuietly(remoteSocket, WebSocketCloseStatus.NormalClosure, "Proxy closed");
		}

		internal async Task HandleWebsocket(HttpContext context, string? sessionId)
		{
			HttpRequest request = context.Request;
			HttpResponse response = context.Response;

			if (!context.WebSockets.IsWebSocketRequest)
			{
				response.StatusCode = StatusCodes.Status400BadRequest;
				return;
			}

			IPAddress remoteAddress = config.Global.Webserver.GetEndpointAddress(request);
			StringValues UserAgent = request.Headers.ValueOrDefault(UserAgentHeader, "UnknownUA");

			// A WebSocket requires an existing session. A blank, unknown or IP-mismatched ID gets
			// 404 before the upgrade is accepted.
			WebSession session = GetSession(remoteAddress, sessionId, UserAgent, null, null);
			if (session == null)
			{
				response.StatusCode = StatusCodes.Status404NotFound;
				return;
			}

			ModuleShared.AmpSession.Current = session;

			WebSocket websocket = null;

			// One 4096-byte buffer is reused for every read, so larger frames arrive over several
			// ReceiveAsync calls with EndOfMessage false.
			ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[4096]);
			try
			{
				websocket = await context.WebSockets.AcceptWebSocketAsync();
				session.AddWebSocket(websocket);

				using (var messageBuffer = new MemoryStream())
				{
					// Socket still open, and session still active
					while ((websocket.State == WebSocketState.Open) && session.HasWebSocket(websocket))
					{
						// Await until we will have a message, and then check its type.
						WebSocketReceiveResult message = await websocket.ReceiveAsync(buffer, context.RequestAborted);

						if (message.MessageType == WebSocketMessageType.Close)
						{
							await CloseWebsocketQuietly(websocket, WebSocketCloseStatus.NormalClosure, "Closed by client");

							break;
						}

						// Support for continued messages by buffering to the end, so we
						// don't kill the connection if we get a large enough message.
						await messageBuffer.WriteAsync(buffer.AsMemory(0, message.Count), context.RequestAborted);

						if (messageBuffer.Length > MaxWebsocketMessageSize)
						{
							log.Warning($"Websocket message from {remoteAddress} exceeded {MaxWebsocketMessageSize} bytes, closing connection.");
							await CloseWebsocketQuietly(websocket, WebSocketCloseStatus.MessageTooBig, "Message too large");

							break;
						}

						if (message.EndOfMessage)
						{
							// GetBuffer avoids a copy. The length bounds the valid bytes because
							// the underlying array can be larger, and SetLength(0) resets the
							// stream for the next message.
							var data = Encoding.UTF8.GetString(messageBuffer.GetBuffer(), 0, (int)messageBuffer.Length);
							messageBuffer.SetLength(0);

							// Binary messages are buffered in the same way but then dropped
							// without a reply.
							if (message.MessageType == WebSocketMessageType.Text)
							{
								WebSocketApiCall? parsed;

								try
								{
									parsed = JsonConvert.DeserializeObject<WebSocketApiCall>(data);
								}
								catch (JsonException)
								{
									// Invalid JSON is treated the same as a call missing Module or
									// Method.
									parsed = null;
								}
								if (parsed == null || string.IsNullOrEmpty(parsed.Module) || string.IsNullOrEmpty(parsed.Method))
								{
									log.Debug($"Discarding malformed websocket API call from {remoteAddress}");

									// Malformed calls are skipped and the connection stays open.
									continue;
								}

								// session may've been ended as we were waiting for messages - make sure it's still valid
								if (!session.HasWebSocket(websocket))
								{
									await CloseWebsocketQuietly(websocket, WebSocketCloseStatus.NormalClosure, "Session ended");

									break;
								}

								session.UpdateLastInvoked(parsed.Module, parsed.Method);

								// A null result from InvokeAPI means nothing is sent back.
								string? wsResponse = await HandleWSAPICall(parsed, session, context);

								if (wsResponse != null)
								{
									// Replies go only to the socket that sent the call, not to
									// every socket in the session.
									await session.WSSendTo(websocket, wsResponse, context.RequestAborted);
								}
							}
						}
					}
				}
			}
			catch (OperationCanceledException ex) when (IsClientDisconnect(ex))
			{
				// These four filtered catches treat the types listed in IsClientDisconnect as
				// ordinary disconnects logged at Debug level. Any other exception is logged as an
				// error and the socket is closed with InternalServerError.
				log.Debug($"Websocket client disconnected ({session.Username ?? "Anonymous"}/{remoteAddress}): {ex.Message}");
			}
			catch (WebSocketException ex) when (IsClientDisconnect(ex))
			{
				log.Debug($"Websocket client disconnected ({session.Username ?? "Anonymous"}/{remoteAddress}): {ex.Message}");
			}
			catch (ObjectDisposedException ex) when (IsClientDisconnect(ex))
			{
				log.Debug($"Websocket client disconnected ({session.Username ?? "Anonymous"}/{remoteAddress}): {ex.Message}");
			}
			catch (IOException ex) when (IsClientDisconnect(ex))
			{
				log.Debug($"Websocket client disconnected ({session.Username ?? "Anonymous"}/{remoteAddress}): {ex.Message}");
			}
			catch (Exception ex)
			{
				log.Error($"WebSocket error: {ex.Message}");
				log.WriteException(ex);
				await CloseWebsocketQuietly(websocket, WebSocketCloseStatus.InternalServerError, "WebSocket error");
			}
			finally
			{
				// Runs on every exit path, including the break cases, so the session never keeps a
				// reference to a finished socket.
				session.RemoveWebSocket(websocket);
				websocket?.Dispose();
			}
		}

		/// <summary>
		/// Shared filter for exception types that count as a peer going away rather than a server
		/// fault.
		/// </summary>
		private static bool IsClientDisconnect(Exception ex)
		{
			return ex is OperationCanceledException || ex is WebSocketException || ex is ObjectDisposedException || ex is IOException;
		}

		/// <summary>
		/// Unlike CloseWebsocketOutputQuietly, this performs the full close handshake, with the
		/// same state gate and 5-second limit.
		/// </summary>
		private async Task CloseWebsocketQuietly(WebSocket? socket, WebSocketCloseStatus status, string description)
		{
			if (socket == null)
			{
				return;
			}

			if (socket.State != WebSocketState.Open && socket.State != WebSocketState.CloseReceived)
			{
				return;
			}

			try
			{
				using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
				await socket.CloseAsync(status, description, closeTimeout.Token);
			}
			catch (Exception ex)
			{
				log.Debug($"Unable to complete websocket close handshake: {ex.Message}");
			}
		}

		internal async Task EndAllWebsocketSessionsAsync()
		{
			// Sends close frames on every socket of every session concurrently. The sessions
			// themselves stay in the table.
			await Task.WhenAll(Sessions.Values.SelectMany(s => s.OpenWebSockets).Select(socket => CloseWebsocketOutputQuietly(socket, "Server shutting down"))).ConfigureAwait(false);
		}

		/// <summary>
		/// The result must serialize to a JSON object, because __MESSAGEID is added as a property.
		/// JObject.FromObject uses Json.NET's default serializer, not APISer.
		/// </summary>
		private async Task<string?> HandleWSAPICall(WebSocketApiCall call, IWebSession session, HttpContext context)
		{
			object ret = await InvokeAPI(context, session, call.Params, call.Module, call.Method);
			if (ret == null)
			{
				return null;
			}

			var resObject = JObject.FromObject(ret);
			resObject["__MESSAGEID"] = call.MessageId;

			return resObject.ToString();
		}

		/// <summary>
		/// The first match wins, and matching is case-sensitive. "CCL/AMPAPI" is tested before the
		/// generic "API" and maps to Server. An Android UA maps to android only when it also
		/// contains "Mobile", otherwise to Tablet.
		/// </summary>
		private static string GetSessionType(string userAgent)
		{
			string ua = userAgent;

			if (ua.Contains("FTP") || ua.Contains("WinSCP") || ua.Contains("Filezilla"))
			{
				return "FTP";
			}
			else if (ua.Contains("CCL/AMPAPI"))
			{
				return "Server";
			}
			else if (ua.Contains("Android") && ua.Contains("Mobile"))
			{
				return "android";
			}
			else if (ua.Contains("Android"))
			{
				return "Tablet";
			}
			else if (ua.Contains("iPhone"))
			{
				return "ios";
			}
			else if (ua.Contains("iPod"))
			{
				return "Media";
			}
			else if (ua.Contains("iPad"))
			{
				return "Tablet";
			}
			else if (ua.Contains("API"))
			{
				return "API";
			}
			else
			{
				return "Computer";
			}
		}

		/// <summary>
		/// Creates a session with no HTTP request and a new random ID.
		/// </summary>
		internal IWebSession InjectSession(string username, IPAddress source, string userAgent, string injectReason)
		{
			return CreateSession(username, source, userAgent, null, injectReason);
		}

		/// <summary>
		/// Prunes old sessions before adding the new one. If existingSessionId is already in the
		/// table, TryAdd keeps the existing entry and the returned session is not stored.
		/// </summary>
		internal WebSession CreateSession(string username, IPAddress source, string userAgent, Guid? existingSessionId = null, string createReason = "", IPAddress alternateSource = null, HttpRequest originRequest = null)
		{
			EndOldSessions();

			log.Debug($"Creating new session for {username} at {source} ({userAgent}) {createReason}");
			log.Debug($"Total sessions count: {Sessions.Count}");
			log.Debug($"Timeout: {config.Global.Privacy.SessionTimeout}");

			var session = new WebSession(source, config.Global.Privacy.SessionTimeout, GetSessionType(userAgent), config.Global.Monitoring.ConsoleScrollback, createReason, originRequest)
			{
				AlternateSource = alternateSource,
				Username = username,
				SessionID = existingSessionId ?? Guid.NewGuid()
			};

			Sessions.TryAdd(session.SessionID, session);

			return session;
		}

		public WebSession? GetSessionById(Guid Id)
		{
			// Returns null for an unknown Id.
			return Sessions.ValueOrDefault(Id, null);
		}

		/// <summary>
		/// Returns null for a blank ID, any Login call (so login always starts without a session),
		/// a non-Guid string, an unknown ID, or a stickiness mismatch. When stickiness is on, a
		/// session matches if its Source or AlternateSource equals either the given address or
		/// alternateAddress.
		/// </summary>
		public WebSession? GetSession(IPAddress address, string? Session, string UA, IPAddress? alternateAddress = null, string? CallMethod = null)
		{
			if (string.IsNullOrWhiteSpace(Session) || (CallMethod == "Login"))
			{
				return null;
			}

			if (Guid.TryParse(Session, out Guid sessionGuid))
			{
				if (Sessions.TryGetValue(sessionGuid, out WebSession session))
				{
					if (!config.Global.Security.RequireSessionIPStickiness || session.Source.Equals(address) || session.AlternateSource.Equals(address) || ((alternateAddress != null) && (session.Source.Equals(alternateAddress) || session.AlternateSource.Equals(alternateAddress))))
					{
						return session;
					}
					else
					{
						log.Warning($"{address}/{UA} tried to use an existing session ID - but that session belongs to {session.Source}{((CallMethod != null) ? " while attempting to call " + CallMethod : string.Empty)}");

						return null;
					}
				}
				else
				{ // Don't print this out on a servers call, because we do them incessentaly
					// Skipped for "Servers" calls to keep the debug log readable.
					if (CallMethod != "Servers")
					{
						log.Debug($"{address}/{UA} tried to use session ID {Session} - but no such ID exists {((CallMethod != null) ? " while attempting to call " + CallMethod : string.Empty)}");
					}

					return null;
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Maps exact module names to their method objects, and InvokeAPI looks calls up here;
		/// "Core" is added by AddCoreModule.
		/// </summary>
		public Dictionary<string, WebMethodsBase> WebMethodObjects { get; private set; } = new Dictionary<string, WebMethodsBase>();

		/// <summary>
		/// Stores the manager for later remote WebSocket requests and passes it to every registered
		/// module.
		/// </summary>
		public void PushMethodsFeatureRefresh(IFeatureManager features)
		{
			this.features = features;

			WebMethodObjects.Values.ForEach((WebMethodsBase v) => { v.UpdateFeatures(features); });
		}

		/// <summary>
		/// Resolves the core methods from the container, registers them as "Core" and gives them a
		/// back-reference to this service.
		/// </summary>
		public void AddCoreModule()
		{
			baseMethods = container.Resolve<WebMethods>();
			baseMethods.Application = container.Resolve<IApplicationWrapper>();

			WebMethodObjects["Core"] = baseMethods;

			baseMethods.BuildSettingSpec();
			baseMethods.APIService = this;
		}

		public async Task HandleRequest(HttpContext context, string module, string method, string rest)
		{
			JObject requestParams = null;

			HttpRequest request = context.Request;
			HttpResponse response = context.Response;

			var remoteAddress = config.Global.Webserver.GetEndpointAddress(request);
			var rawRemoteAddress = context.Connection.RemoteIpAddress;

			// Filters on the raw connection address, compared by its string form, not on the
			// GetEndpointAddress result.
			if (config.Global.Webserver.FilterEndpoints && !config.Global.Webserver.AllowedEndpointIPs.Contains(rawRemoteAddress.ToString()))
			{
				response.StatusCode = StatusCodes.Status403Forbidden;
				return;
			}

			string requestSessionId = null;
			StringValues userAgent = request.Headers.ValueOrDefault(UserAgentHeader, "UnknownUA");
			WebSession session = null;

			using (HttpRequestStreamReader streamReader = new HttpRequestStreamReader(request.Body, Encoding.UTF8))
			using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
			{
				try
				{
					// An empty or non-object body makes JObject loading throw, which produces a
					// 400 response with the parser message.
					requestParams = await JObject.LoadAsync(jsonReader, CancellationToken.None);
				}
				catch (JsonReaderException ex)
				{
					response.StatusCode = StatusCodes.Status400BadRequest;
					await response.WriteAsJsonAsync(new ErrorResponse("Invalid JSON", "The JSON in the request body is invalid: " + ex.Message));
					return;
				}

				// Try to pull out a passed session ID
				if ((request.Headers.Authorization.FirstOrDefault() ?? string.Empty).StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
				{
					// Strips the 7-character "Bearer " prefix and trims the rest, so "Bearer abc "
					// becomes "abc".
					string bearerToken = request.Headers.Authorization.ToString();
					requestSessionId = bearerToken.Substring(7, bearerToken.Length - 7).Trim();
				}
				else if (requestParams[SessionKeyVar] != null)
				{
					if (!string.IsNullOrWhiteSpace(requestParams[SessionKeyVar]!.Value<string>()))
					{
						ThrottledMethod.Run(() => { log.Warning("SessionID passed in request body - this is deprecated, please pass session ID in the Authorization header as a Bearer token. If you received this warning via an AMP login you need to update all servers and instances. If you received this warning via a custom client you need to contact the client's developer to update the code."); }, 1000 * 30);
					}

					requestSessionId = requestParams[SessionKeyVar]!.Value<string>();
				}

				if (!string.IsNullOrWhiteSpace(config.Global.Webserver.CORSOrigin))
				{
					// The CORS header is sent only when an origin is configured.
					response.Headers.Append("Access-Control-Allow-Origin", config.Global.Webserver.CORSOrigin);
				}

				// Pratchett based on a prop from GNU TP.
				// I can't help myself
				response.Headers.Append("X-Clacks-Overhead", "GNU Terry Pratchett");
				// Default content type; WriteResponse replaces it for raw responses.
				response.ContentType = "application/json";

				// Without a session ID the call proceeds with a null session.
				if (!string.IsNullOrEmpty(requestSessionId))
				{
					// The raw connection address is passed as the alternate address, so stickiness
					// accepts either address. The method name is passed so Login calls always
					// resolve to no session.
					session = GetSession(remoteAddress, requestSessionId, userAgent, rawRemoteAddress, method);
					log.SetContext(session?.Username ?? "Anonymous");
					session?.UpdateLastActivity();
				}

				try
				{
					// The ambient session is cleared in finally on every exit path.
					ModuleShared.AmpSession.Current = session;

					var result = await InvokeAPI(request.HttpContext, session, requestParams, module, method);
					await WriteResponse(response, result);
				}
				catch (Exception exception)
				{
					// InvokeAPI turns its own failures into ErrorResponse objects, so this path is
					// reached mostly by failures while writing the response. The body is empty
					// unless exception data is enabled.
					response.StatusCode = StatusCodes.Status500InternalServerError;
					if (config.Global.Security.IncludeExceptionDataInAPI)
					{
						await response.WriteAsJsonAsync(new ErrorResponse(exception.Message, exception.StackTrace));
					}
				}
				finally
				{
					ModuleShared.AmpSession.Current = null;
				}
			}
		}

		private async Task WriteResponse(HttpResponse response, object result)
		{
			// Raw responses keep their own content type and skip the no-cache headers.
			if (result is HTTPRawResponse rawResponse)
			{
				response.ContentType = rawResponse.ContentType;

				await rawResponse.Data.CopyToAsync(response.Body);
			}
			else
			{
				LocalWebServer.AddNoCacheHeaders(response);

				if (result is JSONRawResponse rawJsonResponse)
				{
					if (rawJsonResponse.Stream != null)
					{
						await rawJsonResponse.Stream.CopyToAsync(response.Body);
					}
					else
					{
						await response.WriteAsync(rawJsonResponse.JSON);
					}
					return;
				}

				await using var streamWriter = new StreamWriter(response.Body);
				await using var jsonWriter = new JsonTextWriter(streamWriter);

				// Serializes into the writer and then flushes asynchronously to the response body.
				APISer.Serialize(jsonWriter, result);

				await jsonWriter.FlushAsync();
			}
		}

		private async Task<object> InvokeAPI(HttpContext context, IWebSession? session, JObject data, string requestModule, string requestMethod)
		{
			HttpRequest request = context.Request;

			try
			{
				if (!WebMethodObjects.TryGetValue(requestModule, out WebMethodsBase methods))
				{
					// An unknown module comes back as a normal result, and no HTTP error status is
					// set.
					return new ErrorResponse("Invalid Module", "No such module loaded: '" + requestModule + "'");
				}

				Stopwatch stopwatch = Stopwatch.StartNew();

				session?.UpdateLastInvoked(requestModule, requestMethod);

				var invokeResult = await MethodInvocation.InvokeMethod(requestMethod, data, context, session, methods, config.Global.Webserver.GetEndpointAddress(request));
				stopwatch.Stop();
				// Calls taking over 2000 ms are logged as slow.
				if (stopwatch.ElapsedMilliseconds > 2000)
				{
					log.Warning($"Slow response: {requestModule}.{requestMethod} took {stopwatch.ElapsedMilliseconds}ms to complete.");
				}

				return invokeResult;
			}
			catch (Exception ex)
			{
				// Uses the inner exception when present, so a wrapped failure is reported by its
				// cause.
				var innerEx = ex.InnerException ?? ex;
				var errorTitle = innerEx.FriendlyName() ?? "Error";

				// Access denials on GetUpdates are not logged. Other denials get a warning without
				// a stack trace, and all remaining exceptions are logged in full.
				if ((innerEx is UnauthorizedAccessException) && (requestMethod != "GetUpdates"))
				{
					log.Warning($"Access denied: {innerEx.Message} (Origin: {config.Global.Webserver.GetEndpointAddress(request)})");
				}
				else
				{
					log.Warning($"Exception in API call {requestModule}/{requestMethod}");
					log.WriteException(innerEx);
				}

				// Returns both the inner and outer stack traces so the caller sees where the
				// invoked method failed.
				return new ErrorResponse(errorTitle, innerEx.StackTrace.CleanStacktrace() + Environment.NewLine + ex.StackTrace.CleanStacktrace(), innerEx.Message);
			}
		}
	}
}
