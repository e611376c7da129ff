/*
 * Declares the services that modules and plugins use: feature lookup by type, instance and licence
 * details, platform information, the running-tasks manager that RunningTask reports to, message
 * pushing, the audit log, token requests and a generic record store with transactions. Only
 * interfaces and small value types are declared here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ModuleShared
{
    /// <summary>The services that plugins offer each other, by type.</summary>
    public interface IFeatureManager
    {
        void RegisterFeature(object feature);
        bool GetFeatureIsAvailable<T>();
        T RequestFeature<T>();
    }

    /// <summary>Features that a licence grade turns on.</summary>
    public enum LicenceFeatures { ActiveDirectoryAuthentication, AmpTemplates, LimitedUsers, AdvancedScheduling }

    public interface IAMPInstanceInfo
    {
        Guid InstanceId { get; }
        string InstanceName { get; }
        Version AMPVersion { get; }
        string AMPBuild { get; }
        IEnumerable<LicenceFeatures> LicencedFeatures { get; }
        bool HasFeature(LicenceFeatures feature);
    }

    /// <summary>The operating system and processor family together; its name keys the release manifests and archives.</summary>
    public enum Architecture { Unknown, Windows_x86_64, Linux_x86_64, Linux_AArch64 }
    public enum VirtualizationType { Unknown, None, VirtualMachine, Container }
    public enum ContainerSupport { NotSupported, Supported, Required }

    public class ProcessorInfo
    {
        public string Description { get; set; } = "";
        public int Cores { get; set; }
        public static ProcessorInfo Empty => new();
    }

    public interface IPlatformInfo
    {
        ProcessorInfo CPUInfo { get; }
        int InstalledRAMMB { get; }
        SupportedOS OS { get; }
        string PlatformName { get; }
        Architecture SystemType { get; }
        VirtualizationType Virtualization { get; }
        bool DockerNetworkIsHostMode { get; }
    }

    public interface IRunningTasksManager
    {
        /// <summary>
        /// Only Name is required. WithId lets the caller supply the task id; otherwise a
        /// RunningTask makes its own Guid.
        /// </summary>
        RunningTask CreateTask(string Name, string Description = "", bool Cancellable = false, bool Indeterminate = false, bool PrimaryTask = false, Guid? WithId = null, bool Hidden = false, bool DontPropagate = false);
        ActionResult DismissAll(Guid userId, bool otherUsers = false);
        RunningTask GetTaskByID(Guid Id);
        /// <summary>
        /// RunningTask passes RateLimit true for progress updates and leaves it false for state
        /// changes.
        /// </summary>
        void PushTaskUpdates(RunningTask Task, bool RateLimit = false);
        void RemoveTask(RunningTask Task);
    }

    public interface IPluginMessagePusher
    {
        void Push(string type, object data, string modifiedBy = null, string module = null);
    }

    public interface IAuditLogEntry
    {
        long Id { get; }
        DateTime Timestamp { get; }
        string Category { get; }
        string EventType { get; }
        string User { get; }
        string Message { get; }
    }

    public interface IAuditLog
    {
        void AddAuditLogEntry(Enum eventType, string message);
        void AddAuditLogEntry(string category, string user, Enum eventType, string message);
        IEnumerable<IAuditLogEntry> GetAuditLogEntries(DateTime? before, int count);
    }

    public interface ITokenRequester
    {
        /// <summary>
        /// CallerMemberName makes the compiler fill Source with the calling member's name when the
        /// argument is left out.
        /// </summary>
        Task<string> RequestTokenAsync(string Description, bool AsSYSTEM = false, IPAddress RequestedBy = null, [CallerMemberName] string Source = "", bool DeleteImmediately = false, Guid? ForInstance = null);
    }

    /// <summary>
    /// Being IDisposable, the value from BeginTransaction can sit in a using block, with Rollback
    /// also available.
    /// </summary>
    public interface IAtomicOperation : IDisposable
    {
        void Rollback();
    }

    public interface IDataStoreProvider
    {
        /// <summary>
        /// The class and new() constraints let the store create records itself; Delete&lt;T&gt;
        /// carries no constraint.
        /// </summary>
        void RegisterRecordType<T>() where T : class, new();
        void Add<T>(T obj) where T : class, new();
        void AddRange<T>(IEnumerable<T> records) where T : class, new();
        void Update<T>(T obj) where T : class, new();
        void Set<T>(IEnumerable<T> records) where T : class, new();
        void Delete<T>(T obj);
        int DeleteRange<T>(Expression<Func<T, bool>> predicate) where T : class, new();
        T Find<T>(object PrimaryKey) where T : class, new();
        /// <summary>
        /// Predicate defaults to null, and it is an Expression rather than a delegate, so a store
        /// can inspect it instead of only calling it.
        /// </summary>
        IEnumerable<T> Get<T>(Expression<Func<T, bool>> Predicate = null) where T : class, new();
        IEnumerable<T> Table<T>() where T : class, new();
        IAtomicOperation BeginTransaction();
        void Close();
    }
}
