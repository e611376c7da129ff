/*
 * Flag values for what to do after an instance is created, each with a display name.
 */
namespace InstanceManagerPlugin {
	[System.Flags]
	public enum PostCreateActions {
		[ModuleShared.EnumDisplayName("Do Nothing")]
		DoNothing = 0,
		[ModuleShared.EnumDisplayName("Start Instance")]
		StartInstance = 1 << 0,
		[ModuleShared.EnumDisplayName("Start Instance, Update Application")]
		StartAndUpdate = 1 << 1,
		/// <summary>
		/// Sets both lower bits at once (1 | 2), giving the value 3.
		/// </summary>
		[ModuleShared.EnumDisplayName("Full Update and Startup")]
		FullStartup = 1 << 0 | 1 << 1,
		[ModuleShared.EnumDisplayName("Do the tasks every time")]
		EveryTime = 1 << 4
	}
}
