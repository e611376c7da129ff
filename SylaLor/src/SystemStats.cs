using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ModuleShared;
using static ModuleShared.Utilities;

namespace SylaLor;

public class SystemStats
{
	private readonly Dictionary<string, DateTime> LastDeviceIOTimes = [];

	private static string QuoteArgument(string value)
	{
		// Doubles any backslashes before a quote and escapes the quote, following the Windows
		// command-line quoting rules. Trailing backslashes are doubled so they don't escape the
		// closing quote.
		value = Regex.Replace(value ?? "", @"(\\*)""", @"$1$1\""");
		value = Regex.Replace(value, @"(\\+)$", "$1$1");
		return $"\"{value}\"";
	}

	public static string Linux_GetDirectoryMountPoint(string Path = "/")
	{
		// Matches the first output line that begins with /dev/ and captures the device name
		// without that prefix.
		Match m = Regex.Match(GetUtilityOutput("df", QuoteArgument(Path)), @"^\/dev\/(.+?)\s+.+$", RegexOptions.Multiline);
		if (m.Success)
		{
			string deviceName = m.Groups[1].Value;
			// Device names starting with "disk" (a /dev/disk/by-... link) are replaced by the
			// device that readlink resolves it to, with the /dev/ prefix removed.
			if (deviceName.StartsWith("disk"))
			{
				deviceName = GetUtilityOutput("readlink", "-f -s " + QuoteArgument("/dev/" + deviceName), "./").Trim().Replace("/dev/", "");
			}
			return deviceName;
		}

		return null;
	}

	public struct DeviceUsage : IEquatable<DeviceUsage>
	{
		public string DeviceName { get; set; }
		public long IOTimeMs { get; set; }

		public override bool Equals(object obj)
		{
			if (obj is DeviceUsage du)
				return Equals(du);
			return false;
		}

		public bool Equals(DeviceUsage other)
		{
			return DeviceName == other.DeviceName &&
				   IOTimeMs == other.IOTimeMs;
		}

		public override int GetHashCode()
		{
			// Fixed seed and multiplier combine the name and the I/O time, so equal values give
			// the same hash.
			int hashCode = -1662089444;
			hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(DeviceName);
			hashCode = hashCode * -1521134295 + IOTimeMs.GetHashCode();
			return hashCode;
		}

		public static bool operator ==(DeviceUsage left, DeviceUsage right) => left.Equals(right);

		public static bool operator !=(DeviceUsage left, DeviceUsage right) => !(left == right);
	}

	/// <summary>
	/// Resolves a filesystem UUID for a mount point. Prefers <c>findmnt</c>; otherwise parses <c>blkid</c> output.
	/// </summary>
	public static string Linux_GetUUIDByMountPoint(string mountPoint = "/")
	{
#pragma warning disable S3220 // Method calls should not resolve ambiguously to overloads with "params"
		// findmnt is used first when it is on the PATH. A null output falls through to blkid.
		if (TryGetEnvPath("findmnt", out string findmntPath))
		{
			string findmntOutput = GetUtilityOutput(findmntPath, $"-n -o UUID {QuoteArgument(mountPoint)}");
			if (findmntOutput != null)
			{
				return findmntOutput.Trim();
			}
		}

		if (File.Exists("/sbin/blkid"))
		{
			string blkidOutput = GetUtilityOutput("/sbin/blkid", "-nitP -x MOUNTPOINT -o UUID,MOUNTPOINT", "");
			// Both the UUID and the mount point must fill the whole line, with the mount point
			// matched literally.
			if (blkidOutput.Match($"^UUID=\"(?<uuid>.+)\" MOUNTPOINT=\"{Regex.Escape(mountPoint)}\"$", out Match m))
			{
				return m.Groups["uuid"].Value;
			}
		}
#pragma warning restore S3220 // Method calls should not resolve ambiguously to overloads with "params"
		return null;
	}

	public static long Linux_GetFreeDiskSpaceMB(string Path = "/")
	{
		// With -BM, the columns are size, used and available in megabytes. Group 1 captures the
		// available column.
		Match m = Regex.Match(
			GetUtilityOutput("df", "-BM " + QuoteArgument(Path)),
			@"^\/dev\/.+?\s+\d+\D\s+\d+\D\s+(\d+)\D.+$",
			RegexOptions.Multiline
		);
		if (!m.Success)
		{
			// An unparsable df output is reported as 0 MB free.
			return 0;
		}

		return Convert.ToInt64(m.Groups[1].Value);
	}

	public static IEnumerable<DeviceUsage> Linux_GetIOTimeMs(string Device)
	{
		string[] output = File.ReadAllLinesAsync("/proc/diskstats").UnwrapTask();
		foreach (string line in output)
		{
			string[] split = Regex.Split(line, @"\s+");

			// Lines have 14 fields, or 18 or 20 on newer kernels, after the empty one before the
			// leading spaces; the added fields come last. The device name is field 3, and field 13
			// is taken as the I/O time in ms.
			if (split.Length < 15)
			{
				continue;
			}

			string deviceName = split[3];

			if (deviceName.StartsWith("ram") || deviceName.StartsWith("loop"))
			{
				continue;
			}

			// An unparsable value counts as 0, and devices with 0 I/O time are skipped.
			int.TryParse(split[13], out int ioTimeMs);

			if (ioTimeMs != 0)
			{
				yield return new DeviceUsage { DeviceName = deviceName, IOTimeMs = ioTimeMs };
			}
		}
	}
}
