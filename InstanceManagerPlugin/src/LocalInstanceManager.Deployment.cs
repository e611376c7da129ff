/*
 * Downloads, checks and unpacks a release archive into a local instance's folder, then adds
 * overlays and generic-module config files on top. It can also compare installed files against the
 * cached archive, and it reports whether instances are running. DownloadAndUnpack drives the whole
 * sequence: resolve the stream and version, look up the release, check template minimums, fetch
 * the archive, test it, call UnpackArchive (which ends with CleanupRenamedFiles), then
 * ApplyOverlays and ApplySpecGenericConfig. Running-state checks depend on the kind of instance:
 * containers use the shared RunningDockerInstances snapshot, Windows daemons query WMI, and
 * everything else looks for a process.
 */
using LocalInstance = InstanceManagerPlugin.LocalInstanceManager;
using ModuleShared;

using Newtonsoft.Json;


using System.IO.Compression;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;

// Suppress CA1416 for all the various Windows only methods we only call on Windows.
#pragma warning disable CA1416

namespace InstanceManagerPlugin
{
	public sealed partial class LocalInstanceManager : IInstanceManager, IDisposable
	{
		/// <summary>
		/// Expected problems come back as failure results rather than exceptions. CurrentStage
		/// moves from DownloadAMP to UnpackAMP so observers can follow progress. The finally block
		/// removes Spec.Path if it is still empty, so a failure before any files were written
		/// leaves no stray folder.
		/// </summary>
		private async Task<ActionResult> DownloadAndUnpack(LocalAMPInstance Spec, bool SkipCache = false)
		{
			ArgumentNullException.ThrowIfNull(Spec, nameof(Spec));

			try
			{
				// The folder is created up front so the unpack has a target; if it stays empty,
				// the finally block deletes it again.
				Directory.CreateDirectory(Spec.Path);

				CurrentStage = CreateInstanceStage.DownloadAMP;

				// None means unset, so the manager-wide default is used for both the release
				// lookup and the cache path.
				if (Spec.ReleaseStream == AMPReleaseStreams.None)
					Spec.ReleaseStream = DefaultReleaseStream;

				// Version matching pins a non-ADS instance to the ADS instance's stream and to the
				// version from instinfo, or else from the ADS instance. With no ADS instance, the
				// stream falls back to the default and the version may be null. SkipCache is
				// forced off here, so a matched version may reuse the cached archive.
				if (Spec.MatchVersion && Spec.Module != "ADS")
				{
					AMPInstanceBase adsInstance = Instances.FirstOrDefault(i => i.Module == "ADS");

					Version targetVersion = instinfo?.AMPVersion ?? adsInstance?.AMPVersion;
					SkipCache = false;
					Spec.ReleaseStream = adsInstance?.ReleaseStream ?? DefaultReleaseStream;
					Spec.AMPVersion = targetVersion;
				}
				else
				{
					// Only this branch calls UpdateInstanceVersion; the matched branch above sets
					// AMPVersion itself.
					await UpdateInstanceVersion(Spec);
				}

				ReleaseVersion releaseVersion = await GetReleaseVersionForInstance(Spec);

				// Null means no release exists for this stream and version pair; the message
				// quotes both.
				if (releaseVersion is null)
				{
					return ActionResult.FailureReason($"Failed to find a release matching the specified version: {Spec.ReleaseStream}/{Spec.AMPVersion} - This version may no longer be available to download, you should update to a newer version.");
				}

				if (Spec.Module == "GenericModule")
				{
					Version adsVersion = Instances.FirstOrDefault(i => i.Module == "ADS")?.AMPVersion ?? new Version("0.0.0.0");
					Version instVersion = Spec.AMPVersion ?? new Version("0.0.0.0");
					Version minVersion = new Version(Spec.DeploymentArgs.ValueOrDefault("GenericModule.Meta.MinAMPVersion", "0.0.0.0")) ?? new Version("0.0.0.0");

					if (adsVersion < minVersion)
					{
						return ActionResult.FailureReason($"The ADS version {adsVersion} is lower than the minimum version of {minVersion} for this template");
					}
					else if (instVersion < minVersion)
					{
						return ActionResult.FailureReason($"The instance version {instVersion} is lower than the minimum version of {minVersion} for this template");
					}
				}

				// Result holds the local archive path, which is used below for opening and
				// deleting. SkipCache is passed through so a caller can force a fresh download.
				ActionResult<string> downloadResult = await EnsureVersionAvailable(releaseVersion, Spec.ReleaseStream, SkipCache);

				if (!downloadResult.Status)
				{
					return ActionResult.FailureReason($"Failed to download AMP: {downloadResult.Reason}");
				}

				// Opening the zip reads its central directory, so a truncated or non-zip file
				// throws here. Both failure outcomes delete the cached file, so the next attempt
				// downloads again instead of hitting the same bad copy.
				try
				{
					using ZipArchive dljsonArchive = ZipFile.OpenRead(downloadResult.Result);
					if (dljsonArchive.Entries.Count == 0)
					{
						File.Delete(downloadResult.Result);
						return ActionResult.FailureReason("The downloaded AMP archive is empty or corrupt. It has been deleted so the next attempt will re-download it.");
					}
				}
				catch (Exception ex)
				{
					log.Error($"The downloaded AMP archive failed integrity check: {ex.Message}");
					try { File.Delete(downloadResult.Result); } catch { }
					return ActionResult.FailureReason($"The downloaded AMP archive is corrupt and has been deleted ({ex.Message}). Please try again.");
				}

				CurrentStage = CreateInstanceStage.UnpackAMP;

				// We cannot unpack a shared instance.
				if (!Spec.IsSharedInstance)
				{
					ActionResult unpackResult = await UnpackArchive(Spec, downloadResult.Result);

					if (!unpackResult.Status)
					{
						log.Error(unpackResult.Reason);
						return unpackResult;
					}

					// A missing binary after extraction counts as a failed deploy, even though the
					// unpack itself reported success.
					string ampBinary = GetAMPBinary(Spec);

					if (!File.Exists(Path.Combine(Spec.Path, ampBinary)))
					{
						log.Error($"{ampBinary} does not exist after extract!");
						return ActionResult.FailureReason($"{ampBinary} does not exist after extract.");
					}
				}
				// Shared instances also reach this point, so overlays land in their folder even
				// though nothing was unpacked.
				if (Spec.HasOverlayApplied || !string.IsNullOrWhiteSpace(Spec.OverlayPath))
				{
					await ApplyOverlays(Spec);
				}

				// This runs after the overlays and copies only when a target is missing, so a
				// configmanifest.json or metaconfig.json supplied by an overlay is kept.
				ActionResult genericConfigResult = ApplySpecGenericConfig(Spec);
				if (!genericConfigResult.Status)
				{
					return genericConfigResult;
				}

				return ActionResult.Success;
			}
			catch (OperationCanceledException ex)
			{
				// Cancellation gets its own message that points at IPv6 configuration.
				log.Error("Failed to download AMP (Operation Cancelled). Possible cause: Improper IPv6 configuration.");
				log.WriteException(ex);
				return ActionResult.FailureReason($"Failed to unpack AMP: Operation Cancelled. Possible cause: Improper IPv6 configuration.");
			}
			catch (Exception ex)
			{
				log.Error("Failed to unpack AMP.");
				log.WriteException(ex);
				return ActionResult.FailureReason($"Failed to unpack AMP: {ex.Message}");
			}
			finally
			{
				// cleanup in case we hit an exception on extract
				if (Directory.Exists(Spec.Path) && !Directory.EnumerateFileSystemEntries(Spec.Path).Any())
				{
					// Only an empty folder is removed; a partly extracted folder stays in place.
					Directory.Delete(Spec.Path);
				}
			}
		}

