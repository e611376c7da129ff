/*
 * Carries a stop time; ForestServerApp passes DateTime.UtcNow when raising stop events.
 */
using System;

namespace TheForestModule
{
    public class ServerStoppedEventArgs : EventArgs
    {
        public ServerStoppedEventArgs(DateTime time)
        {
            Time = time;
        }

        public DateTime Time { get; private set; }
    }
}
