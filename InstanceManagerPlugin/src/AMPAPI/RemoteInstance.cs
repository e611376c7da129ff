using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AMPAPI
{
	[System.CodeDom.Compiler.GeneratedCode("AMPAPI Generator", "1.2.0.0")]
	public class RemoteInstance
	{
		private static HttpClient adsClient = new HttpClient();
		/// <summary>
		/// When set, replaces the HttpClient send path inside
		/// GetResponseWithRetry and GetResponseDynamicWithRetry.
		/// </summary>
		internal static Func<HttpRequestMessage, System.Threading.Tasks.Task<HttpResponseMessage>> SendOverride;
		private static JsonSerializer json = new JsonSerializer() { ObjectCreationHandling = ObjectCreationHandling.Replace };

		/// <summary>
		/// Session-related failure markers recognised in a response body.
		/// </summary>
		private static readonly string[] SessionFailureNodes = { "Session.Exists", "Session.LoggedIn" };

		static RemoteInstance()
		{
			adsClient.DefaultRequestHeaders.Add("Accept", "application/json");
			adsClient.DefaultRequestHeaders.Add("User-Agent", "BRIVIVIA/AMPAPI");
			adsClient.Timeout = TimeSpan.FromSeconds(15);
			json.Converters.Add(new InstanceManagerPlugin.LocalInstanceManager.VersionObjectConverter());
		}

		public RemoteInstance(Uri RemoteUri)
		{
			BaseURI = RemoteUri;
			ADSModule = new API_ADSModule(this);
			Core = new API_Core(this);
			FileManagerPlugin = new API_FileManagerPlugin(this);
		}

		public API_FileManagerPlugin FileManagerPlugin
		{
			get;
			private set;
		}
		public API_ADSModule ADSModule
		{
			get;
			private set;
		}
		public API_Core Core
		{
			get;
			private set;
		}


		public Uri BaseURI { get; set; }

		/// <summary>
		/// Bearer token sent on calls made with this remote's own credentials.
		/// </summary>
		public string LoginToken
		{
			get;
			set;
		}

		/// <summary>
		/// This is the callback that will be invoked when a reauthentication attempt is required.
		/// This method *must* return true or false to indicate that you have managed to reauthentication
		/// your session and the call can be retried (it will only be retried once), or you've failed to
		/// reauthentication and no calls from this remote should be retried.
		/// </summary>
		public Func<System.Threading.Tasks.Task<bool>> ReauthenticateCallback
		{
			get;
			set;
		}

		private readonly ReauthGate reauthGate = new ReauthGate();

		private static bool NamesSessionFailure(string text)
		{
			return text != null && Array.Exists(SessionFailureNodes, text.Contains);
		}

		/// <summary>
		/// True for a response envelope that reports a session-related authentication failure:
		/// Status == false with a session-related Reason or, without a boolean Status, a
		/// session-related Message.
		/// </summary>
		private static bool IsAuthenticationFailure(string responseBody)
		{
			if (!NamesSessionFailure(responseBody))
				return false;

			JToken parsed;
			try { parsed = JToken.Parse(responseBody); }
			catch { return false; }

			JObject envelope = parsed as JObject;
			if (envelope == null)
				return false;

			if (envelope.TryGetValue("Status", out JToken status) &&
				status.Type == JTokenType.Boolean)
				return !status.Value<bool>() &&
					NamesSessionFailure(envelope.Value<string>("Reason"));

			return NamesSessionFailure(envelope.Value<string>("Message"));
		}

		/// <summary>
		/// The session token a call actually uses on the wire.
		/// On a first attempt outside a system-operation scope this is the ambient session's
		/// remote token when there is one; otherwise it is this remote's LoginToken. Only a call
		/// made with the LoginToken is retried after re-authentication, so a user's call is never
		/// repeated with this remote's own credentials.
		/// </summary>
		private string ResolveAuthToken(bool afterReauthentication)
		{
			if (!afterReauthentication && !systemOperation.Value)
			{
				var ambient = ModuleShared.AmpSession.Current?.RemoteAuthToken;
				if (ambient != null)
					return ambient.ToString();
			}
			return LoginToken;
		}

		private async System.Threading.Tasks.Task<T> GetResponse<T>(string Module, string Method, object Parameters = null, Microsoft.AspNetCore.Http.HttpRequest originRequest = null)
		{
			return await GetResponseWithRetry<T>(Module, Method, Parameters, originRequest, 0);
		}

		/// <summary>
		/// Calls made within the returned scope use this remote's own LoginToken instead of the
		/// ambient session's token. The scope is async-local; disposing it restores the
		/// previous state.
		/// </summary>
		internal static IDisposable AsSystemOperation()
		{
			return new SystemOperationScope();
		}

		private sealed class SystemOperationScope : IDisposable
		{
			private readonly bool previous = systemOperation.Value;
			public SystemOperationScope() { systemOperation.Value = true; }
			public void Dispose() { systemOperation.Value = previous; }
		}

		private static readonly System.Threading.AsyncLocal<bool> systemOperation
			= new System.Threading.AsyncLocal<bool>();


		private async System.Threading.Tasks.Task<T> GetResponseWithRetry<T>(string Module, string Method, object Parameters, Microsoft.AspNetCore.Http.HttpRequest originRequest, int retryCount)
		{
			try
			{
				var uri = new Uri(BaseURI, "API/" + Module + "/" + Method);
				// Picked once per attempt so the body and the header carry the same token.
				string authToken = ResolveAuthToken(retryCount > 0);

				JObject values;
				if (Parameters == null) values = new JObject();
				else values = JObject.FromObject(Parameters);

				values.Add("SESSIONID", authToken);
				string content = JsonConvert.SerializeObject(values);
				using (var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(content) })
				{
					request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);
					if (originRequest != null)
						request.Headers.Add("X-Forwarded-For", originRequest.HttpContext.Connection.RemoteIpAddress.ToString());

					var loginTokenAtSend = LoginToken;

					var resp = await SendRequestAsync(request).ConfigureAwait(false);
					var responseBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

					if (retryCount == 0 && authToken == loginTokenAtSend && IsAuthenticationFailure(responseBody))
					{
						//Attempt re-authentication
						ModuleShared.Utilities.DefaultLogger.Debug($"Authentication failure detected for {Module}.{Method}, attempting re-authentication...");

						bool reauthSuccess = ReauthenticateCallback != null
							&& await reauthGate.RunAsync(loginTokenAtSend, () => LoginToken, ReauthenticateCallback);

						if (reauthSuccess)
						{
							ModuleShared.Utilities.DefaultLogger.Debug($"Re-authentication successful, retrying {Module}.{Method}...");
							//Retry the request with the fresh token
							return await GetResponseWithRetry<T>(Module, Method, Parameters, originRequest, retryCount + 1);
						}

						ModuleShared.Utilities.DefaultLogger.Debug($"Re-authentication failed or not configured for {Module}.{Method}");
					}

					using (var sr = new System.IO.StringReader(responseBody))
					using (var reader = new JsonTextReader(sr))
					{
						return json.Deserialize<T>(reader);
					}
				}
			}
			catch (System.Threading.Tasks.TaskCanceledException)
			{
				ModuleShared.Utilities.DefaultLogger.Error($"Timed out waiting for response from remote instance at {BaseURI}");
				throw;
			}
			catch (HttpRequestException ex)
			{
				ModuleShared.Utilities.DefaultLogger.Error($"Failure communicating with {BaseURI} - check that the host is available and reachable.");
				ModuleShared.Utilities.DefaultLogger.WriteExceptionDebug(ex);
				throw;
			}
			catch (Exception e)
			{
				ModuleShared.Utilities.DefaultLogger.Error($"Failure parsing API response for {Module}.{Method}");
				ModuleShared.Utilities.DefaultLogger.WriteException(e);
				throw;
			}
		}

		private async System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JObject> GetResponseDynamic(string Module, string Method, object Parameters = null, Microsoft.AspNetCore.Http.HttpRequest originRequest = null)
		{
			return await GetResponseDynamicWithRetry(Module, Method, Parameters, originRequest, 0);
		}

		private async System.Threading.Tasks.Task<Newtonsoft.Json.Linq.JObject> GetResponseDynamicWithRetry(string Module, string Method, object Parameters, Microsoft.AspNetCore.Http.HttpRequest originRequest, int retryCount)
		{
			var uri = new Uri(BaseURI, "API/" + Module + "/" + Method);
			// Picked once per attempt so the body and the header carry the same token.
			string authToken = ResolveAuthToken(retryCount > 0);

			JObject values;
			if (Parameters == null) values = new JObject();
			else values = JObject.FromObject(Parameters);

			values.Add("SESSIONID", authToken);
			string responseString = null;
			try
			{
				string content = JsonConvert.SerializeObject(values);
				using (var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(content) })
				{
					request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);
					if (originRequest != null)
						request.Headers.Add("X-Forwarded-For", originRequest.HttpContext.Connection.RemoteIpAddress.ToString());

					var loginTokenAtSend = LoginToken;

					var resp = await SendRequestAsync(request).ConfigureAwait(false);
					responseString = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

					if (retryCount == 0 && authToken == loginTokenAtSend && IsAuthenticationFailure(responseString))
					{
						//Attempt re-authentication
						ModuleShared.Utilities.DefaultLogger.Debug($"Authentication failure detected for {Module}.{Method}, attempting re-authentication...");

						bool reauthSuccess = ReauthenticateCallback != null
							&& await reauthGate.RunAsync(loginTokenAtSend, () => LoginToken, ReauthenticateCallback);

						if (reauthSuccess)
						{
							ModuleShared.Utilities.DefaultLogger.Debug($"Re-authentication successful, retrying {Module}.{Method}...");
							//Retry the request with the fresh token
							return await GetResponseDynamicWithRetry(Module, Method, Parameters, originRequest, retryCount + 1);
						}

						ModuleShared.Utilities.DefaultLogger.Debug($"Re-authentication failed or not configured for {Module}.{Method}");
					}

					using (var sr = new System.IO.StringReader(responseString))
					using (var reader = new JsonTextReader(sr))
					{
						return (JObject)json.Deserialize(reader);
					}
				}
			}
			catch (System.Threading.Tasks.TaskCanceledException)
			{
				ModuleShared.Utilities.DefaultLogger.Error($"Timed out waiting for response from remote instance at {BaseURI}");
				throw;
			}
			catch (HttpRequestException ex)
			{
				ModuleShared.Utilities.DefaultLogger.Error($"Failure communicating with {BaseURI} - check that the host is available and reachable.");
				ModuleShared.Utilities.DefaultLogger.WriteExceptionDebug(ex);
				throw;
			}
			catch (Exception e)
			{
				ModuleShared.Utilities.DefaultLogger.Error($"Failure parsing API response for {Module}.{Method}");
				ModuleShared.Utilities.DefaultLogger.WriteException(e);
				ModuleShared.Utilities.DefaultLogger.Error((ModuleShared.RawString)responseString);
				throw;
			}
		}


		/// <summary>
		/// Every outbound call goes through this instead of adsClient.SendAsync directly.
		/// When SendOverride is set it is used in place of the shared adsClient.
		/// </summary>
		private static System.Threading.Tasks.Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request)
		{
			return SendOverride != null ? SendOverride(request) : adsClient.SendAsync(request);
		}

		public class API_ADSModule
		{
			private RemoteInstance remote;

			internal API_ADSModule(RemoteInstance remote)
			{
				this.remote = remote;
			}

			public Task<IEnumerable<InstanceManagerPlugin.ApplicationSpec>> GetSupportedApplications()
			{
				return remote.GetResponse<IEnumerable<InstanceManagerPlugin.ApplicationSpec>>("ADSModule", "GetSupportedApplications", new { });
			}

			public Task RefreshRemoteConfigStores()
			{
				return remote.GetResponse<IEnumerable<InstanceManagerPlugin.ApplicationSpec>>("ADSModule", "RefreshRemoteConfigStores", new { });
			}

			public Task<IEnumerable<InstanceManagerPlugin.InstanceSummary>> GetInstances()
			{
				return remote.GetResponse<IEnumerable<InstanceManagerPlugin.InstanceSummary>>("ADSModule", "GetInstances", new { });
			}

			public Task<InstanceManagerPlugin.InstanceSummary> GetGroup(Guid GroupId)
			{
				return remote.GetResponse<InstanceManagerPlugin.InstanceSummary>("ADSModule", "GetGroup", new { GroupId });
			}

			public Task<IEnumerable<InstanceManagerPlugin.InstanceSummary>> GetLocalInstances()
			{
				return remote.GetResponse<IEnumerable<InstanceManagerPlugin.InstanceSummary>>("ADSModule", "GetLocalInstances", new { });
			}

			public Task<IEnumerable<InstanceManagerPlugin.InstanceStatus>> GetInstanceStatuses()
			{
				return remote.GetResponse<IEnumerable<InstanceManagerPlugin.InstanceStatus>>("ADSModule", "GetInstanceStatuses", new { });
			}

			public async Task<JToken> GetProvisionFitness()
			{
				return await remote.GetResponseDynamic("ADSModule", "GetProvisionFitness", new { });
			}

			public Task<ModuleShared.ActionResult> AttachADS(string Friendly, bool IsHTTPS, string Host, int Port, Guid InstanceID)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "AttachADS", new { Friendly, IsHTTPS, Host, Port, InstanceID });
			}

			public Task<ModuleShared.ActionResult> AttachADSWithPairingCode(string PairingCode, string Friendly, bool IsHTTPS, string Host, int Port, Guid InstanceID)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "AttachADSWithPairingCode", new { PairingCode, Friendly, IsHTTPS, Host, Port, InstanceID });
			}

			public Task<InstanceManagerPlugin.RemoteTargetInfo> GetTargetInfo()
			{
				return remote.GetResponse<InstanceManagerPlugin.RemoteTargetInfo>("ADSModule", "GetTargetInfo", new { });
			}

			public Task<Dictionary<string, string>> GetInstanceLiveSettings(Guid instanceId)
			{
				return remote.GetResponse<Dictionary<string, string>>("ADSModule", "GetInstanceLiveSettings", new { instanceId });
			}

			public Task<ModuleShared.ActionResult> DetachTarget(Guid Id)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "DetachTarget", new { Id });
			}

			public Task<ModuleShared.ActionResult> ConvertToManaged(string InstanceName)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "ConvertToManaged", new { InstanceName });
			}

			public Task<IEnumerable<InstanceManagerPlugin.PortUsage>> GetInstanceNetworkInfo(string InstanceName)
			{
				return remote.GetResponse<IEnumerable<InstanceManagerPlugin.PortUsage>>("ADSModule", "GetInstanceNetworkInfo", new { InstanceName });
			}

			public Task<ModuleShared.ActionResult> CreateInstance(Guid TargetADSInstance, Guid NewInstanceId, string Module, string InstanceName, string FriendlyName, string IPBinding, int PortNumber, string AdminUsername, string AdminPassword, Dictionary<string, string> ProvisionSettings, bool AutoConfigure, InstanceManagerPlugin.PostCreateAppActions PostCreate, bool StartOnBoot, string DisplayImageSource)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "CreateInstance", new { TargetADSInstance, NewInstanceId, Module, InstanceName, FriendlyName, IPBinding, PortNumber, AdminUsername, AdminPassword, ProvisionSettings, AutoConfigure, PostCreate, StartOnBoot, DisplayImageSource });
			}

			public Task<ModuleShared.RunningTask> CreateLocalInstance(InstanceManagerPlugin.LocalAMPInstance Instance, InstanceManagerPlugin.PostCreateAppActions PostCreate = InstanceManagerPlugin.PostCreateAppActions.DoNothing)
			{
				return remote.GetResponse<ModuleShared.RunningTask>("ADSModule", "CreateLocalInstance", new { Instance, PostCreate });
			}

			public Task<ModuleShared.ActionResult> SetInstanceConfig(string InstanceName, string SettingNode, string Value)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "SetInstanceConfig", new { InstanceName, SettingNode, Value });
			}

			public Task<ModuleShared.ActionResult> HandoutInstanceConfigs(string ForModule, string SettingNode, List<string> Values)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "HandoutInstanceConfigs", new { ForModule, SettingNode, Values });
			}

			public Task<IEnumerable<ModuleShared.ProvisionSettingInfo>> GetProvisionArguments(string ModuleName)
			{
				return remote.GetResponse<IEnumerable<ModuleShared.ProvisionSettingInfo>>("ADSModule", "GetProvisionArguments", new { ModuleName });
			}

			public Task<ModuleShared.ActionResult> TestADSLoginDetails(string url, string username, string password, string twoFactorToken)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "TestADSLoginDetails", new { url, username, password, twoFactorToken });
			}

			public Task<ModuleShared.ActionResult> RegisterTarget(string controllerUrl, string myUrl, string username, string password, string friendlyName)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "RegisterTarget", new { controllerUrl, myUrl, username, password, friendlyName });
			}

			public Task<ModuleShared.ActionResult> SetInstanceSuspended(string InstanceName, bool Suspended, string SuspendReason = null)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "SetInstanceSuspended", new { InstanceName, Suspended, SuspendReason });
			}

			public Task<ModuleShared.ActionResult> SetInstanceNetworkInfo(Guid InstanceId, Dictionary<string, int> PortMappings, string ApplicationIP = null, bool mustStop = false, string AdvertisedAddress = null, bool AdvertisedAddressIncludesPort = true)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "SetInstanceNetworkInfo", new { InstanceId, PortMappings, ApplicationIP, mustStop, AdvertisedAddress, AdvertisedAddressIncludesPort });
			}

			public Task<ModuleShared.ActionResult> ModifyCustomFirewallRule(Guid instanceId, int PortNumber, int Range, ModuleShared.PortProtocol Protocol, string Description, bool Open)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "ModifyCustomFirewallRule", new { instanceId, PortNumber, Range, Protocol, Description, Open });
			}

			public Task<ModuleShared.RunningTask> UpgradeInstance(string InstanceName, bool RestartIfRunning = true)
			{
				return remote.GetResponse<ModuleShared.RunningTask>("ADSModule", "UpgradeInstance", new { InstanceName, RestartIfRunning });
			}

			public Task<ModuleShared.ActionResult> ReactivateInstance(Guid InstanceId)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "ReactivateInstance", new { InstanceId });
			}

			public Task<ModuleShared.ActionResult> StartAllInstances()
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "StartAllInstances", new { });
			}

			public Task<ModuleShared.ActionResult> StopAllInstances()
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "StopAllInstances", new { });
			}

			public Task<ModuleShared.RunningTask> UpgradeAllInstances(Guid TargetADSInstance, bool RestartRunning)
			{
				return remote.GetResponse<ModuleShared.RunningTask>("ADSModule", "UpgradeAllInstances", new { TargetADSInstance, RestartRunning });
			}

			public Task<ModuleShared.RunningTask> StartInstance(string InstanceName)
			{
				return remote.GetResponse<ModuleShared.RunningTask>("ADSModule", "StartInstance", new { InstanceName });
			}

			public Task<ModuleShared.ActionResult> RestartInstance(string InstanceName)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "RestartInstance", new { InstanceName });
			}

			public Task<ModuleShared.ActionResult> StopInstance(string InstanceName)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "StopInstance", new { InstanceName });
			}

			public Task<ModuleShared.RunningTask> DeleteInstance(string InstanceName)
			{
				return remote.GetResponse<ModuleShared.RunningTask>("ADSModule", "DeleteInstance", new { InstanceName });
			}

			public Task<ModuleShared.ActionResult> ExtractEverywhere(string SourceArchive)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "ExtractEverywhere", new { SourceArchive });
			}

			public async Task<JToken> Servers(string id, JObject Data)
			{
				return await remote.GetResponseDynamic("ADSModule", "Servers", new { id, Data });
			}

			public Task<ModuleShared.RunningTask> ApplyInstanceConfiguration(Guid InstanceId, Dictionary<string, string> Args, bool RebuildConfiguration)
			{
				return remote.GetResponse<ModuleShared.RunningTask>("ADSModule", "ApplyInstanceConfiguration", new { InstanceId, Args, RebuildConfiguration });
			}

			public async Task<ModuleShared.ActionResult> UpdateInstanceInfo(string InstanceId, string FriendlyName, string Description, bool StartOnBoot, bool Suspended, bool ExcludeFromFirewall, bool RunInContainer, int ContainerMemory, int ContainerSwap, InstanceManagerPlugin.ContainerMemoryPolicy MemoryPolicy, float ContainerMaxCPU, string ContainerCPUSet, string ContainerImage, string WelcomeMessage, string DisplayGroup, Dictionary<string, string> CustomMountBindings, List<string> ExtraContainerPackages, bool IsMultiIPAware)
			{
				return await remote.GetResponse<ModuleShared.ActionResult>("ADSModule", "UpdateInstanceInfo", new { InstanceId, FriendlyName, Description, StartOnBoot, Suspended, ExcludeFromFirewall, RunInContainer, ContainerMemory, ContainerSwap, MemoryPolicy, ContainerMaxCPU, ContainerCPUSet, ContainerImage, WelcomeMessage, DisplayGroup, CustomMountBindings, ExtraContainerPackages, IsMultiIPAware });
			}

			public Task<List<InstanceManagerPlugin.EndpointInfo>> GetApplicationEndpoints(Guid instanceId)
			{
				return remote.GetResponse<List<InstanceManagerPlugin.EndpointInfo>>("ADSModule", "GetApplicationEndpoints", new { instanceId });
			}

			public Task<ModuleShared.RunningTask> CloneInstance(Guid SourceInstanceId, Guid TargetADSInstance, string NewFriendlyName = null, InstanceManagerPlugin.PostCreateAppActions PostCreate = InstanceManagerPlugin.PostCreateAppActions.DoNothing, bool StartOnBoot = false, int TargetDatastore = -1, string LicenceKey = null, string NewInstanceUsername = null, string NewInstancePassword = null, bool DeleteSource = false, bool CopyFiles = false)
			{
				return remote.GetResponse<ModuleShared.RunningTask>("ADSModule", "CloneInstance", new { SourceInstanceId, TargetADSInstance, NewFriendlyName, PostCreate, StartOnBoot, TargetDatastore, LicenceKey, NewInstanceUsername, NewInstancePassword, DeleteSource, CopyFiles });
			}
		}

		public class API_Core
		{
			private RemoteInstance remote;

			internal API_Core(RemoteInstance remote)
			{
				this.remote = remote;
			}

			public Task<IEnumerable<ModuleShared.IAuditLogEntry>> GetAuditLogEntries(DateTime? Before, int Count)
			{
				return remote.GetResponse<IEnumerable<ModuleShared.IAuditLogEntry>>("Core", "GetAuditLogEntries", new { Before, Count });
			}

			public Task<Dictionary<string, IEnumerable<JObject>>> GetSettingsSpec()
			{
				return remote.GetResponse<Dictionary<string, IEnumerable<JObject>>>("Core", "GetSettingsSpec", new { });
			}

			public Task<ModuleShared.ActionResult> RefreshSettingValueList(string Node)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "RefreshSettingValueList", new { Node });
			}

			public Task RefreshSettingsSourceCache()
			{
				return remote.GetResponse<string>("Core", "RefreshSettingsSourceCache", new { });
			}

			public Task<Dictionary<string, string>> GetSettingValues(string SettingNode, bool WithRefresh)
			{
				return remote.GetResponse<Dictionary<string, string>>("Core", "GetSettingValues", new { SettingNode, WithRefresh });
			}

			public Task<List<JObject>> GetProvisionSpec()
			{
				return remote.GetResponse<List<JObject>>("Core", "GetProvisionSpec", new { });
			}

			public async Task<JToken> GetConfig(string node)
			{
				return await remote.GetResponseDynamic("Core", "GetConfig", new { node });
			}

			public Task<IEnumerable<JObject>> GetConfigs(string[] nodes)
			{
				return remote.GetResponse<IEnumerable<JObject>>("Core", "GetConfigs", new { nodes });
			}

			public Task<bool> SetConfigs(Dictionary<string, string> data)
			{
				return remote.GetResponse<bool>("Core", "SetConfigs", new { data });
			}

			public Task<ModuleShared.ActionResult> SetConfig(string node, string value)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "SetConfig", new { node, value });
			}

			public Task<IEnumerable<SylaLor.Authentication.AuthRoleSummary>> GetRoleData()
			{
				return remote.GetResponse<IEnumerable<SylaLor.Authentication.AuthRoleSummary>>("Core", "GetRoleData", new { });
			}

			public Task<SylaLor.Authentication.AuthRoleSummary> GetRole(Guid RoleId)
			{
				return remote.GetResponse<SylaLor.Authentication.AuthRoleSummary>("Core", "GetRole", new { RoleId });
			}

			public Task<string> CreateRole(string Name)
			{
				return remote.GetResponse<string>("Core", "CreateRole", new { Name });
			}

			public Task<ModuleShared.ActionResult> DeleteRole(Guid RoleId)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "DeleteRole", new { RoleId });
			}

			public Task RenameRole(Guid RoleId, string NewName)
			{
				return remote.GetResponse<string>("Core", "RenameRole", new { RoleId, NewName });
			}

			public Task SetAMPRolePermission(Guid RoleId, string PermissionNode, bool? Enabled)
			{
				return remote.GetResponse<string>("Core", "SetAMPRolePermission", new { RoleId, PermissionNode, Enabled });
			}

			public Task<IEnumerable<string>> GetAMPRolePermissions(Guid RoleId)
			{
				return remote.GetResponse<IEnumerable<string>>("Core", "GetAMPRolePermissions", new { RoleId });
			}

			public Task<JObject> GetScheduleData()
			{
				return remote.GetResponse<JObject>("Core", "GetScheduleData", new { });
			}

			public Task<bool> AddEventTrigger(string EventID)
			{
				return remote.GetResponse<bool>("Core", "AddEventTrigger", new { EventID });
			}

			public Task<bool> AddIntervalTrigger(int[] months, int[] days, int[] hours, int[] minutes, string description)
			{
				return remote.GetResponse<bool>("Core", "AddIntervalTrigger", new { months, days, hours, minutes, description });
			}

			public Task<bool> AddTask(Guid TriggerID, string MethodID, Dictionary<string, string> ParameterMapping)
			{
				return remote.GetResponse<bool>("Core", "AddTask", new { TriggerID, MethodID, ParameterMapping });
			}

			public Task<bool> EditTask(Guid TriggerID, Guid TaskID, Dictionary<string, string> ParameterMapping)
			{
				return remote.GetResponse<bool>("Core", "EditTask", new { TriggerID, TaskID, ParameterMapping });
			}

			public Task<bool> DeleteTask(Guid TriggerID, Guid TaskID)
			{
				return remote.GetResponse<bool>("Core", "DeleteTask", new { TriggerID, TaskID });
			}

			public Task<bool> DeleteTrigger(Guid TriggerID)
			{
				return remote.GetResponse<bool>("Core", "DeleteTrigger", new { TriggerID });
			}

			public Task<IEnumerable<JObject>> GetActiveAMPSessions()
			{
				return remote.GetResponse<IEnumerable<JObject>>("Core", "GetActiveAMPSessions", new { });
			}

			public Task<IEnumerable<JObject>> GetAMPUsersSummary()
			{
				return remote.GetResponse<IEnumerable<JObject>>("Core", "GetAMPUsersSummary", new { });
			}

			public Task<SylaLor.Authentication.UserInfo> GetAMPUserInfo(string Username)
			{
				return remote.GetResponse<SylaLor.Authentication.UserInfo>("Core", "GetAMPUserInfo", new { Username });
			}

			public Task<ModuleShared.ActionResult> SetAMPUserRoleMembership(Guid UserId, Guid RoleId, bool IsMember)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "SetAMPUserRoleMembership", new { UserId, RoleId, IsMember });
			}

			public Task<IList<ModuleShared.IPermissionsTreeNode>> GetPermissionsSpec()
			{
				return remote.GetResponse<IList<ModuleShared.IPermissionsTreeNode>>("Core", "GetPermissionsSpec", new { });
			}

			public Task<ModuleShared.ActionResult> CreateUser(string Username)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "CreateUser", new { Username });
			}

			public Task<ModuleShared.ActionResult> DeleteUser(string Username)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "DeleteUser", new { Username });
			}

			public Task<ModuleShared.ActionResult> UpdateUserInfo(string Username, bool Disabled, bool PasswordExpires, bool CannotChangePassword, bool MustChangePassword, string EmailAddress)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "UpdateUserInfo", new { Username, Disabled, PasswordExpires, CannotChangePassword, MustChangePassword, EmailAddress });
			}

			public Task<ModuleShared.ActionResult> UpdateOIDCSub(string Username, string OIDCSub)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "UpdateOIDCSub", new { Username, OIDCSub });
			}

			public Task<ModuleShared.ActionResult> ConvertUserToOIDC(string Username, string OIDCSub)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "ConvertUserToOIDC", new { Username, OIDCSub });
			}

			public Task<ModuleShared.ActionResult> RevertUserFromOIDC(string Username)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "RevertUserFromOIDC", new { Username });
			}

			public Task<ModuleShared.ActionResult> UpdateAccountInfo(string EmailAddress, string TwoFactorPIN)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "UpdateAccountInfo", new { EmailAddress, TwoFactorPIN });
			}

			public Task<ModuleShared.ActionResult<string>> EnableTwoFactor(string Username, string Password)
			{
				return remote.GetResponse<ModuleShared.ActionResult<string>>("Core", "EnableTwoFactor", new { Username, Password });
			}

			public Task<ModuleShared.ActionResult> ConfirmTwoFactorSetup(string Username, string TwoFactorCode)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "ConfirmTwoFactorSetup", new { Username, TwoFactorCode });
			}

			public Task<ModuleShared.ActionResult> DisableTwoFactor(string Password, string TwoFactorCode)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "DisableTwoFactor", new { Password, TwoFactorCode });
			}

			public Task<ModuleShared.ActionResult> ResetUserPassword(string Username, string NewPassword)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "ResetUserPassword", new { Username, NewPassword });
			}

			public Task<ModuleShared.ActionResult> ChangeUserPassword(string Username, string OldPassword, string NewPassword, string TwoFactorPIN)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "ChangeUserPassword", new { Username, OldPassword, NewPassword, TwoFactorPIN });
			}

			public async Task<JToken> GetUpdates()
			{
				return await remote.GetResponseDynamic("Core", "GetUpdates", new { });
			}

			public Task<Guid> GetNewGuid()
			{
				return remote.GetResponse<Guid>("Core", "GetNewGuid", new { });
			}

			public Task<Dictionary<string, string>> GetUserList()
			{
				return remote.GetResponse<Dictionary<string, string>>("Core", "GetUserList", new { });
			}

			public Task<bool> CurrentSessionHasPermission(string PermissionNode)
			{
				return remote.GetResponse<bool>("Core", "CurrentSessionHasPermission", new { PermissionNode });
			}

			public async Task<JToken> GetStatus()
			{
				return await remote.GetResponseDynamic("Core", "GetStatus", new { });
			}

			public Task<ModuleShared.ActionResult> CancelTask(Guid TaskId)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "CancelTask", new { TaskId });
			}

			public Task<ModuleShared.ActionResult> DismissTask(Guid TaskId)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "DismissTask", new { TaskId });
			}

			public async Task<JToken> GetUserInfo(string UID)
			{
				return await remote.GetResponseDynamic("Core", "GetUserInfo", new { UID });
			}

			public Task<ModuleShared.ActionResult> Start()
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "Start", new { });
			}

			public Task Suspend()
			{
				return remote.GetResponse<string>("Core", "Suspend", new { });
			}

			public Task Resume()
			{
				return remote.GetResponse<string>("Core", "Resume", new { });
			}

			public Task Stop()
			{
				return remote.GetResponse<string>("Core", "Stop", new { });
			}

			public Task<ModuleShared.ActionResult> Restart()
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "Restart", new { });
			}

			public Task Kill()
			{
				return remote.GetResponse<string>("Core", "Kill", new { });
			}

			public Task<ModuleShared.ActionResult> Sleep()
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "Sleep", new { });
			}

			public Task<ModuleShared.ActionResult> UpdateApplication()
			{
				return remote.GetResponse<ModuleShared.ActionResult>("Core", "UpdateApplication", new { });
			}

			public Task AcknowledgeAMPUpdate()
			{
				return remote.GetResponse<string>("Core", "AcknowledgeAMPUpdate", new { });
			}

			public Task<JObject> GetModuleInfo()
			{
				return remote.GetResponse<JObject>("Core", "GetModuleInfo", new { });
			}

			public async Task<JToken> GetAPISpec()
			{
				return await remote.GetResponseDynamic("Core", "GetAPISpec", new { });
			}

			public async Task<JToken> GetUserActionsSpec()
			{
				return await remote.GetResponseDynamic("Core", "GetUserActionsSpec", new { });
			}

			public async Task<JToken> Login(string username, string password, string token, bool rememberMe, Microsoft.AspNetCore.Http.HttpRequest originRequest = null)
			{
				return await remote.GetResponseDynamic("Core", "Login", new { username, password, token, rememberMe }, originRequest);
			}

			public Task<string> GetRemoteLoginToken(string Description, bool IsTemporary)
			{
				return remote.GetResponse<string>("Core", "GetRemoteLoginToken", new { Description, IsTemporary });
			}

			public Task SendConsoleMessage(string message)
			{
				return remote.GetResponse<string>("Core", "SendConsoleMessage", new { message });
			}

			public Task UpdateAMPInstance()
			{
				return remote.GetResponse<string>("Core", "UpdateAMPInstance", new { });
			}

			public Task<JObject> GetUpdateInfo()
			{
				return remote.GetResponse<JObject>("Core", "GetUpdateInfo", new { });
			}

			public Task Logout()
			{
				return remote.GetResponse<string>("Core", "Logout", new { });
			}

			public Task RestartAMP()
			{
				return remote.GetResponse<string>("Core", "RestartAMP", new { });
			}

			public Task<Dictionary<string, string>> GetDiagnosticsInfo()
			{
				return remote.GetResponse<Dictionary<string, string>>("Core", "GetDiagnosticsInfo", new { });
			}

			public Task CreateTestTask()
			{
				return remote.GetResponse<string>("Core", "CreateTestTask", new { });
			}

			public Task<string> AsyncTest()
			{
				return remote.GetResponse<string>("Core", "AsyncTest", new { });
			}
		}

		public class API_FileManagerPlugin
		{
			private RemoteInstance remote;

			internal API_FileManagerPlugin(RemoteInstance remote)
			{
				this.remote = remote;
			}

			public Task<ModuleShared.ActionResult> ChangeExclusion(string Path, bool AsDirectory, bool Exclude)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("FileManagerPlugin", "ChangeExclusion", new { Path, AsDirectory, Exclude });
			}

			public Task<ModuleShared.ActionResult> CreateArchive(string PathToArchive)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("FileManagerPlugin", "CreateArchive", new { PathToArchive });
			}

			public Task<ModuleShared.ActionResult> ExtractArchive(string ArchivePath, string DestinationPath)
			{
				return remote.GetResponse<ModuleShared.ActionResult>("FileManagerPlugin", "ExtractArchive", new { ArchivePath, DestinationPath });
			}
		}
	}
}
