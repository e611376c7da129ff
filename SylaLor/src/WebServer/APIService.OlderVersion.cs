/*
 * Routes API calls that arrive as HTTP requests or websocket messages to web-method objects keyed
 * by module name, and keeps the shared session table that those calls are checked against.
 * HandleRequest reads the module and method from the URL segments and the session ID from the JSON
 * body. HandleUpgradeRequest takes the session ID from the URL instead and hands the socket to a
 * background loop that sends each text message through the same InvokeAPI. InvokeAPI times each
 * call and turns any exception into an ErrorResponse. CreateSession prunes expired and surplus
 * sessions before adding a new one.
 */
using CBOR;
using m.Http;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Unity;
using static SylaLor.WebServer.WebAttributes;

namespace SylaLor.WebServer {
	public class APIService {
		public const string UserAgentHeader = "User-Agent";
		private const string AccpetHeader = "Accept";
		private const string SessionKeyVar = "SESSIONID";

		/// <summary>
		/// RequestIsValid matches these as substrings of the Accept header, so a value such as
		/// "application/json; charset=utf-8" also passes.
		/// </summary>
		public readonly string[] AcceptContentTypes = { "application/json", "text/javascript", "application/vnd.caldanix-ampapi" };
		public Dictionary<string, WebMethodsBase> WebMethodObjects;

		/// <summary>
		/// Keyed by session GUID. HTTP handlers, websocket loops and pruning can all touch this
		/// dictionary at the same time.
		/// </summary>
		private readonly ConcurrentDictionary<Guid, WebSession> Sessions = new ConcurrentDictionary<Guid, WebSession>();
		private readonly IUnityContainer container;
		private readonly ILogger log;
		private readonly Config config;

		internal WebMethods baseMethods;

		public sealed class WebSocketAPICall {
			public string Module { get; set; }
			public string Method { get; set; }
			public JObject Params { get; set; }
			public string MessageId { get; set; }
			public string SessionId { get; set; }
		}

		/// <summary>
		/// Only logged-in sessions are listed, with the most recently active first.
		/// </summary>
		internal IEnumerable<WebSessionSummary> GetActiveSessions() => Sessions.Values.Where(s => s.LoggedIn).Select(v => WebSessionSummary.FromWebSession(v)).OrderByDescending(v => v.LastActivity);
		public void EndSession(Guid Id) {
			if(Sessions.ContainsKey(Id)) {
				Sessions.TryRemove(Id, out var _);
			}
		}
		public void EndUserSessions(string Username) {
			if(Sessions == null) return;
			// Matching keys are copied to a list first, so removal works from a fixed snapshot.
			foreach(var s in Sessions.Where(s => s.Value.Username == Username).Select(s => s.Key).ToList()) {
				Sessions.TryRemove(s, out var _);
			}
		}
		public void EndOldSessions() {
			if(Sessions == null) return;
			// Expired sessions are removed first, before the per-user cap below is applied.
			foreach(var s in Sessions.Where(s => s.Value == null || s.Value.IsExpired).ToList()) {
				log.Debug($"Ending session {s.Key} ({s.Value.Username ?? "No User"} at {s.Value.Source}, {s.Value.CreateReason}) - No activity for {s.Value.SessionTimeout} minutes.");
				Sessions.TryRemove(s.Key, out var _);
			}
			// Groups sessions by username and keeps only the 20 most recently active in each
			// group. For example, a user with 23 sessions loses the 3 with the oldest
			// LastActivity. Sessions with a null username form one group and are capped the same
			// way.
			foreach(var key in Sessions.GroupBy(s => s.Value?.Username).ToList()) {
				foreach(var toClean in key.OrderByDescending(s => s.Value?.LastActivity).Skip(20).Select(s => s.Key).ToList()) {
					log.Debug($"Ending session {toClean} - Exceeds the maximum allowed sessions for user {key.Key}.");
					Sessions.TryRemove(toClean, out var _);
				}
			}
		}

		public APIService(IUnityContainer container, Config config, ILogger log) {
			this.container = container;
			this.log = log;
			this.config = config;
			WebMethodObjects = new Dictionary<string, WebMethodsBase>();
		}
		public void PushMethodsFeatureRefresh(IFeatureManager features) => WebMethodObjects.Values.ForEach(v => v.UpdateFeatures(features));

