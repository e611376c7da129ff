/*
 * Describes how a module wraps a game server: the application states and OS flags, the wrapper,
 * console and user-list interfaces, and AppServerBase, which a server class derives from.
 * AppServerBase finds its MessageHandler methods once at construction and sorts them by priority.
 * ProcessOutput then runs those handlers against each console line it is given. AppServerBase also
 * keeps a bounded console log, measures uptime from the move out of Stopped, and samples the
 * server process for memory and CPU use. AppModule and AMPPlugin are the entry points that a
 * module or plugin implements.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ModuleShared
{
    /// <summary>
    /// The values are powers of two so they combine as flags; Windows | Linux = 3 is the default
    /// that AppServerBase reports.
    /// </summary>
    public enum SupportedOS { Windows = 1, Linux = 2, MacOS = 4 }

    /// <summary>
    /// NoApplication and Stopped are one state: older modules wait in NoApplication, newer ones in
    /// Stopped, before they start.
    /// </summary>
    public enum ApplicationState
    {
        Stopped = 0, NoApplication = 0, PreStart = 5, Configuring = 7, Starting = 10, Ready = 20, Restarting = 30,
        Stopping = 40, Sleeping = 45, Installing = 50, Updating = 60, InstallingUpdate = 65, Failed = 100, Killed = 101, Suspended = 200
    }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        DateTime StartTime { get; }
        TimeSpan Uptime { get; }
        string ApplicationName { get; }
        string ModuleName { get; }
        string BaseDirectory { get; set; }
        SupportedOS SupportedOperatingSystems { get; }
        bool CanUpdateApplication { get; }
        double MaxRAMUsage { get; }
        double GetRAMUsage();
        double GetCPUUsage();
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        ActionResult Sleep();
        RunningTask Update();
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasReadableConsole
    {
        IEnumerable<ConsoleEntry> GetConsoleEntriesSince(DateTime since);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        int MaxUsers { get; }
        event EventHandler<UserEventArgs> UserJoins;
        event EventHandler<UserEventArgs> UserLeaves;
    }

    public class ConsoleEntry
    {
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string Source { get; set; }
        public string Type { get; set; }
        public string Contents { get; set; }
        public string SourceId { get; set; }
    }

    public class SimpleUser
    {
        public string Name { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// Falls back to Name when Id is null or empty, so users without an id are keyed by name.
        /// </summary>
        public string UID => string.IsNullOrEmpty(Id) ? Name : Id;
        public string DisplayName => Name;
        public DateTime JoinTime { get; set; }
        public IPEndPoint RemoteEndpoint { get; set; }
    }

    public class UserEventArgs(SimpleUser user) : EventArgs
    {
        public SimpleUser User { get; } = user;
        public string UserName => User?.Name;
    }

    /// <summary>The game server's process.</summary>
    public class AMPProcess : Process
    {
        /// <summary>Windows-only console helpers; other systems start the process plainly.</summary>
        public bool Win32RequiresConsoleAssistant { get; set; }
        public bool Win32CAUnityCompatibility { get; set; }

        /// <summary>Starts a program, waiting for it to be ready for input where asked (Windows only).</summary>
        public static Process Start(ProcessStartInfo info, bool waitForInputIdle)
        {
            Process process = Process.Start(info);
            // Waiting for input idle is done on Windows only. The ?. covers Process.Start
            // returning null when it starts no new process.
            if (waitForInputIdle && OperatingSystem.IsWindows()) process?.WaitForInputIdle();
            return process;
        }

        /// <summary>Waits at most the given time for the process to end.</summary>
        public static async Task WaitForExitAsync(Process process, int milliseconds)
        {
            // The token source is disposed when the method returns. Both the timeout and a process
            // that cannot be waited on are swallowed, so the method returns normally either way
            // and callers must check HasExited themselves.
            using var timeout = new System.Threading.CancellationTokenSource(milliseconds);
            try { await process.WaitForExitAsync(timeout.Token); } catch (OperationCanceledException) { } catch (InvalidOperationException) { }
        }
    }

    /// <summary>Marks a method that handles console lines matching the pattern; lower priority runs first.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class MessageHandlerAttribute(string pattern, int priority = 0, RegexOptions options = RegexOptions.None) : Attribute
    {
        /// <summary>
        /// The pattern is compiled into a Regex once, when the attribute instance is built.
        /// </summary>
        public Regex Regex { get; } = new Regex(pattern, options);
        public int Priority { get; } = priority;
    }

    public abstract class AppServerBase : IHasReadableConsole
    {
        private const int ConsoleBacklog = 500;
        private readonly List<ConsoleEntry> console = new();
        private readonly List<(MessageHandlerAttribute handler, MethodInfo method)> handlers;
        private ApplicationState state;

        protected AppServerBase(object context)
        {
            // Reflection runs once, over public and non-public instance methods. Each attribute
            // becomes its own entry, so a method with two patterns is listed twice. OrderBy is
            // stable, so equal priorities keep the order GetMethods returned.
            handlers = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SelectMany(m => m.GetCustomAttributes<MessageHandlerAttribute>().Select(a => (a, m)))
                .OrderBy(h => h.a.Priority).ToList();
        }

        public AMPProcess ApplicationProcess { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Uptime is zero while Stopped and otherwise counts from StartTime.
        /// </summary>
        public TimeSpan Uptime => State == ApplicationState.Stopped ? TimeSpan.Zero : DateTime.UtcNow - StartTime;

        public ApplicationState State
        {
            get => state;
            set
            {
                // StartTime resets only when leaving Stopped (or NoApplication, the same value),
                // so a move such as Starting to Ready keeps the original start.
                if (state == ApplicationState.Stopped && value != ApplicationState.Stopped)
                    StartTime = DateTime.UtcNow;
                state = value;
            }
        }

        public virtual SupportedOS SupportedOperatingSystems => SupportedOS.Windows | SupportedOS.Linux;
        public virtual bool CanUpdateApplication => true;

        protected bool ProcessRunning
        {
            // HasExited throws when the process cannot be queried; any exception here counts as
            // not running.
            get { try { return ApplicationProcess != null && !ApplicationProcess.HasExited; } catch { return false; } }
        }

        /// <summary>
        /// Bytes are divided by 1048576 to give MiB; for example, 8589934592 bytes becomes 8192.
        /// </summary>
        public virtual double MaxRAMUsage => Environment.WorkingSet > 0 ? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576.0 : 0;
        public virtual double GetRAMUsage()
        {
            if (!ProcessRunning) return 0;
            ApplicationProcess.Refresh();
            // Refresh is needed because Process caches its figures from the last read.
            return ApplicationProcess.WorkingSet64 / 1048576.0;
        }

        /// <summary>
        /// The previous CPU sample, which stays default until the first call.
        /// </summary>
        private (DateTime at, TimeSpan cpu) lastCpu;
        public virtual double GetCPUUsage()
        {
            if (!ProcessRunning) return 0;
            ApplicationProcess.Refresh();
            var now = (DateTime.UtcNow, ApplicationProcess.TotalProcessorTime);
            var (at, cpu) = lastCpu;
            lastCpu = now;
            // The first call only seeds the sample and returns 0. Later calls divide CPU time by
            // wall time and by core count: 2000 ms of CPU over 1000 ms on 4 cores gives 2000 /
            // 1000 / 4 * 100 = 50.
            if (at == default) return 0;
            return (now.TotalProcessorTime - cpu).TotalMilliseconds / (now.UtcNow - at).TotalMilliseconds / Environment.ProcessorCount * 100;
        }

        /// <summary>Runs the handlers whose pattern matches the line; true when one of them handled it.</summary>
        public bool ProcessOutput(string line)
        {
            if (line == null) return false;
            foreach (var (handler, method) in handlers)
            {
                Match match = handler.Regex.Match(line);
                if (!match.Success) continue;
                // Handlers with no parameters are called with no arguments; all others get the
                // Match as their only argument.
                object result = method.Invoke(this, method.GetParameters().Length == 0 ? null : new object[] { match });
                // A void handler returns null and falls to _, so it counts as handled and stops
                // the loop. A Task<bool> is waited on synchronously.
                bool handled = result switch
                {
                    bool b => b,
                    Task<bool> t => t.GetAwaiter().GetResult(),
                    _ => true
                };
                if (handled) return true;
            }
            return false;
        }

        public void AddConsoleEntry(ConsoleEntry entry)
        {
            lock (console)
            {
                console.Add(entry);
                // One removal per add keeps the list at 500 entries at most, always dropping the
                // oldest.
                if (console.Count > ConsoleBacklog) console.RemoveAt(0);
            }
        }

        /// <summary>Adds text from another source (an installer, say) to the console.</summary>
        public void InjectOuput(string source, string text)
        {
            if (text != null)
                AddConsoleEntry(new ConsoleEntry { Source = source, Type = "Console", Contents = text, Timestamp = DateTime.UtcNow });
        }

        public IEnumerable<ConsoleEntry> GetConsoleEntriesSince(DateTime since)
        {
            // Only entries strictly later than since are returned, copied inside the lock so the
            // caller can enumerate while new lines arrive.
            lock (console) return console.Where(c => c.Timestamp > since).ToList();
        }
    }

    public abstract class AppModule
    {
        /// <summary>
        /// The module hands back its application wrapper and API methods through the out
        /// parameters.
        /// </summary>
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public virtual void PostInit() { }
        public abstract IEnumerable<SettingStore> SettingStores { get; }
        public virtual bool HasFrontendContent => false;
    }

    /// <summary>Names a plugin that must be loaded before the one it marks.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class AMPDependencyAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    /// <summary>A plugin that the server loads beside the module.</summary>
    public abstract class AMPPlugin
    {
        public abstract Task<WebMethodsBase> InitAsync();
        public virtual bool HasFrontendContent => false;
        public virtual IEnumerable<SettingStore> SettingStores => [];
    }
}
