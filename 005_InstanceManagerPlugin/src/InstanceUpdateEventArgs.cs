using System;
using ModuleShared;

namespace InstanceManagerPlugin
{
    /// <summary>
    /// Event data naming the instance an update concerns; the id can only be set from inside this
    /// class.
    /// </summary>
    public class InstanceUpdateEventArgs : EventArgs
    {
        public Guid InstanceId { get; private set; }
    }
}
