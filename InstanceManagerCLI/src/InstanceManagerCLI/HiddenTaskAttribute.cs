using System;

namespace InstanceManagerCLI
{
	/// <summary>
	/// Indicates this is a hidden task that is not shown in the Task list. Only exported in the JSON TaskList.
	/// </summary>
	sealed class HiddenTaskAttribute : Attribute
	{
		/// <summary>
		/// Carries no data; only its presence on a task matters.
		/// </summary>
		public HiddenTaskAttribute()
		{
		}
	}
}
