using System;
using ModuleShared;

namespace InstanceManagerPlugin
{
    /// <summary>
    /// Event data naming the instance an update concerns; the id is set by whoever raises it.
    /// </summary>
    public class InstanceUpdateEventArgs : EventArgs
    {
        public Guid InstanceId { get; set; }
    }
}