		/// <summary>
		/// After the overlay is applied, generic modules will contain several files that make GenericModule work. These files are different depending
		/// on the deployment template, so we need to copy them to the instance folder after the overlay is applied.
		/// </summary>
		private static ActionResult ApplySpecGenericConfig(LocalAMPInstance Spec, bool Overwrite = false)
		{
			// Sources are resolved relative to the working directory, under the template folder
			// named by GenericModule.Meta.OriginalSource (a fixed default is used when it is
			// absent). Each manifest key is optional: a missing or blank key skips that copy, but
			// a named file that does not exist is a failure.
			try
			{
				string sourceDir = Spec.DeploymentArgs.ValueOrDefault("GenericModule.Meta.OriginalSource", "CaldaNix-AMPTemplates-main");
				if (Spec.DeploymentArgs.TryGetValue("GenericModule.Meta.ConfigManifest", out string configManifest) && !String.IsNullOrWhiteSpace(configManifest))
				{
					string sourceFile = $"Plugins/ADSModule/DeploymentTemplates/{sourceDir}/{configManifest}";
					string destFile = Path.Combine(Spec.Path, "configmanifest.json");
					// The copy happens when Overwrite is set or the destination is absent. If the
					// source exists, the destination exists and Overwrite is off, neither branch
					// fires and the step succeeds without copying.
					if (File.Exists(sourceFile) && (Overwrite || !File.Exists(destFile)))
					{
						try
						{
							File.Copy(sourceFile, destFile, overwrite: true);
						}
						catch (Exception ex)
						{
							return ActionResult.FailureReason($"Failed to copy config manifest: {ex.Message}");
						}
					}
					else if (!File.Exists(sourceFile))
					{
						return ActionResult.FailureReason($"Config manifest file does not exist: {sourceFile}");
					}
				}

				// The meta manifest follows the same rules as the config manifest, writing to
				// metaconfig.json.
				if (Spec.DeploymentArgs.TryGetValue("GenericModule.Meta.MetaConfigManifest", out string metaManifest) && !String.IsNullOrWhiteSpace(metaManifest))
				{
					string sourceFile = $"Plugins/ADSModule/DeploymentTemplates/{sourceDir}/{metaManifest}";
					string destFile = Path.Combine(Spec.Path, "metaconfig.json");
					if (File.Exists(sourceFile) && (Overwrite || !File.Exists(destFile)))
					{
						try
						{
							File.Copy(sourceFile, destFile, overwrite: true);
						}
						catch (Exception ex)
						{
							return ActionResult.FailureReason($"Failed to copy meta config manifest: {ex.Message}");
						}
					}
					else if(!File.Exists(sourceFile))
					{
						return ActionResult.FailureReason($"Meta config manifest file does not exist: {sourceFile}");
					}
				}

				return ActionResult.Success;
			}
			catch (Exception ex)
			{
				// Any other error also becomes a failure result, so callers never see an exception
				// from this method.
				return ActionResult.FailureReason($"Unexpected error in ApplySpecGenericConfig: {ex.Message}");
			}
		}

