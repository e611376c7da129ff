/*
 * Exposes process-wide values: enum display names with a fallback to ToString, and the entry
 * assembly's name and version (the executing assembly when there is no entry assembly). It also
 * gives a base path, taken from AMP_BASEPATH or else from the process directory. The ampinstmgr
 * version and build are found by running the tool and parsing its output. They are cached for 60
 * seconds and recomputed on the next read after InvalidateToolsVersion.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using ModuleShared;
using static ModuleShared.Utilities;

namespace SylaLor;

[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "This is a static module class using sleek formatting.")]
public static class Shared
{
	public static string GetEnumDisplayName(Enum EnumValue)
		=> EnumValue.GetType().GetField(EnumValue.ToString())?.GetCustomAttribute<EnumDisplayNameAttribute>()?.DisplayName ?? EnumValue.ToString();

	private static Assembly CheckAssembly => Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();

	/// <summary>
	/// These initializers run once when the type is first used, so the values stay fixed for the
	/// life of the process.
	/// </summary>
	public static Version ApplicationVersion { get; } = CheckAssembly.GetName().Version;
    public static string ApplicationName { get; } = CheckAssembly.GetName().Name;
    public static string BasePath { get; } = Environment.GetEnvironmentVariable("AMP_BASEPATH") ?? new FileInfo(Environment.ProcessPath).Directory.FullName;

	#region Tools Version

	private static readonly CachedValue<(Version Version, string Build)> toolsInfoCache = new(GetInstanceManagerCLIInfo, false, TimeSpan.FromSeconds(60));

	public static Version ToolsVersion => toolsInfoCache.Value.Version;

	public static string ToolsBuild => toolsInfoCache.Value.Build;

	public static void InvalidateToolsVersion() => toolsInfoCache.Invalidate();

	/// <summary>
	/// Runs 'ampinstmgr version' and parses its output. Returns a 0.0 version when the tool version
	/// can't be determined (for example, it isn't installed or its output holds no version number).
	/// </summary>
	private static (Version, string) GetInstanceManagerCLIInfo()
	{
		string gsmPath = GetEnvPathContaining("ampinstmgr") ?? GetEnvPathContaining("ampinstmgr.exe");
		if (gsmPath is null)
		{
			DefaultLogger.Warning("Could not locate ampinstmgr on this system.");
			// Each failure path returns version 0.0 with a null build, so a caller can test
			// ToolsBuild for null to detect that the version is unknown.
			return (new Version(0, 0), null);
		}
		try
		{
			(Version version, string build) = ParseToolsVersionOutput(GetUtilityOutput(gsmPath, "version", ""));
			if (version is null)
			{
				DefaultLogger.Warning("Couldn't find version number in output from ampinstmgr version.");
				return (new Version(0, 0), null);
			}
			return (version, build);
		}
		catch (Exception ex)
		{
			DefaultLogger.Warning($"Unable to query ampinstmgr version: {ex.Message}");
			DefaultLogger.WriteExceptionDebug(ex);
		}
		return (new Version(0, 0), null);
	}

	/// <summary>
	/// Pulls the version number (two to four parts) and an optional build identifier ("build &lt;id&gt;")
	/// out of ampinstmgr's output.
	/// </summary>
	internal static (Version Version, string Build) ParseToolsVersionOutput(string output)
	{
		Match versionMatch = Regex.Match(output ?? "", @"\d+(?:\.\d+){1,3}");
		if (!versionMatch.Success || !Version.TryParse(versionMatch.Value, out Version version))
			return (null, null);
		// The null-forgiving operator is sound here: a null output would have failed the version
		// match and returned above.
		Match buildMatch = Regex.Match(output!, @"\bbuild\s+(\S+)");
		return (version, buildMatch.Success ? buildMatch.Groups[1].Value : null);
	}

	#endregion
}
