using ModuleShared;
using System;
using System.Globalization;
namespace SylaLor
{
	public static class Build
	{
		/// <summary>
		/// UTC Timestamp. If caching this value, you must use ReleaseStream, BuildNumber and COdename to construct the cache key.
		/// </summary>
		public const string Timestamp = "03/09/2024 10:17";
		public const string BuildHost = "BRIVIVIA-DEV";
		public const string BuildSpec = "Preview";
		public const string BuildUser = "CALDANIX/buildbot";
		public const string BuildNumber = "20240903.1";
		/// <summary>
		/// The build that the release manifest's LatestBuild names; empty for a development build,
		/// which never checks for updates.
		/// </summary>
		public const string BuildTimestamp = BuildNumber;
		public const AMPReleaseStreams ReleaseStream = AMPReleaseStreams.Preview;
		public const string Codename = "Callisto";

		/// <summary>
		/// This value is <i>NOT SAFE TO CACHE</i> as the timestamp is computed at runtime.
		/// </summary>
		public static DateTime BuildDate
		{
			get;
		} = DateTime.ParseExact(Build.Timestamp, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
	}
}