		/// <summary>
		/// Overlay sources are applied in order: the manager's common and per-module zips under
		/// OverlayPath, then the instance's own OverlayPath zip, then zips listed in a remote
		/// manifest. Each stage has its own try block, so a failure is logged and later stages
		/// still run. Later extractions overwrite earlier files, so the remote overlays win on
		/// conflicts.
		/// </summary>
		private async Task ApplyOverlays(LocalAMPInstance Spec)
	{
		log.Info($"Applying overlays to {Spec.InstanceName}...");
		try
		{
			if (!String.IsNullOrWhiteSpace(OverlayPath))
			{
				string commonOverlayZip = Path.Combine(OverlayPath, OverlayCommonFile);
				if (File.Exists(commonOverlayZip))
				{
					await Utilities.ExtractZipArchiveAsync(commonOverlayZip, Spec.Path, overwrite: true);
				}

				// OverlayModuleFile is a format string filled with the lower-cased module name;
				// for example, module "ADS" fills in "ads".
				string moduleOverlayZip = Path.Combine(OverlayPath, string.Format(OverlayModuleFile, Spec.Module.ToLower()));
				if (File.Exists(moduleOverlayZip))
				{
					await Utilities.ExtractZipArchiveAsync(moduleOverlayZip, Spec.Path, overwrite: true);
				}
			}
		}
		catch (Exception ex)
		{
			log.Error($"Failed to apply overlays to {Spec.InstanceName}: {ex.Message}");
			log.WriteException(ex);
		}
		try
		{
			if (!String.IsNullOrWhiteSpace(Spec.OverlayPath))
			{
				if (File.Exists(Spec.OverlayPath))
				{
					log.Info($"Using {Spec.OverlayPath} as overlay...");
					// Extract to instance path
					await Utilities.ExtractZipArchiveAsync(Spec.OverlayPath, Spec.Path, overwrite: true);
				}
				else
				{
					log.Warning($"Overlay file {Spec.OverlayPath} does not exist.");
				}
			}
		}
		catch (Exception ex)
		{
			log.Error($"Failed to apply overlays to {Spec.InstanceName}: {ex.Message}");
			log.WriteException(ex);
		}

		try
		{
			if (!String.IsNullOrWhiteSpace(OverlayMetaURL))
			{
				// Only an absolute https URL is fetched; anything else ends the method, and since
				// this is the last stage, no other overlay is skipped.
				if (!Uri.TryCreate(OverlayMetaURL, UriKind.Absolute, out Uri url)) return;
				if (url.Scheme != Uri.UriSchemeHttps) return;
				string manifestJSON = await cl.GetStringAsync(url);
				OverlayManifest manifest = JsonConvert.DeserializeObject<OverlayManifest>(manifestJSON);

				// The common overlay is downloaded to a random temp name and extracted only if the
				// download reports success.
				if (!String.IsNullOrWhiteSpace(manifest.CommonOverlayURL))
				{
					string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

					if (await Utilities.DownloadFileWithProgressAsync(manifest.CommonOverlayURL, temp, userAgent: "CaldaNix-AMP/2"))
					{
						if (OperatingSystem.IsWindows())
						{
							//bit more secure to nuke this file when it gets cleaned up
							File.SetAttributes(temp, FileAttributes.Temporary);
						}

						await Utilities.ExtractZipArchiveAsync(temp, Spec.Path, overwrite: true);
					}
				}

				//Module overlays
				if (manifest.ModuleOverlays != null && manifest.ModuleOverlays.TryGetValue(Spec.Module, out string moduleURL))
				{
					// This is reached only when ModuleOverlays has an entry under the exact
					// Spec.Module key; unlike the local module zip name, the key is not
					// lower-cased.
					string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

					if (await Utilities.DownloadFileWithProgressAsync(moduleURL, temp, userAgent: "CaldaNix-AMP/2"))
					{
						if (OperatingSystem.IsWindows())
						{
							//bit more secure to nuke this file when it gets cleaned up
							File.SetAttributes(temp, FileAttributes.Temporary);
						}

						await Utilities.ExtractZipArchiveAsync(temp, Spec.Path, overwrite: true);
					}
				}
			}
		}
		catch (Exception ex)
		{
			log.Error($"Failed to apply overlays to {Spec.InstanceName}: {ex.Message}");
			log.WriteException(ex);
		}
	}