		/// <summary>
		/// Resolves the core method object from the container and registers it as "Core". It then
		/// wires the back-references that object uses to reach the application, this service and
		/// the HTTP backend.
		/// </summary>
		public void AddCoreModule(HttpBackend backend) {
			baseMethods = container.Resolve<WebMethods>();
			baseMethods.Application = container.Resolve<IApplicationWrapper>();
			WebMethodObjects["Core"] = baseMethods;
			baseMethods.BuildSettingSpec();
			baseMethods.APIService = this;
			baseMethods.Backend = backend;
		}
		private bool RequestIsValid(IHttpRequest Request) => Request.Headers.ContainsKey(AccpetHeader) && AcceptContentTypes.Any(Request.Headers[AccpetHeader].Contains);

		public WebSocketUpgradeResponse HandlePluginStreamRequest(IWebSocketUpgradeRequest upgradeRequest) => null;

		public WebSocketUpgradeResponse HandleUpgradeRequest(IWebSocketUpgradeRequest upgradeRequest) {
			var request = upgradeRequest as IHttpRequest;

			var source = config.Global.Webserver.GetEndpointAddress(request);

			// For a path of the form /a/{guid}/, Segments[2] is the GUID plus its trailing slash
			// (37 characters), and the first 36 characters are taken as the session ID. A shorter
			// segment, or fewer than three segments, gets a 404.
			if(request.Url.Segments.Length < 3 || request.Url.Segments[2].Length < 36) {
				log.Warning($"Invalid websocket upgrade request from {source}");
				return upgradeRequest.RejectUpgrade(HttpStatusCode.NotFound);
			}
			var sessionId = request.Url.Segments[2].Substring(0, 36);
			var userAgent = request.Headers.ValueOrDefault(UserAgentHeader, "UnknownUA");

			// No alternate address is passed, so IP stickiness is checked against the endpoint
			// address alone.
			var session = GetSession(source, sessionId, userAgent, null);
			if(session == null) {
				return upgradeRequest.RejectUpgrade(HttpStatusCode.NotFound);
			}

			// Set around AcceptUpgrade so that code running during the accept sees the caller's
			// session.
			AMPSession.Current = session;

			log.Debug($"Session {sessionId.Substring(0, 8)}... requested websockets upgrade.");

			var accepted = upgradeRequest.AcceptUpgrade(s => {
				// The message loop runs as a detached task, so the upgrade callback returns at
				// once. The task's result is never awaited.
				_ = Task.Run(() => {
					return HandleWebSocketSession(s, session, request);
				});
			});
			// The thread goes on to serve other requests, so the ambient session is cleared again.
			AMPSession.Current = null;
			return accepted;
		}

		/// <summary>
		/// Attaches the socket to the session so that Broadcast and WSSend can push to it. It then
		/// reads messages until the socket closes, and the finally block detaches the socket even
		/// if reading throws.
		/// </summary>
		private async Task HandleWebSocketSession(IWebSocketSession socketSession, IWebSession userSession, IHttpRequest originalRequest) {
			var WebSession = (WebSession)userSession;
			try {
				using(socketSession) {
					WebSession.WebSocket = socketSession;
					while(socketSession.IsOpen) {
						var message = await socketSession.ReadNextMessageAsync().ConfigureAwait(false);
						switch(message.MessageType) {
							case WebSocketMessage.Type.Text:
								var textMessage = (WebSocketMessage.Text)message;
								WebSocketAPICall packet;
								try { packet = JsonConvert.DeserializeObject<WebSocketAPICall>(textMessage.Payload); }
								catch (JsonException) { packet = null; }
								// A malformed or empty message is skipped without closing the connection.
								if(packet == null) {
									break;
								}

								WebSession.UpdateLastInvoked(packet.Module, packet.Method);
								var response = await HandleWSAPICall(packet, WebSession, originalRequest, textMessage.Payload);
								// A null result from the call means nothing is sent back for that
								// message.
								if(response != null) {
									socketSession.SendText(response);
								}
								break;
							case WebSocketMessage.Type.Close:
								socketSession.CloseSession();
								break;

							case WebSocketMessage.Type.Ping:
								socketSession.SendPong();
								break;

							case WebSocketMessage.Type.Pong:
								break;
						}
					}
				}
			} finally {
				// Release the web socket from this session
				WebSession.WebSocket = null;
			}
		}

