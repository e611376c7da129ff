/*
 * Declares the shared contracts of the web API. The public methods marked with JSONMethodAttribute
 * on a WebMethodsBase are the callable methods. Attributes mark methods and parameters for login,
 * compression, permissions and validation. Permission nodes are dot-separated strings built from
 * enum members; CalculatePermissionState matches a node against a granted list with wildcards, and
 * PermissionsTreeNode builds the same dotted names as a tree. AmpSession.Current carries the
 * calling session through the async flow of a call, and the response and push-message types carry
 * results back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace ModuleShared
{
    /// <summary>The API methods of a module or plugin: its public [JSONMethod] methods.</summary>
    public abstract class WebMethodsBase
    {
        /// <summary>
        /// Excluded from JSON, so serialising the methods object does not pull in the application.
        /// </summary>
        [JsonIgnore] public IApplicationWrapper Application { get; set; }
        public virtual void UpdateFeatures(IFeatureManager features) { }
        /// <summary>The method to call for an unknown method name; null refuses it.</summary>
        public virtual MethodInfo UnknownMethodCall(string methodName) => null;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class JSONMethodAttribute(string Description = "", string Returns = "") : Attribute
    {
        public string Description { get; } = Description;
        public string Returns { get; } = Returns;
    }

    [AttributeUsage(AttributeTargets.Method)] public class NoLoginRequiredAttribute(bool HideFromAPI = false) : Attribute { public bool HideFromAPI { get; } = HideFromAPI; }
    [AttributeUsage(AttributeTargets.Method)] public class NoCompressionAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class PermissiveAcceptHeaderAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Parameter)] public class ApiIgnoreAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Parameter)] public class NullOrNotEmptyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)]
    public class UserActionAttribute(string Name) : Attribute { public string Name { get; } = Name; }
    /// <summary>API methods that name their user actions themselves.</summary>
    public interface ICustomUserActions { Dictionary<string, string> CustomActions { get; } }
    [AttributeUsage(AttributeTargets.Field)]
    public class RequiresFeaturesAttribute(params LicenceFeatures[] features) : Attribute { public LicenceFeatures[] Features { get; } = features; }

    /// <summary>Checks a parameter's value before the method runs.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public abstract class ContractValidatorAttribute : Attribute
    {
        public abstract bool Verify(object value);
        /// <summary>
        /// Gives a generic message; subclasses override it for a more specific one.
        /// </summary>
        public virtual Exception Exception(string parameterName) => new ArgumentException($"{parameterName} is not valid.", parameterName);
    }

    public class NotNullOrEmptyAttribute : ContractValidatorAttribute
    {
        /// <summary>
        /// Tests the value's ToString, so null, an empty string or any object whose text is empty
        /// fails, while whitespace passes.
        /// </summary>
        public override bool Verify(object value) => !string.IsNullOrEmpty(value?.ToString());
        public override Exception Exception(string parameterName) => new ArgumentException($"{parameterName} must not be empty.", parameterName);
    }

    /// <summary>
    /// Permission nodes: a node such as "Core.UserManagement.CreateNewUser" comes from an enum
    /// member; a granted node may hold * and ? wildcards, and a leading '-' denies it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RequiresPermissionsAttribute(params object[] nodes) : Attribute
    {
        /// <summary>
        /// Enum members become nodes through EnumToNode; any other object uses its ToString as the
        /// node.
        /// </summary>
        public IEnumerable<string> Nodes { get; } = nodes.Select(n => n is Enum e ? EnumToNode(e) : n.ToString()).ToList();
        public IEnumerable<Type> EnumTypes { get; } = nodes.OfType<Enum>().Select(e => e.GetType()).Distinct().ToList();

        /// <summary>
        /// Takes the first namespace segment, applies the fixed replacement and removes every
        /// "Module" or "Plugin": a namespace starting FooModule gives Foo.
        /// </summary>
        public static string ModuleNameOf(Type type) => type.Namespace.Split('.')[0].Replace("SylaLor", "Core").RegexReplace("Module|Plugin", "");

        /// <summary>
        /// Member CreateNewUser of an enum UserManagementPermissions in namespace FooPlugin gives
        /// "Foo.UserManagement.CreateNewUser".
        /// </summary>
        public static string EnumToNode(Enum value) =>
            $"{ModuleNameOf(value.GetType())}.{value.GetType().Name.Replace("Permissions", "")}.{value}";

        /// <summary>False when a denying node matches, true when a granting one does, else null.</summary>
        public static bool? CalculatePermissionState(string node, IEnumerable<string> granted)
        {
            // Any matching denial returns false at once, even after a matching grant. With grants
            // ["Foo.*", "-Foo.Bar"], Foo.Bar gives false, Foo.Baz gives true and Other.X gives
            // null.
            bool? state = null;
            foreach (string permission in granted ?? [])
            {
                bool deny = permission.StartsWith('-');
                // Matches are whole-node and ignore case; the leading '-' is removed before
                // matching.
                if (!Wildcard.ToRegex(deny ? permission[1..] : permission).IsMatch(node)) continue;
                if (deny) return false;
                state = true;
            }
            return state;
        }

        /// <summary>Drops repeated nodes, keeping the first of each.</summary>
        public static void ReducePermissions(List<string> permissions)
        {
            // Distinct keeps the first occurrence of each node, in order and case-sensitively. The
            // list is refilled in place, so every holder of the reference sees the result.
            var distinct = permissions.Distinct().ToList();
            permissions.Clear();
            permissions.AddRange(distinct);
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class OptionalPermissionsAttribute(params object[] nodes) : Attribute
    {
        public IEnumerable<Type> EnumTypes { get; } = nodes.OfType<Enum>().Select(e => e.GetType()).Distinct().ToList();
    }

    public static class Wildcard
    {
        public static Regex ToRegex(string pattern) =>
            new("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
    }

    public interface IPermissionsTreeNode
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        string Description { get; set; }
        IPermissionsTreeNode Parent { get; set; }
        IList<IPermissionsTreeNode> Children { get; }
        bool ContainsNode(string name);
        IPermissionsTreeNode this[string name] { get; set; }
    }

    public class PermissionsTreeNode : IPermissionsTreeNode
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        [JsonIgnore] public IPermissionsTreeNode Parent { get; set; }
        public IList<IPermissionsTreeNode> Children { get; } = new List<IPermissionsTreeNode>();
        /// <summary>
        /// Built by walking parents up to the root; a parent of some other IPermissionsTreeNode
        /// type ends the chain there.
        /// </summary>
        public string Node => Parent is PermissionsTreeNode p ? $"{p.Node}.{Name}" : Name;

        public void Add(IPermissionsTreeNode node)
        {
            // Parent is set so that the child's Node path includes this node.
            node.Parent = this;
            Children.Add(node);
        }

        public bool ContainsNode(string name) => Children.Any(c => c.Name == name);

        public IPermissionsTreeNode this[string name]
        {
            get => Children.FirstOrDefault(c => c.Name == name);
            set
            {
                // The first child with that name is removed, and the new value is appended at the
                // end of Children.
                var existing = this[name];
                if (existing != null) Children.Remove(existing);
                Add(value);
            }
        }
    }

    public interface IPermissionNodesProvider
    {
        IEnumerable<PermissionsTreeNode> PermissionNodes { get; }
        event EventHandler<EventArgs> NodeCacheInvalidated;
    }

    public interface IAmpSession
    {
        string Username { get; }
        Guid UserId { get; }
        Guid SessionID { get; }
        Guid? RemoteInstanceID { get; }
        Guid? RemoteAuthToken { get; }
        string ExtAuthToken { get; set; }
        bool HasPermission(string node);
        bool HasPermission(Enum node);
    }

    public interface IWebSession : IAmpSession
    {
        bool LoggedIn { get; }
        IList<string> Permissions { get; }
        bool WebsocketsEnabled { get; }
        DateTime LastUpdateTimestamp { get; set; }
        bool? PermissionState(string node);
        void UpdateLastInvoked(string module, string method);
    }

    /// <summary>The session of the API call that the current code runs for.</summary>
    public static class AmpSession
    {
        /// <summary>
        /// AsyncLocal keeps the value per async flow. Once set for a call, it stays visible across
        /// awaits in that call and does not reach concurrent calls.
        /// </summary>
        private static readonly AsyncLocal<IWebSession> current = new();
        public static IWebSession Current { get => current.Value; set => current.Value = value; }
    }

    public interface ISessionInjector
    {
        IWebSession InjectSession(string username, IPAddress source, string sessionType, string reason);
        IWebSession GetSession(Guid sessionId);
    }

    public interface IWSTransferHandler
    {
        FileInfo GetFile(Uri path, IWebSession session);
        System.Threading.Tasks.Task<bool> SetFileAsync(Uri path, IWebSession session, Stream data);
    }

    /// <summary>A message sent to the websocket clients.</summary>
    public class PushedMessage(string module, string type, int priority = 0)
    {
        public string Module { get; } = module;
        public string Type { get; } = type;
        public int Priority { get; } = priority;
    }

    public class PushedMessage<T>(string module, string type, T data, int priority = 0) : PushedMessage(module, type, priority)
    {
        public T Data { get; } = data;
    }

    /// <summary>A method result written to the response as it is.</summary>
    public class HTTPRawResponse
    {
        public string ContentType { get; set; }
        public Stream Data { get; set; }
    }

    public class JSONRawResponse
    {
        public string JSON { get; set; }
        public Stream Stream { get; set; }
    }

    /// <summary>The answer to an API call that failed.</summary>
    public class ErrorResponse(string Title, string StackTrace, string Message = null)
    {
        public string Title { get; } = Title;
        /// <summary>
        /// Message falls back to the title when none is given.
        /// </summary>
        public string Message { get; } = Message ?? Title;
        public string StackTrace { get; } = StackTrace;
    }
}
