/*
 * Names release streams as integer values rising from LTS up to Bleeding.
 */
namespace InstanceManagerPlugin
{
	public enum AMPReleaseStreams
	{
		NotSpecified = 0,
		/// <summary>
		/// None and NotSpecified share the value zero and compare equal.
		/// </summary>
		None = NotSpecified,
		LTS = 5,
		Mainline = 10,
		FastTrack = 100,
		Nightly = 1000,
		Bleeding = 10000,
	}
}