		private async Task<string> HandleWSAPICall(WebSocketAPICall call, IWebSession session, IHttpRequest request, string RawRequest) {
			var response = await InvokeAPI(request, session, call.Params, call.Module, call.Method, RawRequest);

			if(response != null) {
				var res = JObject.FromObject(response);
				// The caller's MessageId is echoed in the reply so the client can pair each
				// response with its request over the shared socket.
				res["__MESSAGEID"] = call.MessageId;
				return res.ToString();
			}
			return null;
		}

		private string GetSessionType(IPAddress Source, string UserAgent, IHttpRequest originRequest) {
			// The order of checks matters. For example, "CCL/AMPAPI" contains "API" but is caught
			// as "Server" first. An Android agent without "Mobile" is classed as "Tablet".
			if(UserAgent.Contains("FTP") || UserAgent.Contains("WinSCP") || UserAgent.Contains("Filezilla")) return "FTP";
			if(UserAgent.Contains("CCL/AMPAPI")) return "Server";
			if(UserAgent.Contains("Android")) return UserAgent.Contains("Mobile") ? "android" : "Tablet";
			if(UserAgent.Contains("iPhone")) return "ios";
			if(UserAgent.Contains("iPod")) return "Media";
			if(UserAgent.Contains("iPad")) return "Tablet";
			if(UserAgent.Contains("API")) return "API";
			return "Computer";
		}

		public WebSession GetSessionById(Guid Id) => Sessions.ValueOrDefault(Id);
		internal IWebSession InjectSession(string Username, IPAddress Source, string UserAgent, string InjectReason) => CreateSession(Username, Source, UserAgent, null, InjectReason);

		/// <summary>
		/// Prunes old sessions before adding a new one. ExistingSessionID lets a caller keep a
		/// known ID. If that ID is already present, TryAdd keeps the existing entry and the
		/// returned session is not stored.
		/// </summary>
		internal WebSession CreateSession(string Username, IPAddress Source, string UserAgent, Guid? ExistingSessionID = null, string CreateReason = "", IPAddress alternateSource = null, IHttpRequest OriginRequest = null) {
			EndOldSessions();

			log.Debug($"Creating new session for {Username} at {Source} ({UserAgent}) {CreateReason}");
			log.Debug($"Total sessions count: {Sessions.Count}");
			log.Debug($"Timeout: {config.Global.Privacy.SessionTimeout}");

			WebSession session = new WebSession(Source, config.Global.Privacy.SessionTimeout, GetSessionType(Source, UserAgent, OriginRequest), config.Global.Monitoring.ConsoleScrollback, CreateReason, OriginRequest) { AlternateSource = alternateSource, Username = Username };
			if(ExistingSessionID != null) session.SessionID = ExistingSessionID.Value;
			Sessions.TryAdd(session.SessionID, session);

			return session;
		}

		public WebSession GetSession(IPAddress address, string Session, string UA, IPAddress alternateAddress = null, string CallMethod = null) {
			// Login calls always get null here, so a login never resumes a session passed in the
			// body.
			if(string.IsNullOrWhiteSpace(Session) || CallMethod == "Login") return null;

			if(!Guid.TryParse(Session, out Guid sessionGuid)) {
				log.Warning($"{Session} is not a valid GUID");
				return null;
			}

			if(Sessions.ContainsKey(sessionGuid)) {
				WebSession s = Sessions[sessionGuid];
				// With stickiness on, the request's address or its alternate address must equal
				// the session's Source or AlternateSource. With stickiness off, any caller holding
				// the GUID gets the session.
				if(!config.Global.Security.RequireSessionIPStickiness || s.Source.Equals(address) || (s.AlternateSource?.Equals(address) ?? false) || (alternateAddress != null && (s.Source.Equals(alternateAddress) || (s.AlternateSource?.Equals(alternateAddress) ?? false)))) return s;

				log.Warning($"{address}/{UA} tried to use session ID {sessionGuid.ToString().Substring(0, 8)}... - but that session belongs to {s.Source}{(CallMethod != null ? $" while attempting to call {CallMethod}" : string.Empty)}");
				return null;
			}

			// Unknown IDs on "Servers" calls return null without writing the debug line below.
			if(CallMethod != null && CallMethod.Equals("Servers")) return null;

			log.Debug($"{address}/{UA} tried to use session ID {Session} - but no such ID exists {(CallMethod != null ? $" while attempting to call {CallMethod}" : string.Empty)}");
			return null;
		}

