/*
 * Holds helpers shared across modules: a console logger used as the default logger, saving files
 * with a backup, running external programs, downloading and unpacking archives, throttling, lazily
 * cached values, converting text into typed values and assorted extension methods. Most helpers
 * report failure through their return value (null, false, -1 or 1) and write the reason through
 * Utilities.DefaultLogger rather than throwing. Whatever logger is assigned there at the time of a
 * call receives these messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ModuleShared
{
    public interface ILogger
    {
        void Debug(string message);
        void Developer(string message);
        void Info(string message);
        void Notice(string message);
        void Activity(string message);
        void Warning(string message);
        void Error(string message);
        void ConsoleOutput(string message);
        void Chat(string user, string message);
        void WriteException(Exception ex);
        void WriteExceptionDebug(Exception ex);
        void SetContext(string context);
    }

    /// <summary>A logger that writes to the console, for code that has none of its own.</summary>
    public class ConsoleLogger : ILogger
    {
        /// <summary>
        /// Timestamps use local time to the second, and every level, errors included, goes to
        /// standard output.
        /// </summary>
        private static void Write(string level, string message) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] [{level}] {message}");
        public void Debug(string message) => Write("Debug", message);
        /// <summary>
        /// Developer messages are dropped by this logger.
        /// </summary>
        public void Developer(string message) { }
        public void Info(string message) => Write("Info", message);
        public void Notice(string message) => Write("Notice", message);
        public void Activity(string message) => Write("Activity", message);
        public void Warning(string message) => Write("Warning", message);
        public void Error(string message) => Write("Error", message);
        public void ConsoleOutput(string message) => Write("Console", message);
        public void Chat(string user, string message) => Write("Chat", $"{user}: {message}");
        public void WriteException(Exception ex) => Write("Error", ex.ToString());
        public void WriteExceptionDebug(Exception ex) => Write("Debug", ex.ToString());
        /// <summary>
        /// The context is ignored, so lines carry no context.
        /// </summary>
        public void SetContext(string context) { }
    }

    public static class Utilities
    {
        /// <summary>
        /// Settable so a host can replace the console logger; every helper in this file logs
        /// through the value held here at the time of the call.
        /// </summary>
        public static ILogger DefaultLogger { get; set; } = new ConsoleLogger();

        /// <summary>
        /// Wraps one item as a one-element sequence; a null item gives a sequence holding null, not
        /// an empty one.
        /// </summary>
        public static IEnumerable<T> EnumerableFrom<T>(T item) => [item];

        /// <summary>Writes the file through a temporary copy, keeping the previous one as ".bak".</summary>
        public static async Task SaveFileWithBackup(string path, string content)
        {
            // The new content is written in full to path.tmp first, so a failed write leaves the
            // existing file as it was.
            string temp = path + ".tmp";
            await File.WriteAllTextAsync(temp, content);
            // The current file is copied, not moved, to .bak, replacing any older backup, so the
            // target still exists until the final move.
            if (File.Exists(path)) File.Copy(path, path + ".bak", true);
            // The move overwrites the target, putting the new content in place in one step.
            File.Move(temp, path, true);
        }

        /// <summary>Runs a program and returns what it printed (standard output).</summary>
        public static string GetUtilityOutput(string file, string args, string workingDir = "", int timeout = 30000)
        {
            // UseShellExecute must be false for the output streams to be redirected.
            var info = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            if (!string.IsNullOrEmpty(workingDir)) info.WorkingDirectory = workingDir;
            using var process = Process.Start(info);
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            // Standard error is drained and discarded so the child cannot block on a full error
            // pipe while standard output is being read.
            _ = process.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed; a failure to kill, such as the process
            // exiting just before, is ignored. The default timeout of 30000 ms is 30 seconds.
            if (!process.WaitForExit(timeout)) { try { process.Kill(true); } catch { } }
            // Blocks until the read of standard output completes, then returns everything read.
            return output.Result;
        }

        /// <summary>The full path of a program found on PATH, or null.</summary>
        public static string GetEnvPathContaining(string file) =>
            (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => Path.Combine(dir, file)).FirstOrDefault(File.Exists);

        /// <summary>
        /// path is null whenever this returns false.
        /// </summary>
        public static bool TryGetEnvPath(string file, out string path) => (path = GetEnvPathContaining(file)) != null;

        /// <summary>The target of a path that is, or lies under, a symbolic link; the path itself otherwise.</summary>
        public static string ResolveSymbolicLinks(string path)
        {
            // Null and empty paths are returned unchanged.
            if (string.IsNullOrEmpty(path)) return path;
            var info = new DirectoryInfo(path);
            // The path is treated as a directory when one exists there, otherwise as a file.
            // ResolveLinkTarget(true) follows chained links to the final target and gives null
            // when the path is not a link.
            FileSystemInfo target = info.Exists ? info.ResolveLinkTarget(true) : new FileInfo(path).ResolveLinkTarget(true);
            // A path that is not a link comes back in its full, absolute form.
            return target?.FullName ?? info.FullName;
        }

        /// <summary>
        /// A separate client for downloads, shared and reused across calls.
        /// </summary>
        private static readonly System.Net.Http.HttpClient downloads = new();

        /// <summary>Downloads a file, reporting progress to the task; false when it fails (the task then fails too).</summary>
        public static async Task<bool> DownloadFileWithProgressAsync(string url, string path, RunningTask task = null, System.Threading.CancellationToken cancelToken = default, string userAgent = null)
        {
            try
            {
                using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
                if (userAgent != null) request.Headers.UserAgent.ParseAdd(userAgent);
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed to disk rather than held in memory.
                using var response = await downloads.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancelToken);
                // A non-success status throws and is reported through the catch as a failed
                // download.
                response.EnsureSuccessStatusCode();
                // This is null when the server sends no length; progress is then never reported,
                // only completion.
                long? length = response.Content.Headers.ContentLength;
                await using Stream source = await response.Content.ReadAsStreamAsync(cancelToken);
                // File.Create truncates any file already at path.
                await using FileStream target = File.Create(path);
                byte[] buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancelToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancelToken);
                    done += read;
                    // Progress is a percentage rounded to one decimal: 40960 of 81920 bytes gives
                    // 50.0.
                    if (length > 0) task?.UpdateProgress(Math.Round(done * 100.0 / length.Value, 1));
                }
                task?.Complete();
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                task?.Fail($"Download of {url} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>Unpacks a zip archive into a folder.</summary>
        public static Task ExtractZipArchiveAsync(string zip, string destination, bool overwrite = false, bool canCancel = false, bool immuneToStuck = false) =>
            Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(zip, destination, overwrite));

        /// <summary>Unpacks a zip archive over a folder, keeping the files' Unix modes; returns 0 on success, as unzip does.</summary>
        public static int UnzipArchive_Linux(string zip, string destination)
        {
            try
            {
                // overwrite true replaces files already present in the destination.
                System.IO.Compression.ZipFile.ExtractToDirectory(zip, destination, true);
                return 0;
            }
            catch (Exception ex)
            {
                // Every failure gives 1, like a nonzero exit code, after the reason is logged as
                // an error.
                DefaultLogger.Error($"Unable to unpack {zip}: {ex.Message}");
                return 1;
            }
        }

        /// <summary>
        /// A member's name, lowercased, is the program looked up on PATH: ChGrp becomes chgrp.
        /// </summary>
        public enum UnixUtils { Kill, Tmux, ChGrp, ChOwn }

        /// <summary>Runs one of the system's programs and returns its exit code (-1 when it can't be run).</summary>
        public static async Task<int> RunUtilityAsync(UnixUtils utility, string args, string workingDirectory, IDictionary<string, string> environment = null, bool elevate = false,
            RunningTask task = null, int timeout = -1, bool hideOutput = false, Action<string> outputHandler = null, bool hideExecutableName = false)
        {
            string program = GetEnvPathContaining(utility.ToString().ToLower());
            if (program == null)
            {
                // hideExecutableName only suppresses this log line.
                if (!hideExecutableName) DefaultLogger.Debug($"{utility.ToString().ToLower()} is not available.");
                return -1;
            }
            var info = new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // A working directory that does not exist is ignored, and the child then starts in the
            // current directory.
            if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory)) info.WorkingDirectory = workingDirectory;
            // Given variables are added to, or override, the environment the child inherits.
            foreach (var variable in environment ?? new Dictionary<string, string>()) info.Environment[variable.Key] = variable.Value;
            using Process process = Process.Start(info);
            // Receives lines from both standard output and standard error. A null Data marks the
            // end of a stream and is skipped. When outputHandler is given, it takes every line and
            // hideOutput has no effect.
            void Handle(object s, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;
                if (outputHandler != null) outputHandler(e.Data);
                else if (!hideOutput) DefaultLogger.Debug(e.Data);
            }
            process.OutputDataReceived += Handle;
            process.ErrorDataReceived += Handle;
            // Asynchronous reading can only begin once the process has started, and the handlers
            // are attached first so no line arrives before they are in place.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // A negative timeout becomes int.MaxValue milliseconds, about 24.8 days, so the wait
            // has no practical limit.
            await AMPProcess.WaitForExitAsync(process, timeout < 0 ? int.MaxValue : timeout);
            // A process still running after the wait yields -1.
            return process.HasExited ? process.ExitCode : -1;
        }
    }

    /// <summary>Runs an action at most once in each period.</summary>
    public static class ThrottledMethod
    {
        /// <summary>
        /// Shared by all callers for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> lastRun = new();
        public static void Run(Action action, int periodMs)
        {
            // The key comes from the delegate's method, so calls through the same method throttle
            // each other whatever state they capture. For example, two calls 500 ms apart with
            // periodMs 1000 run only the first.
            string key = action.Method.DeclaringType + "." + action.Method.Name;
            DateTime now = DateTime.UtcNow;
            if (lastRun.TryGetValue(key, out DateTime last) && (now - last).TotalMilliseconds < periodMs) return;
            // The time is recorded before the action runs, so an action that throws still counts
            // as run for this period.
            lastRun[key] = now;
            action();
        }
    }

    /// <summary>A value worked out on first use and again after it expires or is invalidated.</summary>
    public class CachedValue<T>(Func<T> getter, bool computeNow, TimeSpan lifetime)
    {
        private readonly object sync = new();
        /// <summary>
        /// With computeNow the getter runs in the constructor; otherwise expires starts at
        /// MinValue, so the first read computes the value.
        /// </summary>
        private T value = computeNow ? getter() : default;
        private DateTime expires = computeNow ? DateTime.UtcNow + lifetime : DateTime.MinValue;

        public T Value
        {
            get
            {
                // The lock makes concurrent readers wait for a single getter call. The getter runs
                // inside the lock and before expires is set, so it must not read this instance's
                // Value itself.
                lock (sync)
                {
                    // With a five-minute lifetime, a read at time t computes the value and then
                    // serves it until t plus five minutes.
                    if (DateTime.UtcNow >= expires)
                    {
                        // If the getter throws, expires stays as it was and the next read tries
                        // again.
                        value = getter();
                        expires = DateTime.UtcNow + lifetime;
                    }
                    return value;
                }
            }
        }

        /// <summary>
        /// Forces the next read to recompute; the old value is kept until that read.
        /// </summary>
        public void Invalidate() { lock (sync) expires = DateTime.MinValue; }
    }

    public static class StringExtensions
    {
        /// <summary>Converts text into a value of the type, or null where it does not fit.</summary>
        public static object CoerceInto(this string value, Type type)
        {
            // Nullable<T> is unwrapped, so int? parses like int.
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                // Strings pass through unchanged, null included.
                if (target == typeof(string)) return value;
                // Blank text gives the default for non-nullable value types (0, false, an all-zero
                // Guid) and null for nullable and reference types: "" into int gives 0, into int?
                // gives null.
                if (string.IsNullOrWhiteSpace(value)) return target.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(target) : null;
                // Enum names match in any case.
                if (target.IsEnum) return Enum.Parse(target, value, true);
                // bool goes through GetBool, so unrecognised text gives false rather than null.
                if (target == typeof(bool)) return value.GetBool();
                if (target == typeof(Guid)) return Guid.Parse(value);
                if (target == typeof(IPAddress)) return IPAddress.Parse(value);
                if (target == typeof(Uri)) return new Uri(value);
                if (target == typeof(Version)) return Version.Parse(value);
                if (target == typeof(TimeSpan)) return TimeSpan.Parse(value);
                // Numbers and DateTime use the invariant culture, so "1.5" reads as 1.5 whatever
                // decimal separator the system uses.
                if (target.IsPrimitive || target == typeof(decimal) || target == typeof(DateTime))
                    return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
                // Any other type is read as JSON into the original type, so complex values can be
                // passed as JSON text.
                return JsonConvert.DeserializeObject(value, type);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException or JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts true, 1, yes, on and y, in any case and with surrounding spaces; anything else,
        /// null included, is false.
        /// </summary>
        public static bool GetBool(this string value) =>
            value?.Trim().ToLowerInvariant() is "true" or "1" or "yes" or "on" or "y";

        /// <summary>
        /// match is assigned even when the match fails.
        /// </summary>
        public static bool Match(this string input, string pattern, out Match match) => (match = Regex.Match(input, pattern)).Success;
        public static bool IsMatch(this string input, string pattern) => Regex.IsMatch(input, pattern);
        public static string RegexReplace(this string input, string pattern, string replacement, RegexOptions options = RegexOptions.None) =>
            Regex.Replace(input, pattern, replacement, options);
        /// <summary>
        /// Inserts a space before each capital that follows a lowercase letter or digit:
        /// "CreateNewUser" becomes "Create New User", while "HTTPServer" stays as it is.
        /// </summary>
        public static string DeCamelCase(this string input) => Regex.Replace(input, "(?<=[a-z0-9])([A-Z])", " $1");
        public static string CleanStacktrace(this string trace) => Regex.Replace(trace ?? "", @" in [^\r\n]+:line \d+", "");
    }

    public static class ExtensionMethods
    {
        /// <summary>True when two bind addresses would take the same ports: equal, or either one binds every address.</summary>
        public static bool CollidesWith(this IPAddress address, IPAddress other) =>
            address == null || other == null || address.Equals(other) || address.Equals(IPAddress.Any) || other.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any) || other.Equals(IPAddress.IPv6Any);

        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            if (handler == null) return;
            // Each subscriber is called on its own, so one that throws does not stop the rest; its
            // exception is logged at debug level only.
            foreach (EventHandler<T> target in handler.GetInvocationList().Cast<EventHandler<T>>())
            {
                try { target(sender, args); }
                catch (Exception ex) { Utilities.DefaultLogger.WriteExceptionDebug(ex); }
            }
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source) action(item);
        }

        /// <summary>
        /// Blocks the calling thread and rethrows the task's own exception rather than an
        /// AggregateException.
        /// </summary>
        public static void UnwrapTask(this Task task) => task.GetAwaiter().GetResult();
        public static T UnwrapTask<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        /// <summary>
        /// A null dictionary or a null key gives the default instead of throwing.
        /// </summary>
        public static TValue ValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue defaultValue = default) =>
            key != null && dict != null && dict.TryGetValue(key, out TValue value) ? value : defaultValue;
        /// <summary>
        /// Only the key is checked here, because ConcurrentDictionary throws on a null key.
        /// </summary>
        public static TValue ValueOrDefault<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dict, TKey key, TValue defaultValue = default) =>
            key != null && dict.TryGetValue(key, out TValue value) ? value : defaultValue;
        /// <summary>
        /// A missing header gives StringValues built from defaultValue, which is empty when that is
        /// null.
        /// </summary>
        public static Microsoft.Extensions.Primitives.StringValues ValueOrDefault(this Microsoft.AspNetCore.Http.IHeaderDictionary headers, string key, string defaultValue = null) =>
            headers.TryGetValue(key, out var value) ? value : defaultValue;

        public static void UpdateRange<TKey, TValue>(this IDictionary<TKey, TValue> dict, IDictionary<TKey, TValue> values)
        {
            // Adds new keys and overwrites existing ones; keys absent from values are kept.
            foreach (var kvp in values) dict[kvp.Key] = kvp.Value;
        }

        public static void AddIfNotContains<T>(this IList<T> list, T item)
        {
            if (!list.Contains(item)) list.Add(item);
        }

        /// <summary>
        /// InvalidOperationException becomes "Invalid Operation".
        /// </summary>
        public static string FriendlyName(this Exception ex) => ex.GetType().Name.Replace("Exception", "").DeCamelCase();

        public static string GetFriendlyTypeName(this Type type, bool full = false)
        {
            if (!type.IsGenericType) return full ? type.FullName : type.Name;
            // Strips the backtick arity suffix and recurses into the arguments: List`1 of String
            // becomes List<String>. The generic name itself is always the short name, because full
            // affects only non-generic types.
            string name = type.Name[..type.Name.IndexOf('`')];
            return $"{name}<{string.Join(", ", type.GetGenericArguments().Select(t => t.GetFriendlyTypeName(full)))}>";
        }

        /// <summary>
        /// Nullable types count as simple whatever their underlying type.
        /// </summary>
        public static bool IsComplexType(this Type type) =>
            !(type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid) || type == typeof(DateTime) || Nullable.GetUnderlyingType(type) != null);

        public static bool IsPrivateNetwork(this IPAddress address)
        {
            if (address == null) return false;
            // IPv4-mapped IPv6 addresses (::ffff:a.b.c.d) are checked in their IPv4 form.
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            if (IPAddress.IsLoopback(address)) return true;
            if (address.AddressFamily == AddressFamily.InterNetworkV6) return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;
            byte[] b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }
    }
}