	/// <summary>
	/// Every file entry in the cached release archive is compared with the installed copy. Absent
	/// files go to MissingFiles; a size mismatch or a different MD5 goes to DamagedFiles. Both
	/// lists are always assigned, and Success is returned even when they are non-empty, so callers
	/// must inspect them.
	/// </summary>
	public ActionResult ValidateFiles(LocalAMPInstance Spec, out List<string> MissingFiles, out List<string>
	DamagedFiles)
	{
		MissingFiles = new List<string>();
		DamagedFiles = new List<string>();
		try
		{
			if (Spec.AMPVersion == null || Spec.AMPVersion == null)
			{
				return ActionResult.FailureReason("Instance version is not set; cannot validate files.");
			}
			if (string.IsNullOrWhiteSpace(Spec.AMPBuild))
			{
				return ActionResult.FailureReason("Instance build number is not set; cannot validate files.");
			}
			// This ReleaseVersion exists only so GetLocalPathForRelease can locate the cached zip;
			// nothing is downloaded here.
			ReleaseVersion version = new ReleaseVersion
			{
				Version = Spec.AMPVersion,
				LatestBuild = Spec.AMPBuild,
				Platform = Platform.SystemType.ToString()
			};
			AMPReleaseStreams releaseStream = Spec.ReleaseStream == AMPReleaseStreams.None ? DefaultReleaseStream : Spec.ReleaseStream;
			string localPath = GetLocalPathForRelease(version, releaseStream);
			if (!File.Exists(localPath))
			{
				return ActionResult.FailureReason($"Download cache for {releaseStream}/{Spec.AMPVersion} (build {Spec.AMPBuild}) does not exist at {localPath}. Run an upgrade to download it first.");
			}
			using (ZipArchive zip = ZipFile.OpenRead(localPath))
			{
				// Entries ending in '/' are directory records and have no file to compare.
				foreach (ZipArchiveEntry entry in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
				{
					string ext = Path.GetExtension(entry.Name).ToLower();
					// UnpackArchive removes these files on each platform, so they are skipped
					// rather than reported missing.
					if (OperatingSystem.IsLinux() && (ext == ".dll" || ext == ".exe")) continue;
					if (OperatingSystem.IsWindows() && entry.Name == "AMP_Linux_x86_64") continue;

					// Zip names use '/', so they are converted to the local separator first; on
					// Windows, "a/b.txt" becomes "a\b.txt".
					string filePath = Path.Combine(Spec.Path, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
					if (!File.Exists(filePath))
					{
						MissingFiles.Add(filePath);
						continue;
					}
					FileInfo fi = new FileInfo(filePath);
					// entry.Length is the uncompressed size, so this cheap check catches most
					// damage before any hashing.
					if (fi.Length != entry.Length)
					{
						DamagedFiles.Add(filePath);
						continue;
					}

					//Thorough integrity check: compare size + md5
					using (Stream zipStream = entry.Open())
					using (FileStream instanceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
					using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
					{
						// The entry stream is decompressed as it is hashed. ComputeHash starts
						// fresh on each call, so one MD5 object serves both streams.
						byte[] zipHash = md5.ComputeHash(zipStream);
						byte[] instHash = md5.ComputeHash(instanceStream);
						if (!zipHash.SequenceEqual(instHash))
						{
							DamagedFiles.Add(filePath);
						}
					}
				}
			}
			return ActionResult.Success;
		}
		catch (Exception ex)
		{
			log.WriteException(ex);
			return ActionResult.FailureReason(ex.Message);
		}
	}

		/// <summary>
		/// On Windows the archive is extracted in-process, then files the instance kind cannot use
		/// are removed. Elsewhere an external unzip runs, top-level .dll/.exe files are removed,
		/// and ownership passes to Spec.User when running as root. Both paths end by deleting
		/// leftover *.oldver files.
		/// </summary>
		private async Task<ActionResult> UnpackArchive(LocalAMPInstance Spec, string AMPVerPath)
		{

			if (OperatingSystem.IsWindows())
			{
				try
				{
					await Utilities.ExtractZipArchiveAsync(AMPVerPath, Spec.Path, overwrite: true, canCancel: true, immuneToStuck: true);
				}
				catch (Exception ex)
				{
					return ActionResult.FailureReason($"Failed to unpack AMP archive: {ex.Message}");
				}

				// On Windows, container instances lose their top-level .dll/.exe files; other
				// instances lose only the Linux binary.
				if (Spec.IsContainerInstance)
				{
					new DirectoryInfo(Spec.Path)
						.GetFiles()
						.Where(f => f.Extension == ".dll" || f.Extension == ".exe")
						.ForEach(fi => fi.Delete());
				}
				else
				{
					new[]
					{
					"AMP_Linux_x86_64"
					}
					.Select(f => new FileInfo(Path.Combine(Spec.Path, f)))
					.Where(fi => fi.Exists)
					.ForEach(fi => fi.Delete());
				}
			}
			else
			{
				// A nonzero exit code from unzip stops the method before any deletion or ownership
				// change.
				int result = Utilities.UnzipArchive_Linux(AMPVerPath, Spec.Path);
				if (result != 0)
				{
					return ActionResult.FailureReason($"Failed to unpack AMP archive: unzip returned exit code {result}.");
				}
				// This is not ideal but it does stop stuff from breaking on Linux.
				new DirectoryInfo(Spec.Path)
					.GetFiles()
					.Where(f => f.Extension == ".dll" || f.Extension == ".exe")
					.ForEach(fi => fi.Delete());
				if (RunningAsRoot)
				{
					//It is better for security to do the unpack as root and then chown back to prevent unpacked content trivially masquerading as files you own other than the binaries (ie our AMP binaries)
					await Utilities.RunUtilityAsync(Utilities.UnixUtils.ChGrp, $"-hR \"{Spec.User}\" \"{Spec.Path}\"", Spec.Path);
					// Group and then owner are changed recursively; -h changes symlinks themselves
					// rather than their targets.
					await Utilities.RunUtilityAsync(Utilities.UnixUtils.ChOwn, $"-hR \"{Spec.User}\" \"{Spec.Path}\"", Spec.Path);
				}
			}

			// Errors inside this call are swallowed, so it cannot turn a good unpack into a
			// failure.
			CleanupRenamedFiles(Spec.Path);
			return ActionResult.Success;
		}

		/// <summary>
		/// Delete *.oldver files preemptively - failure for us to do it should not cause the function to unpack to fail
		/// because can run right before the unpack execution
		/// </summary>
		private static void CleanupRenamedFiles(string instancePath)
		{
			try
			{
				// Errors while listing or deleting are ignored, so a locked file simply stays for
				// a later run.
				foreach (string file in Directory.EnumerateFiles(instancePath, "*.oldver", SearchOption.AllDirectories))
				{
					try { File.Delete(file); } catch { }
				}
			}
			catch { }
		}

		public static void WriteDownloadProgress(RunningTask t)
		{
			t.EnableUpdates();
			// Every progress change prints a line; reaching Completed or Crashed prints a closing
			// line after a blank line.
			t.ProgressChanged += (s, e) => Console.WriteLine($"Downloading: {t.Progress}% ({t.Status})");
			t.StateChanged += (s, e) =>
			{
				if (e.NewState == TaskState.Completed || e.NewState == TaskState.Crashed)
				{
					Console.WriteLine($"\nDownload {e.NewState}.");
				}
			};
		}

		[System.Runtime.Versioning.SupportedOSPlatform("windows")]
		private void UpdateWindowsAccessPermissions(string AMPVerPath)
		{
			try
			{
				// A false return and an exception give the same warning; the exception is also
				// logged.
				if (!GrantAccess(AMPVerPath, FileSystemRights.Read))
				{
					log.Warning($"Failed to change permissions for {AMPVerPath} - Other users may not be able to read this file.");
				}
			}
			catch (Exception ex)
			{
				log.Warning($"Failed to change permissions for {AMPVerPath} - Other users may not be able to read this file.");
				log.WriteException(ex);
			}
		}

		[System.Runtime.Versioning.SupportedOSPlatform("windows")]
		private static bool NamedPipeExists(string Pipename)
		{
			// The pipe name serves as a search pattern over the pipe namespace, and exactly one
			// match counts as existing.
			return Directory.GetFiles(@"\\.\pipe\", Pipename).Length == 1;
		}

		public bool InstanceIsRunning(AMPInstanceBase Spec)
		{
			// The Spec lock is held for the whole check. Checks run in order: container first,
			// then the Windows service, then the process and pipe lookup.
			lock (Spec)
			{
				if (Spec is LocalAMPInstance instance)
				{
					if (instance.IsContainerInstance)
						return DockerInstanceIsRunning(instance);

					if (OperatingSystem.IsWindows() && instance.Daemon)
						return IsServiceRunning(instance);

					// On Windows, a restarting managed instance briefly has no process object
					// but still holds the AMP_<ID> named pipe. Check that as a fallback to avoid
					// a permanent false-negative during the restart window.
					if (OperatingSystem.IsWindows())
						return GetProcess(Spec) != null || NamedPipeExists($"AMP_{instance.InstanceID}");

					return GetProcess(Spec) != null;
				}
				else
				{
					log.Warning("Tried to get status for a non-local instance...");
					return false;
				}
			}
		}

		[System.Runtime.Versioning.SupportedOSPlatform("windows")]
		private static bool IsServiceRunning(LocalAMPInstance instance)
		{
			lock (instance)
			{
				try
				{
					// Backslashes are escaped before quotes so the backslashes added for quotes
					// are not doubled; "My'Srv" becomes "My\'Srv" inside the WQL literal.
					string escapedName = (instance.InstanceName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
					// This matches a started service whose caption is "AMP-" plus the instance
					// name; the 10-second timeout bounds the query.
					using (ManagementObjectSearcher service = new ManagementObjectSearcher(@"root\cimv2", $"SELECT * FROM Win32_Service WHERE Caption = 'AMP-{escapedName}' AND Started = TRUE")
					{
						Options = { Timeout = TimeSpan.FromSeconds(10) }
					})
						return service.Get().Count > 0;
				}
				catch
				{
					// A WMI timeout or error isn't proof the service is running. Return false and let
					// the next poll regain certainty rather than spoofing a 'running' state.
					return false;
				}
			}
		}

		/// <summary>
		/// When true, DockerInstanceIsRunning answers from the last refresh snapshot instead of
		/// polling.
		/// </summary>
		public bool PreferCachedDockerRunningInfo { get; set; }

		/// <summary>
		/// Synchronized locks on this, so only one refresh runs at a time and
		/// DockerInstanceIsRunning never reads a half-updated list. The same thread may reenter the
		/// lock.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void RefreshRunningDockerInstances(bool SuppressEvents = false)
		{
			if (string.IsNullOrEmpty(containerManagerPath))
			{
				return;
			}
			if (!Instances.Any(i => i.IsContainerInstance))
			{
				return;
			}
			// The 5-second timeout bounds the poll; empty output, whether from no containers or a
			// failed call, is treated as everything stopped.
			string output = Utilities.GetUtilityOutput(containerManagerPath, "ps --format {{.Names}}", timeout: 5000);
			if (string.IsNullOrWhiteSpace(output))
			{
				// Nothing runs any more, so each container seen running last time has ended.
				if (!SuppressEvents)
					Instances.Where(i => RunningDockerInstances.Contains(i.InstanceName)).ToList().ForEach(i => InstanceProcessEnded?.Invoke(this, new InstanceEventArgs(i)));
				RunningDockerInstances.Clear();
				return;
			}
			// Only names starting with "AMP_" are kept, with the prefix stripped, so "AMP_Test01"
			// becomes instance name "Test01".
			List<string> lastCheckResult = output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
										.Where(l => l.StartsWith("AMP_"))
										.Select(l => l.Substring(4))
										.ToList();
			// Set differences against the previous snapshot give the changes: previous {A,B} and
			// now {B,C} yields started C and stopped A. Names with no matching instance are
			// dropped.
			List<AMPInstanceBase> started = lastCheckResult.Except(RunningDockerInstances)
									  .Select(s => Instances.FirstOrDefault(i => i.InstanceName == s))
									  .Where(i => i != null)
									  .ToList();
			List<AMPInstanceBase> stopped = RunningDockerInstances.Except(lastCheckResult)
									  .Select(s => Instances.FirstOrDefault(i => i.InstanceName == s))
									  .Where(i => i != null)
									  .ToList();
			if (!SuppressEvents)
			{
				started.ForEach(i => InstanceStarted?.Invoke(this, new InstanceEventArgs(i)));
				stopped.ForEach(i => InstanceProcessEnded?.Invoke(this, new InstanceEventArgs(i)));
			}
			if (started.Count > 0 || stopped.Count > 0)
			{
				// This builds text such as "1 started, 2 stopped since last check."
				log.Developer($"{(started.Count > 0 ? $"{started.Count} started" : "")}{((started.Count > 0 && stopped.Count > 0) ? ", " : "")}{(stopped.Count > 0 ? $"{stopped.Count} stopped" : "")} since last check.");
			}
			// The snapshot is replaced rather than merged, so the next call compares against this
			// poll alone.
			RunningDockerInstances.Clear();
			RunningDockerInstances.AddRange(lastCheckResult);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		private bool DockerInstanceIsRunning(LocalAMPInstance instance)
		{
			// Do not poll Docker if we've been told not to
			// this means we'll just ask whatever status we last found
			if (!PreferCachedDockerRunningInfo)
			{
				RefreshRunningDockerInstances(SuppressEvents: true);
			}
			// Matching is by InstanceName against the container name minus its "AMP_" prefix.
			return RunningDockerInstances.Contains(instance.InstanceName);
		}
	}
}
#pragma warning restore CA1416
