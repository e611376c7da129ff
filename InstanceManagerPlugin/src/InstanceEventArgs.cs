/*
 * Event data that names an instance, plus the exit code for an instance that has exited.
 */
using ModuleShared;

namespace InstanceManagerPlugin
{
    public class InstanceEventArgs : EventArgs
    {
        public InstanceEventArgs(AMPInstanceBase Instance)
        {
            this.Instance = Instance;
        }
        public AMPInstanceBase Instance { get; private set; }
    }

    public class InstanceExitedEventArgs : EventArgs
    {
        /// <summary>
        /// When the caller omits the exit code, ExitCode holds the default AMPExitCode value.
        /// </summary>
        public InstanceExitedEventArgs(AMPInstanceBase Instance, AMPExitCode ExitCode = default)
        {
            this.Instance = Instance;
            this.ExitCode = ExitCode;
        }

        public AMPInstanceBase Instance { get; private set; }
        public AMPExitCode ExitCode { get; private set; }
    }
}