		public void Broadcast(PushedMessage message, Enum RequiredPermission) => Broadcast(message, RequiresPermissions.EnumToNode(RequiredPermission));
		public void Broadcast(PushedMessage message, string RequiredPermission = null) {
			// Picks only sessions with websockets enabled. When a permission is given, each
			// session must also hold it; a null permission reaches every such session.
			var sessions = Sessions.Where(s => s.Value.WebsocketsEnabled && (RequiredPermission == null || s.Value.HasPermission(RequiredPermission)));

			if(!sessions.Any()) return;

			// Serialized once and sent as the same string to every matching session.
			var toSend = message.SerializeToJSON();

			sessions.ForEach(kvp => kvp.Value.WSSend(toSend));
		}

		internal void EndAllWebsocketSessions() => Sessions.Values.Where(s => s.WebSocket != null).ForEach(s => s.WebSocket.CloseSession());

		public HttpResponse HandleRequest(IHttpRequest request) {
			WebSession session = null;
			string SessionID = null;

			var source = config.Global.Webserver.GetEndpointAddress(request);

			var userAgent = request.Headers.ValueOrDefault(UserAgentHeader, "UnknownUA");

			// A path such as "/API/Core/GetStatus" yields the segments "/", "API/", "Core/" and
			// "GetStatus". Fewer than four segments gives a 404. The next lines trim "Core/" to
			// "Core".
			if(request.Url.Segments.Length < 4) return new HttpResponse(HttpStatusCode.NotFound);

			string Module = request.Url.Segments[2];
			string CallMethod = request.Url.Segments[3];

			Module = Module.Substring(0, Module.Length - 1);

			// Filtering compares the raw remote IP, not the address resolved by
			// GetEndpointAddress.
			if(config.Global.Webserver.FilterEndpoints) {
				var ip = request.RemoteEndPoint.Address.ToString();
				//If we filter endpoint ips - check if this is in the list
				if(!config.Global.Webserver.AllowedEndpointIPs.Contains(ip)) return new HttpResponse(HttpStatusCode.Forbidden);
			}

			// An empty or whitespace body becomes an empty object. Any parse failure returns 400
			// before the session is looked up.
			var dataString = request.Body.ReadToEnd();
			JObject Data;
			try {
				if(string.IsNullOrWhiteSpace(dataString)) {
					Data = new JObject();
				} else {
					Data = JObject.Parse(dataString);
				}
			} catch(Exception e) {
				log.Error($"Bad data from client. {e.Message}");
				return new HttpResponse(HttpStatusCode.BadRequest);
			}

			if(Data[SessionKeyVar] != null) SessionID = Data[SessionKeyVar].Value<string>();

			// For "/API/Core/Start/abc", CallMethod "Start/" becomes "Start" and Data["id"]
			// becomes "abc". This overwrites any "id" sent in the body. When more segments follow,
			// the instance segment's trailing slash is trimmed, and the later segments are
			// ignored.
			if(request.Url.Segments.Length > 4) {
				//segment 3 has /, let's remove that. We have segment 3 in CallMethod which has the method we're invoking, and then lastly
				//Segment 4 is the instance ID
				CallMethod = CallMethod.Substring(0, CallMethod.Length - 1);
				string instance = request.Url.Segments[4];
				if(request.Url.Segments.Length > 5) instance = instance.Substring(0, instance.Length - 1);
				Data["id"] = instance;
			}

			// Without a session ID, session stays null and the logger context is left untouched.
			// The call still goes through with no session.
			if(!string.IsNullOrEmpty(SessionID)) {
				session = GetSession(source, SessionID, userAgent, request.RemoteEndPoint.Address, CallMethod);
				if(session != null) {
					session.UpdateLastActivity();
					log.SetContext(session.Username);
				} else {
					log.SetContext("Anonymous");
				}
			}

			try {
				// The Accept header is checked first, then whether the module is registered. Both
				// failures come back as ErrorResponse bodies with status 200 rather than as HTTP
				// errors.
				var response = RequestIsValid(request) ?
					(WebMethodObjects.ContainsKey(Module) ?
						InvokeAPI(request, session, Data, Module, CallMethod, dataString).UnwrapTask() :
						new ErrorResponse("Invalid Module", "There is no such module loaded: '" + Module + "'")
					) : new ErrorResponse("Invalid Request", "API requests must have an accept header value of 'application/json'");

				// Set after the call finishes, so it covers only the response building below. The
				// finally block clears it.
				AMPSession.Current = session;

				HttpResponse resp;
				if(response is HTTPRawResponse rawResponse) {
					// Raw responses keep their own content type, are streamed in 4096-byte chunks,
					// and skip the no-cache headers.
					resp = new HttpResponse(HttpStatusCode.OK, rawResponse.ContentType, new HttpBody.Streamable(rawResponse.Data, rawResponse.Data.Length, 4096));
				} else {
					byte[] rb;
					if(response is JSONRawResponse jsonResponse) {
						rb = jsonResponse.JSON.ToUTF8ByteArray();
					} else {
						rb = response.SerializeToJSON().ToUTF8ByteArray();
					}
					resp = new HttpResponse(HttpStatusCode.OK, "application/json", new HttpBody.ByteArray(rb));
					LocalWebServer.AddNoCacheHeaders(resp);
				}

				if(!string.IsNullOrWhiteSpace(config.Global.Webserver.CORSOrigin)) {
					resp.Headers.Add("Access-Control-Allow-Origin", config.Global.Webserver.CORSOrigin);
				}

				resp.Headers.Add("X-Clacks-Overhead", "GNU Terry Pratchett");

				return resp;
			} finally {
				// Ensure we don't leak this to the parent thread which will re-use the thread pool
				AMPSession.Current = null;
			}
		}

