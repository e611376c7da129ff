using ModuleShared;
using SQLiteNetExtensions.Attributes;
using System;

namespace SylaLor.WebServer
{
	public class WebSessionSummary
	{
		/// <summary>
		/// Remote host address
		/// </summary>
		public string Source
		{ get; private set; }

		/// <summary>
		/// Unique ID for the session (not reused between restarts)
		/// </summary>
		public string SessionID
		{ get; private set; }

		/// <summary>
		/// Time the session was last known to contact the server
		/// </summary>
		public DateTime LastActivity
		{ get; private set; }

		/// <summary>
		/// Time the session was created on the server
		/// </summary>
		public DateTime StartTime
		{ get; private set; }

		/// <summary>
		/// Legacy username field
		/// </summary>
		public string Username
		{ get; private set; }

		/// <summary>
		/// Local session type - Web WS FS API Screen
		/// </summary>
		public string SessionType
		{ get; private set; }

		/// <summary>
		/// This is a flat snapshot with string IDs and address; later changes to the session are
		/// not reflected.
		/// </summary>
		public static WebSessionSummary FromWebSession(WebSession Session)
		{
			return new WebSessionSummary()
			{
				Source = Session.Source.ToString(),
				SessionID = Session.SessionID.ToString(),
				LastActivity = Session.LastActivity,
				StartTime = Session.StartTime,
				Username = Session.Username,
				SessionType = Session.SessionType,
			};
		}
	}
}
