/*
 * Checks a cached platform manifest for the newest Stable release and compares it with the running
 * build. The first Stable entry's version, build and release notes link are stored before any
 * comparison. A running version below the stream minimum requests a restart when self-update is
 * possible, and only logs an error otherwise. A newer version, or the same version with a
 * different build id, raises NewVersionAvailable, sets NewVersionWaiting and returns true. Every
 * other path returns false, including an exception and an empty build timestamp.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ModuleShared;
using ModuleShared.PluginFeatures;

namespace SylaLor;

public class UpdateHandler(ILogger log, IPlatformInfo platform) : IAMPUpdateHandler
{

	public bool UpdateDataAvailable { get; private set; }
	public Version LatestVersion { get; private set; }
	public string LatestPatch { get; private set; }
	public Version MinimumVersion { get; private set; }
	public string ReleaseNotesURL { get; set; } = "";
	public bool LatestIsPatchOnly { get; set; }

	public event EventHandler<UpdateAvailableEventArgs> NewVersionAvailable;

	public bool NewVersionWaiting { get; set; }

	public async Task<bool> CheckLatestVersion()
	{
		try
		{
			log.Info("Checking for AMP updates...");

			if (string.IsNullOrWhiteSpace(Build.BuildTimestamp))
			{
				//Development build, skip updates entirely.
				return false;
			}

			VersionManifest manifest = await VersionManifest.GetCachedPlatformManifest(platform.SystemType.ToString(), false);

			if (manifest is null)
			{
				log.Warning("Unable to query version information.");
				return false;
			}

			ReleaseStream selectedStream = manifest.Streams[nameof(AMPReleaseStreams.Stable)];

			ReleaseVersion latestRC = selectedStream.Versions.FirstOrDefault();

			if (latestRC is null)
			{
				log.Warning("No version information available.");
				return false;
			}

			LatestVersion = latestRC.Version;
			LatestPatch = latestRC.LatestBuild;
			ReleaseNotesURL = latestRC.ReleaseNotesURL;

			// This check does not return: after requesting the stop or logging, execution
			// continues to the up-to-date comparison below.
			if (Shared.ApplicationVersion < selectedStream.MinimumVersion)
			{
				if (Core.CanApplySelfUpdate())
				{
					log.Error($"AMP version is below the mandatory minimum ({selectedStream.MinimumVersion}). Shutting down.");
					Core.RequestStop(AMPExitCode.RestartAMP, "Mandatory Update");
				}
				else
				{
					// The system tools can't apply the update, so hold back and let the user know how to fix it.
					log.Error($"AMP version is below the mandatory minimum ({selectedStream.MinimumVersion}) but the AMP system tools are missing or too old to apply it. Update the tools (AMPSetup.msi on Windows, 'sudo getamp update' on Linux) to allow the update to proceed.");
				}
			}

			// Running 2.4.0 against a latest of 2.4.0 with the same build id stops here, and so
			// does running 2.5.0 against 2.4.0. Running 2.4.0 with a different build id continues
			// as a patch.
			if (Shared.ApplicationVersion > LatestVersion || (Shared.ApplicationVersion == LatestVersion && LatestPatch == Build.BuildTimestamp))
			{
				log.Info("AMP is up to date.");
				return false;
			}

			// This is assigned only when an update is found, so on the other paths it keeps the
			// value from an earlier check.
			LatestIsPatchOnly = Shared.ApplicationVersion.Equals(latestRC.Version) && Build.BuildTimestamp != latestRC.LatestBuild;

			log.Info($"A new {(LatestIsPatchOnly ? "patch" : "update")} is available!");

			NewVersionAvailable?.Invoke(this, new(latestRC.Version, latestRC.LatestBuild, latestRC.LatestBuildTimestamp, Shared.ApplicationVersion, Build.BuildTimestamp, Build.BuildDate));

			// The flag is never cleared in this method, so it stays true across later checks that
			// find nothing new.
			NewVersionWaiting = true;

			return true;
		}
		catch (Exception ex)
		{
			log.Error($"Unable to check for updates: {ex.Message}");
			return false;
		}
	}
}
