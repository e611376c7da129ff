/*
 * Declares named value sets for instance creation progress, network protocol, container memory
 * policy, instance state and management mode, several with explicit numbers that fix their stored
 * integers.
 */
namespace InstanceManagerPlugin
{
    /// <summary>
    /// Members take implicit values from 0, so NotSet is the default.
    /// </summary>
    public enum CreateInstanceStage
    {
        NotSet,
        VerifyConfiguration,
        CreateEnvironment,
        DownloadAMP,
        UnpackAMP,
        ConfigureAMP,
        InstallDaemon,
        StartAMP,
        Finished,
        Aborted,
        Failed
    }

    public enum NetProtocol
    {
        IPv4,
        IPv6,
    }

    public enum ContainerMemoryPolicy
    {
        NotSpecified = 0,
        Reserve = 100,
        Restrict = 200
    }

    public enum AMPInstanceStates
    {
        Unspecified = 0,
        Provisioning = 100,
        Configuring = 200,
        Starting = 300,
        Restarting = 400,
        Stopped = 500,
        Error = 600,
        Suspended = 700
    }

    public enum ManagementModes
    {
        Standalone,
        ViaADS = 10,
    }
}
