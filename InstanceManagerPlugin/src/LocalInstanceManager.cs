/*
 * Creates local instances and fetches the release archives they are built from.
 * CreateLocalInstance validates the spec and fills in fields from manager settings. Inside a task
 * it then unpacks the archive through DownloadAndUnpack, builds the deployment arguments for
 * ConfigureAMP, installs a daemon if asked, registers the instance and starts it. Progress is
 * published through CurrentInstance and CurrentStage, and every failure inside the task sets the
 * stage to Failed. EnsureVersionAvailable returns a cached zip or downloads it, one check at a
 * time, with PrefetchFromUpdateInfo feeding it from the manifest; GetReleaseVersionForInstance
 * picks the manifest entry an instance should use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using ModuleShared;
using Newtonsoft.Json;
using SystemUserManagerPlugin;

namespace InstanceManagerPlugin;

public sealed partial class LocalInstanceManager: IInstanceManager, IDisposable
{
	/// <summary>Creates the supplied instance.</summary>
	/// <param name="Spec">A formed instance to serialize and create</param>
	/// <param name="AfterProvision">What to do after provisioning the target instance.</param>
	/// <param name="WithTask">An existing task that this should be part of</param>
	private async Task<ActionResult> CreateLocalInstance(AMPInstanceBase Spec, PostCreateAppActions AfterProvision = PostCreateAppActions.DoNothing, RunningTask WithTask = null, bool SkipCache = false)
	{
		// Only LocalAMPInstance specs are accepted. The pattern variable refers to the same object
		// as Spec, so writes through either name reach the same instance.
		if (Spec is not LocalAMPInstance localInstance)
			return ActionResult.FailureReason($"Local instance manager can only create local instances. (Instance was a {Spec.GetType().Name}");

		// At most one ADS instance is allowed per manager, checked against Instances before any
		// state on the spec is touched.
		if ((Spec.Module == "ADS") && Instances.Any(s => s.Module == "ADS"))
			return ActionResult.FailureReason("You may not create multiple ADS instances within the same OS.");

		localInstance.ReferenceInstanceManager = this;
		localInstance.HasOverlayApplied = UseOverlays;
		// The OR-assignment means ForceDocker can only switch container mode on, never off.
		localInstance.IsContainerInstance |= localInstance.ForceDocker;
		localInstance.UseHostModeNetwork = UseDockerHostNetMode;
		// Each creation gets a fresh random GUID string as its metrics HMAC value.
		localInstance.MetricsPublishingHMAC = Guid.NewGuid().ToString();

		// This check runs after ForceDocker has widened IsContainerInstance, so forced container
		// instances also need a container manager path.
		if (localInstance.IsContainerInstance && string.IsNullOrEmpty(containerManagerPath))
		{
			return ActionResult.FailureReason("This instance either requires or has been configured to use containers, but no container manager (Docker or Podman) was found on the system.", "https://support.example/t/how-do-i-configure-amp-to-use-docker/1957?utm_source=ampmodal&utm_content=docker", "Support Article: Deploying AMP instance into Docker containers");
		}

		if (localInstance.AutoConfigure == true)
		{
			log.Debug("Autoconfiguring instance...");

			// A failed autoconfiguration is returned as-is, before any task exists, so there is
			// nothing to end or clean up.
			ActionResult Autoconfiguration = AutoconfigureInstance(localInstance);

			if (Autoconfiguration.Status == true)
			{
				log.Debug("Autoconfiguration Successful");
			}
			else
			{
				log.Error($"Failed to autoconfigure instance {localInstance.InstanceName}: {Autoconfiguration.Reason}");
				return Autoconfiguration;
			}
		}

		// When the process runs as the machine account, the instance user becomes
		// NetworkServiceAccountName. For example, user "HOST$" on machine "host" matches "HOST"
		// plus "$".
		string newUserAccountName = Environment.UserName == Environment.MachineName.ToUpper() + "$" ? NetworkServiceAccountName : Environment.UserName;
		localInstance.User = newUserAccountName;

		// ADS is exempt from both licence checks. Other modules need a non-blank licence that
		// parses as a GUID.
		if (string.IsNullOrWhiteSpace(localInstance.ProvisionLicence) && localInstance.Module != "ADS")
			return ActionResult.FailureReason("No licence was specified.");

		if (!Guid.TryParse(localInstance.ProvisionLicence, out _) && localInstance.Module != "ADS")
			return ActionResult.FailureReason("Specified licence isn't a valid GUID.");
		
		localInstance.ReferenceInstanceManager = this;

		// Name uniqueness is case-insensitive, so "Server01" clashes with an existing "server01".
		if (_LocalInstances.Exists(i => i.InstanceName.Equals(localInstance.InstanceName, StringComparison.InvariantCultureIgnoreCase)))
			return ActionResult.FailureReason("Another AMP instance already exists with this name.");

		if (!AMPInstanceBase.InstanceNameRules().IsMatch(localInstance.InstanceName))
			return ActionResult.FailureReason($"The specified instance name '{localInstance.InstanceName}' is invalid. It must start with a letter, and contain only letters, numbers, dashes and underscores.");

		// InstanceBindingValid reports the clashing instance through conflict, which is used only
		// to build the message.
		if (!InstanceBindingValid(localInstance, out AMPInstanceBase conflict))
			return ActionResult.FailureReason($"The IP address and port combination is already in use by another instance. ({conflict.InstanceName} is using port {conflict.Port} on {conflict.IP}");

		// The address string must exactly match a key of the dictionary returned by
		// SelectionSources.IPSelectionSourcev6.
		if (!IPAddressIsUsable(localInstance.IP))
			return ActionResult.FailureReason($"The specified IP address ({localInstance.IP}) could not be found on this machine. Please check that it shows up when you run {(OperatingSystem.IsWindows() ? "ipconfig" : "ip addr")}.");

		CurrentInstance = localInstance;
		CurrentStage = CreateInstanceStage.CreateEnvironment;
		// DaemonOSSupport is a flags value, and HasFlag requires every bit of the current OS value
		// to be set in it.
		if (localInstance.Daemon && !DaemonOSSupport.HasFlag(OS))
			return ActionResult.FailureReason("Daemon creation is not supported on the current platform.");

		// BeforeCreateInstance subscribers see the validated instance before its path, files or
		// configuration exist.
		BeforeCreateInstance?.Invoke(this, new InstanceEventArgs(localInstance));

		audit.AddAuditLogEntry(IMAuditEvents.CreateInstance, $"Creating instance {localInstance.InstanceName} using {localInstance.Module} module on port {localInstance.Port}.");

		// A caller-supplied task is reused so creation can be one step of a larger task. Either
		// way, that task is ended here on success and on every failure inside the try.
		RunningTask t = WithTask ?? tasks.CreateTask("Creating Instance", localInstance.FriendlyName + " using " + localInstance.Module);

		// An empty path is replaced with GetDefaultPath; a non-empty path is kept unchanged.
		localInstance.Path = string.IsNullOrEmpty(localInstance.Path) ? GetDefaultPath(localInstance) : localInstance.Path;

		// A refused argument fails the stage and ends the task, as every later failure does.
		ActionResult Fail(string reason)
		{
			CurrentStage = CreateInstanceStage.Failed;
			t.End(TaskState.Failed, reason);
			return ActionResult.FailureReason(reason);
		}

		// Any exception thrown after this point becomes a failed stage, a failed task and a
		// failure result in the catch at the end.
		try
		{
			// The deployment argument dictionary may be null; it is created before any keys are
			// read or written.
			Spec.DeploymentArgs ??= [];

			if (localInstance.IsContainerInstance)
			{
				// Container arguments are parsed with the current culture's number format, so
				// "1.5" CPUs becomes 1.5f. An unparsable value fails creation through Fail.
				if(localInstance.DeploymentArgs.TryGetValue("$$ContainerCPUs", out string cpusStr))
				{
					if(!float.TryParse(cpusStr, out float cpus))
					{
						return Fail($"$$ContainerCPUs value {cpusStr} is not a valid float");
					}

					localInstance.ContainerCPUs = cpus;
					log.Debug($"Container CPUs set to {cpus}");
				}

				if(localInstance.DeploymentArgs.TryGetValue("$$ContainerMemoryMB", out string memStr))
				{
					if(!int.TryParse(memStr, out int mem))
					{
						return Fail($"$$ContainerMemoryMB value {memStr} is not a valid int");
					}

					// A memory limit also forces the policy to Restrict, both on the instance and
					// in the arguments. An explicit $$ContainerMemoryPolicy is read afterwards, so
					// it takes precedence.
					localInstance.ContainerMemoryMB = mem;
					localInstance.ContainerMemoryPolicy = ContainerMemoryPolicy.Restrict;
					localInstance.DeploymentArgs["$$ContainerMemoryPolicy"] = "Restrict";
					log.Debug($"Container Memory set to {mem}MB");
				}

				if(localInstance.DeploymentArgs.TryGetValue("$$ContainerSwapMB", out string swapStr))
				{
					if(!int.TryParse(swapStr, out int swap))
					{
						return Fail($"$$ContainerSwapMB value {swapStr} is not a valid int");
					}

					localInstance.ContainerSwapMB = swap;
					log.Debug($"Container Swap set to {swap}MB");
				}

				if(localInstance.DeploymentArgs.TryGetValue("$$ContainerMemoryPolicy", out string memPolicyStr))
				{
					// Policy names are matched case-insensitively, so "restrict" is accepted.
					if(!Enum.TryParse(memPolicyStr, true, out ContainerMemoryPolicy memoryPolicy))
					{
						return Fail($"$$ContainerMemoryPolicy value {memPolicyStr} is not a valid memory policy");
					}

					localInstance.ContainerMemoryPolicy = memoryPolicy;
					log.Debug($"Container Memory Policy set to {localInstance.ContainerMemoryPolicy}");
				}
			}
			else if (localInstance.DeploymentArgs.ContainsKey("$$ContainerCPUs") ||
					localInstance.DeploymentArgs.ContainsKey("$$ContainerMemoryMB") ||
					localInstance.DeploymentArgs.ContainsKey("$$ContainerSwapMB") ||
					localInstance.DeploymentArgs.ContainsKey("$$ContainerMemoryPolicy"))
			{
				// Container arguments on a non-container instance are only logged, and creation
				// continues.
				log.Warning("This instance is not a container instance, but container deployment arguments were specified.");
			}

			// set up instance folder
			if (localInstance.IsSharedInstance)
			{
				// Shared instances only get their directory created; no archive is downloaded or
				// unpacked.
				Directory.CreateDirectory(localInstance.Path);
			}
			else if (!DryRun)
			{
				// Download
				ActionResult dlResult = await DownloadAndUnpack(localInstance, SkipCache).ConfigureAwait(false);
				if (!dlResult.Status)
				{
					CurrentStage = CreateInstanceStage.Failed;
					t.End(TaskState.Failed, "The core archive failed to download or unpack: " + dlResult.Reason);
					return ActionResult.FailureReason($"The core archive failed to download or unpack: {dlResult.Reason}");
				}
			}

			// configure instance
			CurrentStage = CreateInstanceStage.ConfigureAMP;

			// The instance ID, name and friendly name overwrite whatever BuildBaseDeployArgs put
			// under those keys.
			Dictionary<string, string> BaseDeployArgs = BuildBaseDeployArgs(localInstance);
			BaseDeployArgs["Core.AMP.InstanceID"] = localInstance.InstanceID.ToString();
			BaseDeployArgs["Core.AMP.InstanceName"] = localInstance.InstanceName;
			BaseDeployArgs["Core.AMP.FriendlyName"] = localInstance.FriendlyName;

			// Use the instance manager's default advertised address for this creation, if one is set.
			if (!string.IsNullOrEmpty(DefaultAdvertisedAddress))
				localInstance.DeploymentArgs["Core.AMP.AdvertisedAddress"] = DefaultAdvertisedAddress;

			// This key is always set to "true", whether or not an advertised address was set
			// above.
			localInstance.DeploymentArgs["Core.AMP.AdvertisedAddressIncludesPort"] = "true";

			if (!string.IsNullOrEmpty(localInstance.ProvisionUsername))
			{
				// TryAdd keeps any username BuildBaseDeployArgs already supplied, whereas the
				// licence below always overwrites.
				BaseDeployArgs.TryAdd("Core.Login.Username", localInstance.ProvisionUsername);
			}

			if (!string.IsNullOrEmpty(localInstance.ProvisionLicence))
			{
				BaseDeployArgs["Core.AMP.LicenceKey"] = localInstance.ProvisionLicence;
			}

			if (localInstance.Module == "GenericModule")
			{
				// Keys such as "GenericModule.App.AppSettings.$Foo" become entry "Foo" of one
				// settings map. Entries from the existing JSON value fill in only the names not
				// given individually. For example, existing {"A":"1","B":"2"} plus "$B"="3" gives
				// {"A":"1","B":"3"}. The map is then stored back as JSON and the individual keys
				// are removed.
				var appSettings = localInstance.DeploymentArgs
					.Where((kvp) => kvp.Key.StartsWith("GenericModule.App.AppSettings.$"))
					.ToDictionary((kvp) => kvp.Key.Substring("GenericModule.App.AppSettings.$".Length), (kvp) => kvp.Value);

				Dictionary<string, string> existingAppSettings = null;

				// Spec.DeploymentArgs and localInstance.DeploymentArgs are the same dictionary at
				// this point.
				if (Spec.DeploymentArgs.TryGetValue("GenericModule.App.AppSettings", out string existingSettings))
				{
					try
					{
						existingAppSettings = JsonConvert.DeserializeObject<Dictionary<string, string>>(existingSettings);
					}
					catch (Exception ex)
					{
						log.WriteException(ex);
						// Malformed existing JSON fails creation rather than being replaced.
						return Fail($"Failed to parse existing app settings: {ex.Message}");
					}
				}
				else
				{
					existingAppSettings = [];
				}

				foreach (var kvp in existingAppSettings)
				{
					if (!appSettings.ContainsKey(kvp.Key))
						appSettings.Add(kvp.Key, kvp.Value);
				}

				Spec.DeploymentArgs["GenericModule.App.AppSettings"] = JsonConvert.SerializeObject(appSettings);

				foreach (string key in appSettings.Keys)
				{
					localInstance.DeploymentArgs.Remove("GenericModule.App.AppSettings.$" + key);
				}
			}

			// In a dry run ConfigureAMP is not called and success is assumed.
			var Result = DryRun ? ActionResult.Success : await ConfigureAMP(
				localInstance,
				BaseDeployArgs,
				localInstance.DeploymentArgs
			);

			IEnumerable<ProvisionSettingInfo> ProvisionArgs = Spec.GetAllProvisionArgs();

			// The stored arguments are trimmed to keys matching a provisioning setting node, keys
			// containing ".Meta.", and the two advertised-address keys. Together with clearing the
			// licence, this keeps one-off values off the saved instance. It happens before the
			// configuration result is checked, so a failed configuration also trims them.
			localInstance.DeploymentArgs = new Dictionary<string, string>(localInstance.DeploymentArgs.Where(s => ProvisionArgs.Any(n => n.Node == s.Key)
				|| s.Key.Contains(".Meta.")
				|| s.Key == "Core.AMP.AdvertisedAddress"
				|| s.Key == "Core.AMP.AdvertisedAddressIncludesPort").ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
			localInstance.ProvisionLicence = null;

			if (!Result.Status)
			{
				log.Error($"Configuration Failed: {Result.Reason}");
				CurrentStage = CreateInstanceStage.Failed;
				t.End(TaskState.Failed, Result.Reason);
				return Result;
			}

			if (localInstance.Daemon)
			{
				CurrentStage = CreateInstanceStage.InstallDaemon;
				// The daemon is installed only after configuration succeeded. A failure here
				// returns before the instance is registered.
				ActionResult DaemonResult = InstallDaemon(localInstance);

				if (!DaemonResult.Status)
				{
					log.Error((RawString)DaemonResult.Reason);
					CurrentStage = CreateInstanceStage.Failed;
					t.End(TaskState.Failed, DaemonResult.Reason);
					return DaemonResult;
				}
			}

			// The instance is registered before StartInstance runs, and StartInstance is given
			// only its ID.
			AddCreatedInstance(localInstance);

			log.Debug($"Post create actions: {AfterProvision} ({(int)(AfterProvision)})");

			// Live container state is queried while waiting for the new instance to exit and
			// start, then the previous caching preference is restored, also after an exception.
			var oldPreferCache = PreferCachedDockerRunningInfo;
			// WaitForInstanceToExit completes before StartInstance is called, and both run only
			// outside a dry run.
			PreferCachedDockerRunningInfo = false;
			try
			{
				if (!DryRun)
				{
					if (localInstance.IsContainerInstance)
					{
						// Wait a few seconds after Docker exits before fetching status.
						// Not ideal, but "docker inspect" indicates that the container
						// is still running, until the app exits.
						await Task.Delay(5000);
					}

					await WaitForInstanceToExit(localInstance);

					await StartInstance(localInstance.InstanceID);
				}
			}
			finally
			{
				PreferCachedDockerRunningInfo = oldPreferCache;
			}
			CurrentStage = CreateInstanceStage.Finished;

			// AfterCreateInstance fires only after a full success, once the start request has
			// completed.
			AfterCreateInstance?.Invoke(this, new InstanceEventArgs(localInstance));

			t.End(TaskState.Completed);
			return ActionResult.Success;
		}
		catch (Exception ex)
		{
			log.Error("Configuration failed");
			log.WriteException(ex);
			CurrentStage = CreateInstanceStage.Failed;
			t.End(TaskState.Failed, ex.Message);
			return ActionResult.FailureReason(ex.Message);
		}
	}

	/// <summary>
	/// An address is usable only if it exactly matches a key of the IPv6 selection source
	/// dictionary.
	/// </summary>
	private static bool IPAddressIsUsable(string IP) => SelectionSources.IPSelectionSourcev6().ContainsKey(IP);

	[SupportedOSPlatform("windows")]
	private static bool GrantAccess(string fullPath, FileSystemRights rights)
	{
		var dInfo = new FileInfo(fullPath);
		var dSecurity = dInfo.GetAccessControl();
		var accessRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), rights, AccessControlType.Allow);

		dSecurity.AddAccessRule(accessRule);

		dInfo.SetAccessControl(dSecurity);
		return true;
	}

	/// <summary>
	/// The relative path starts with "/", so it replaces any path in ManifestURL and keeps only its
	/// scheme and host. For stream S, build B and platform P, the result is "/AMP/S/B/AMP_P.zip" on
	/// that host.
	/// </summary>
	public static string GetUrlForRelease(ReleaseVersion release, AMPReleaseStreams stream) =>
		new Uri(new Uri(VersionManifest.ManifestURL), $"/AMP/{stream}/{release.LatestBuild}/AMP_{release.Platform}.zip").ToString();
	/// <summary>
	/// Mirrors the URL layout under VersionsStorePath as stream, build, then zip name.
	/// EnsureVersionAvailable uses this path to detect an existing download.
	/// </summary>
	public string GetLocalPathForRelease(ReleaseVersion release, AMPReleaseStreams stream) =>
		Path.Combine(VersionsStorePath, stream.ToString(), release.LatestBuild.ToString(), $"AMP_{release.Platform}.zip");

	public async Task<ActionResult> PrefetchFromUpdateInfo(ModuleShared.PluginFeatures.UpdateAvailableEventArgs updateInfo, AMPReleaseStreams stream)
	{
		// The manifest is fetched with its cache bypassed.
		VersionManifest manifest = await GetManifest(true);

		if (manifest is null)
			return ActionResult.FailureReason("Failed to get manifest data");

		// A missing stream yields the default key/value pair, whose Value is null.
		ReleaseStream streamInfo = manifest.Streams.FirstOrDefault(s => s.Key == stream.ToString()).Value;

		if (streamInfo is null)
			return ActionResult.FailureReason($"The requested release stream ({stream}) is not included in the update manifest.");

		// The version must match exactly. The prefetch keeps any cached archive and labels its
		// task as a prefetch.
		ReleaseVersion releaseInfo = streamInfo.Versions.FirstOrDefault(v => v.Version == updateInfo.NewVersion);

		if (releaseInfo is null)
			return ActionResult.FailureReason($"The requested version ({updateInfo.NewVersion}) is not included in the update manifest for stream ({stream}).");

		return await EnsureVersionAvailable(releaseInfo, stream, false, true);
	}

	private async Task<ActionResult<string>> EnsureVersionAvailable(ReleaseVersion release, AMPReleaseStreams stream, bool skipCache = false, bool isPrefetch = false)
	{
		// Only one version check or download runs at a time. Every return path below must release
		// the semaphore, including a cancellation during the retry delay.
		await NoConcurrentVersionChecks.WaitAsync();
		string targetPath = GetLocalPathForRelease(release, stream);
		log.Debug($"Target path: {targetPath}");

		// An existing archive is returned at once unless skipCache is set; in that case it is
		// deleted and downloaded again.
		if (File.Exists(targetPath) && !skipCache)
		{
			NoConcurrentVersionChecks.Release();
			return ActionResult<string>.Success(targetPath);
		}
		
		if(File.Exists(targetPath) && skipCache)
		{
			File.Delete(targetPath);
		}
		
		Directory.CreateDirectory(Path.GetDirectoryName(targetPath));

		string downloadUrl = GetUrlForRelease(release, stream);

		using CancellationTokenSource cts = new();

		log.Info($"Downloading AMP from {downloadUrl}...");

		RunningTask t = tasks.CreateTask(isPrefetch ? "Prefetching AMP Update" : "Downloading AMP", $"Downloading update v{release} ({stream})", true, false);

		// Cancelling the task cancels the download token and deletes any partially written file.
		t.OnCancel += (s, e) =>
		{
			cts.Cancel();
			// Just in case the file exists but is incomplete - wouldn't be valid and usable
			if (File.Exists(targetPath))
			{
				File.Delete(targetPath);
			}
		};

		if (PrintDownloadProgressToConsole)
		{
			WriteDownloadProgress(t);
		}

		// The loop makes at most five downloads with a 5-second wait between them. For example, if
		// all fail, attempts goes 2, 3, 4, 5 with a wait each time; after the fifth failure it
		// becomes 6 and the loop exits without waiting.
		int attempts = 1;
		bool success;

		do
		{
			try
			{
				success = await Utilities.DownloadFileWithProgressAsync(downloadUrl, targetPath, t, cancelToken: cts.Token).ConfigureAwait(false);

				if (t.State == TaskState.Failed)
				{
					log.Error(t.Reason);
				}
				
				// An empty file is deleted and thrown as an error, which the catch below treats as
				// a failed attempt. A missing file makes Length throw and is handled the same way.
				FileInfo fi = new(targetPath);
				if (fi.Length == 0)
				{
					log.Error("Downloaded archive is empty! Please check your network connection.");
					File.Delete(targetPath);
					throw new InvalidDataException($"{targetPath} is an empty file.");
				}
			}
			catch
			{
				// If this is a user cancellation, we want it to be immediate.
				if (cts.Token.IsCancellationRequested)
				{
					log.Warning("Download cancelled.");
					NoConcurrentVersionChecks.Release();
					return ActionResult<string>.FailureReason("Download cancelled by user.");
				}

				success = false;
			}

			// No retry is announced or waited for after the last attempt.
			if (!success && ++attempts <= 5)
			{
				log.Warning($"Download failed, retrying (attempt {attempts} of {5})...");
				try
				{
					await Task.Delay(5000, cts.Token);
				}
				catch (OperationCanceledException)
				{
					log.Warning("Download cancelled.");
					NoConcurrentVersionChecks.Release();
					return ActionResult<string>.FailureReason("Download cancelled by user.");
				}
			}
		} while (!success && attempts <= 5);

		// The semaphore is released before the permission update, so that step runs outside the
		// lock.
		NoConcurrentVersionChecks.Release();

		if (!success)
		{
			log.Error($"AMP failed to download {5} times, giving up.");
			return ActionResult <string>.FailureReason($"AMP failed to download {5} times, giving up.");
		}

		log.Info("Complete");

		if (OperatingSystem.IsWindows())
		{
			UpdateWindowsAccessPermissions(targetPath);
		}

		// The path string is converted to the ActionResult<string> return type.
		return targetPath;
	}

	/// <summary>
	/// The manifest is requested for the platform's system type name and is cached unless
	/// ignoreCache is set.
	/// </summary>
	private Task<VersionManifest> GetManifest(bool ignoreCache = false) => VersionManifest.GetCachedPlatformManifest(Platform.SystemType.ToString(), ignoreCache);

	private async Task<ReleaseVersion> GetReleaseVersionForInstance(AMPInstanceBase instance)
	{
		VersionManifest manifest = await GetManifest();

		if (manifest is null)
			return null;

		// A missing manifest or an unknown stream name yields null.
		if (!manifest.Streams.TryGetValue(instance.ReleaseStream.ToString(), out ReleaseStream stream))
			return null;

		if (instance.MatchVersion == true)
		{
			// Try to figure out the matching version for the instance.

			// ADS will tell us what our version is. This is default behaviour if no ADS instance is present.
			AMPInstanceBase adsInstance = Instances.FirstOrDefault(i => i.Module == "ADS");

			// instinfo, when present, takes precedence over the ADS instance's values. Both a
			// version and a build number must be found, or the lookup gives up.
			System.Version useMatchVersionNo = instinfo?.AMPVersion ?? adsInstance?.AMPVersion;
			string useMatchBuildNo = instinfo?.AMPBuild ?? adsInstance?.AMPBuild;

			if (useMatchVersionNo == null || useMatchBuildNo == null)
			{
				log.Error($"Match Version is turned on for {instance.InstanceName} but no ADS instance is available to check the version of. Bailing out.");
				return null;
			}

			// First check if the preferred version is in the manifest for the desired platform
			var preferredVersion = stream.Versions.Find(v => v.Platform == Platform.SystemType.ToString() && v.Version == useMatchVersionNo);

			if (preferredVersion is null)
			{
				// Exact version wasn't found in the manifest. Try again, comparing done Major.Minor.Patch.
				return stream.Versions.Find(v => v.Platform == Platform.SystemType.ToString() && v.Version.ToString(3) == useMatchVersionNo.ToString(3));
			}

			// Next, check if the build requested is included in the list of builds for this version. If not, use latest
			var build = preferredVersion.Builds.Find(b => b.BuildNumber == useMatchBuildNo);
			// An unknown build number falls back to the last build in the list.
			build ??= preferredVersion.Builds.LastOrDefault();

			if (build is null)
			{
				return null;
			}

			// LatestBuild is overwritten on the manifest entry itself, so GetUrlForRelease and
			// GetLocalPathForRelease then use the chosen build.
			preferredVersion.LatestBuild = build.BuildNumber;

			log.Debug($"Version: {preferredVersion.Version}");
			log.Debug($"Build: {preferredVersion.LatestBuild}");
			log.Debug($"Platform: {preferredVersion.Platform}");

			return preferredVersion;
		}

		// Without version matching, the instance's own AMPVersion must match exactly, and the
		// platform is not compared.
		return stream.Versions.Find(v => v.Version == instance.AMPVersion);
	}
}