		private async Task<object> InvokeAPI(IHttpRequest request, IWebSession Session, JObject Data, string RequestModule, string RequestMethod, string RawRequest) {
			object Response;

			try {
				// A module missing from WebMethodObjects throws here and is returned as an
				// ErrorResponse through the catch below.
				WebMethodsBase methodCallObject = WebMethodObjects[RequestModule];

				Stopwatch stopwatch = new Stopwatch();

				stopwatch.Start();

				if(Session != null) {
					Session.UpdateLastInvoked(RequestModule, RequestMethod);
				}

				Response = await InvokeMethod(RequestMethod, Data, request, Session, methodCallObject, RawRequest, config.Global.Webserver.GetEndpointAddress(request));

				stopwatch.Stop();

				// Calls that take longer than 2000 ms are logged as slow, but are still returned
				// normally.
				if(stopwatch.ElapsedMilliseconds > 2000) {
					log.Warning($"Slow response: {RequestModule}.{RequestMethod} took {stopwatch.ElapsedMilliseconds}ms to complete.");
				}
			} catch(Exception e) {
				// The inner exception is preferred for the name, message and logging. The stack
				// trace text joins the inner trace, when there is one, with the outer trace.
				Exception fault = e.InnerException ?? e;
				string name = fault.FriendlyName();
				if(fault is UnauthorizedAccessException) {
					// Access-denied faults from GetUpdates are not logged, while other methods log
					// a warning with the caller's address.
					if(RequestMethod != "GetUpdates")
						log.Warning($"Access denied: {fault.Message} (Origin: {config.Global.Webserver.GetEndpointAddress(request)})");
				} else {
					log.Warning($"Returned exception from API call {RequestModule}/{RequestMethod}");
					log.WriteException(fault);
				}
				
				// A fault named "Win32" is reported to the client under the generic name "Error".
				if(name=="Win32") name = "Error";
				Response = new ErrorResponse(name, e.InnerException?.StackTrace.CleanStacktrace() + Environment.NewLine + e.StackTrace.CleanStacktrace(), fault.Message);
			}

			return Response;
		}
	}
}
