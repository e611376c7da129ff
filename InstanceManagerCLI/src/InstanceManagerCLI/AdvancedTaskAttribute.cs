using System;

namespace InstanceManagerCLI
{
	/// <summary>
	/// Marks this task as being limited to Advanced and Expert users.
	/// </summary>
	sealed class AdvancedTaskAttribute : Attribute
	{
		/// <summary>
		/// Carries no data; only its presence on a task matters.
		/// </summary>
		public AdvancedTaskAttribute()
		{
		}
	}
}
