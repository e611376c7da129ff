using System;
using System.Threading.Tasks;

namespace InstanceManagerCLI
{
	/// <summary>
	/// Marks a method as a Task that can be performed by this application.
	/// </summary>
	sealed class ConsoleTaskAttribute : Attribute
	{
		/// <summary>
		/// All parts default to empty strings rather than null, so readers can test for empty
		/// without null checks.
		/// </summary>
		public ConsoleTaskAttribute(string Description = "", string HelpText = "", string ShortHand = "", string Alias = "")
		{
			this.Description = Description;
			this.HelpText = HelpText;
			this.ShortHand = ShortHand;
			this.Alias = Alias;
		}

		/// <summary>
		/// A description of what it does
		/// </summary>
		public string Description { get; private set; }

		/// <summary>
		/// A longer set of information
		/// </summary>
		public string HelpText { get; private set; }

		/// <summary>
		/// A single word to refer to it
		/// </summary>
		public string ShortHand { get; private set; }

		/// <summary>
		/// An alternate word to refer to the task
		/// </summary>
		public string Alias { get; private set; }
	}
}
