/*
 * Runs a named JSON web method on a WebMethodsBase instance for one HTTP or websocket request.
 * InvokeMethod resolves the MethodInfo through FindMethod's per-instance cache, falling back to
 * UnknownMethodCall. It then checks the Accept header and MayInvokeMethod's permission rules.
 * Arguments are built by injecting request objects by exact parameter type, or by converting JSON
 * properties matched to parameter names without regard to case, and each is run through its
 * contract validators. The call goes through a compiled delegate cached per MethodInfo, task
 * results are awaited, and wrapped exceptions are rethrown as their first inner exception with the
 * original stack trace.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using static SylaLor.ExtensionMethods;

namespace SylaLor.WebServer;

internal static class MethodInvocation
{
    /// <summary>
    /// Both separators are used so that a nested type name such as "Outer+Inner" reduces to its
    /// last segment, "Inner".
    /// </summary>
    private static readonly char[] TypeSplits = ['.', '+'];

    /// <summary>
    /// Builds a short name for error messages from the text after the last '.' or '+', and for
    /// enums appends the underlying type; an int-backed enum Colour gives "Colour [Enum:Int32]".
    /// </summary>
    private static string GetTypeName(Type theType)
    {
        if (typeof(Enum) != theType.BaseType)
        {
            return theType.ToString().Split(TypeSplits).Last();
        }

        return theType.ToString().Split(TypeSplits).Last() + " [Enum:" + GetTypeName(Enum.GetUnderlyingType(theType)) + "]";
    }

    /// <summary>
    /// Keyed by WebMethodsBase instance rather than by type, so each instance gets its own
    /// name-to-MethodInfo map; the outer dictionary is created on the first FindMethod call.
    /// </summary>
    private static ConcurrentDictionary<WebMethodsBase, ConcurrentDictionary<string, MethodInfo>> MethodsCache = null;

    /// <summary>
    /// Returns the cached MethodInfo, or else the first public method whose name matches exactly. A
    /// method is returned and cached only if it carries JSONMethodAttribute; otherwise the result
    /// is null, and since a miss is not cached the reflection search repeats on every such call.
    /// </summary>
    private static MethodInfo FindMethod(string MethodName, WebMethodsBase MethodsClass)
    {
        if (MethodsCache == null)
        {
            MethodsCache = [];
        }

        ConcurrentDictionary<string, MethodInfo>? CachedMethod;

        // An instance seen for the first time gets an empty map, which is registered before the
        // lookup below fills it.
        if (!MethodsCache.TryGetValue(MethodsClass, out ConcurrentDictionary<string, MethodInfo>? v))
        {
            CachedMethod = [];
            MethodsCache.TryAdd(MethodsClass, CachedMethod);
        }
        else
        {
            CachedMethod = v;
        }

        if (CachedMethod.TryGetValue(MethodName, out MethodInfo Method))
        {
            return Method;
        }

        // Array.Find takes the first match, so when overloads share a name only the first one from
        // GetMethods is considered.
        MethodInfo? ReturnMethod = Array.Find(MethodsClass.GetType().GetMethods(), m => m.Name.Equals(MethodName, StringComparison.InvariantCulture));

        // Covers both a name with no method at all and a method without JSONMethodAttribute.
        if (ReturnMethod?.GetCustomAttribute<JSONMethodAttribute>() == null)
        {
            return null;
        }

        CachedMethod.TryAdd(MethodName, ReturnMethod);

        return ReturnMethod;
    }

    /// <summary>
    /// List of content types we accept for API requests; if none are sent an error will be returned.
    /// </summary>
    public static readonly string[] AcceptContentTypes = ["application/json", "text/javascript", "application/vnd.caldanix-ampapi"];

    /// <summary>
    /// Does a substring test on the whole Accept header text. "application/json; charset=utf-8" or
    /// a list naming several types passes if any accepted type appears in it, while an absent
    /// header becomes an empty string and fails.
    /// </summary>
    private static bool RequestIsValid(HttpRequest Request) => Array.Exists(AcceptContentTypes, c => Request.Headers.Accept.ToString().Contains(c));

    /// <summary>
    /// Invokes a JSON method on the specified <see cref="WebMethodsBase"/> class using the provided <see cref="HttpContext"/> and <see cref="IWebSession"/>.
    /// </summary>
    /// <param name="MethodName">The name of the method to invoke.</param>
    /// <param name="Data">The JSON data to pass as arguments to the method.</param>
    /// <param name="context">The <see cref="HttpContext"/> for the current request.</param>
    /// <param name="Session">The <see cref="IWebSession"/> for the current session.</param>
    /// <param name="MethodsClass">The <see cref="WebMethodsBase"/> class to invoke the method on.</param>
    /// <param name="RealIP">The real IP address of the client.</param>
    /// <returns>The result of the method invocation.</returns>
    /// <exception cref="MissingMethodException">Thrown when the specified method is not found.</exception>
    /// <exception cref="UnauthorizedAccessException">Thrown when the user does not have permission to use the specified method.</exception>
    /// <exception cref="MissingFieldException">Thrown when a required parameter is missing.</exception>
    public static async Task<object?> InvokeMethod(string MethodName, JObject Data, HttpContext context, IWebSession Session, WebMethodsBase MethodsClass, IPAddress RealIP)
    {
        // Resolution order is the cached or reflected JSON method, then the class's
        // UnknownMethodCall, and if both give null a MissingMethodException.
        MethodInfo Method = FindMethod(MethodName, MethodsClass) ?? MethodsClass.UnknownMethodCall(MethodName) ?? throw new MissingMethodException("No such web method '" + MethodName + "'");

        if (Method.GetCustomAttribute<NoCompressionAttribute>() is not null)
        {
            // Methods marked NoCompression get an identity content encoding on the response.
            context.Response.Headers.ContentEncoding = new StringValues("identity");
        }

        // Websocket calls reuse the upgrade request, which carries no Accept header, so only
        // plain HTTP calls are checked.
        if (!context.WebSockets.IsWebSocketRequest && RequestIsValid(context.Request) == false && Method.GetCustomAttribute<PermissiveAcceptHeaderAttribute>() is null)
        {
            // The error is returned as a value rather than thrown, and the method is never
            // invoked.
            return new ErrorResponse("Invalid accept header value", "'accept' header value must be one of " + string.Join(", ", AcceptContentTypes));
        }

        // On failure, FailingPermissionNode names the first check that failed so the message can
        // show it.
        if (!MayInvokeMethod(Method, Session, out string FailingPermissionNode))
        {
            string DefaultErrorMsg = $"You do not have permission to use this method ({MethodsClass.GetType().Namespace}.{MethodName}) at this time. This method requires the {FailingPermissionNode} permission.";
            // A denial is returned as a value only for these return types, ActionResult<T> for any
            // T. Everything else throws.
            if (Method.ReturnType == typeof(ActionResult) || (Method.ReturnType.IsGenericType && Method.ReturnType.GetGenericTypeDefinition() == typeof(ActionResult<>)) || Method.ReturnType == typeof(Task<ActionResult>))
            {
                return ActionResult.AccessDeniedReason((RawString)DefaultErrorMsg);
            }
            else
            {
                throw new UnauthorizedAccessException(DefaultErrorMsg);
            }
        }

        // The compiled delegate is built on the first call for each MethodInfo and reused
        // afterwards.
        var methodInvoker = _methodCache.GetOrAdd(Method, CreateMethodInvoker);

        // A parameter whose declared type exactly matches a key receives that request object
        // instead of JSON data, so a JObject parameter always gets the whole body. A base or
        // derived type does not match and falls through to the name lookup.
        var MethodParameters = new Dictionary<Type, object>
                               {
                                   { typeof(Microsoft.AspNetCore.Http.HttpRequest), context.Request },
                                   { typeof(Microsoft.AspNetCore.Http.HttpContext), context },
                                   { typeof(IWebSession), Session },
                                   { typeof(WebSession), Session },
                                   { typeof(IPAddress), RealIP },
                                   { typeof(JObject), Data },
                               };

        ParameterInfo[] Parameters = Method.GetParameters();
        // Slots for ApiIgnore parameters are never written and stay null.
        object?[] Arguments = new object[Parameters.Length];

        // Get our dictionaries set
        Dictionary<string, JToken> props = Data.Properties().ToDictionary(p => p.Name.ToLowerInvariant(), p => p.Value);

        // Property names in Data were lowercased into props, so two properties that differ only by
        // case make ToDictionary throw before this loop runs.
        for (int I = 0; I < Parameters.Length; I++)
        {
            ParameterInfo Parameter = Parameters[I];

            // An ApiIgnore parameter gets neither an injected nor a supplied value, even when the
            // JSON contains one with its name.
            if (Parameter.GetCustomAttribute<ApiIgnoreAttribute>() != null)
            {
                continue;
            }

            if (MethodParameters.TryGetValue(Parameter.ParameterType, out var methodParam))
            {
                Arguments[I] = methodParam;
                continue;
            }

            object? ArgumentToSet = null;
            Type parameterType = Parameter.ParameterType;

            // Look for a supplied value matching the parameter name
            if (props.TryGetValue(Parameter.Name.ToLowerInvariant(), out JToken val))
            {
                // Convert the supplied value into the parameter's type
                try
                {
                    // Newtonsoft performs the conversion, and a JSON null comes back as null here.
                    ArgumentToSet = val.ToObject(parameterType);

                    // For a string parameter, a JSON null becomes "" so it passes the
                    // missing-argument check below.
                    if (ArgumentToSet == null && parameterType == typeof(string))
                    {
                        ArgumentToSet = "";
                    }
                }
                catch (Exception e) when (Nullable.GetUnderlyingType(parameterType) != null)
                {
                    // Nothing to do here, we handle this properly below!
                    ArgumentToSet = null;
                }
                catch (Exception ex)
                {
                    // For a non-nullable type a failed conversion is only logged, and
                    // ArgumentToSet stays null, so a required parameter then hits the
                    // MissingFieldException below.
                    Utilities.DefaultLogger.WriteException(ex);
                    Utilities.DefaultLogger.Error($"Unable to convert parameter '{Parameter.Name}' with value '{val}' to type '{GetTypeName(parameterType)}'");
                }
            }
            else if (Parameter.IsOptional)
            {
                // An absent optional parameter takes its declared default, while an absent
                // required one stays null.
                ArgumentToSet = Parameter.DefaultValue;
            }

            // Null is allowed for optional parameters, for parameters marked NullOrNotEmpty and
            // for Nullable<T>. A required int missing from Data throws, while a required int?
            // receives null.
            if (ArgumentToSet == null && Parameter.IsOptional == false && Parameter.GetCustomAttribute<NullOrNotEmptyAttribute>() is null)
            {
                if (Parameter.ParameterType.IsGenericType == false || Parameter.ParameterType.GetGenericTypeDefinition() != typeof(Nullable<>))
                {
                    throw new MissingFieldException($"{Method.Name} method requires {Parameter.Name}({GetTypeName(Parameter.ParameterType)}) argument.");
                }
            }

            // Validators see the final value, including null and any applied default.
            VerifyContracts(Parameter, ArgumentToSet);

            Arguments[I] = ArgumentToSet;
        }

        try
        {
            Stopwatch sw = new();
            sw.Start();
            // The session is published to AmpSession.Current before the method body runs.
            AmpSession.Current = Session;
            object? Result = methodInvoker(MethodsClass, Arguments);
            // Arm order matters: the two typed task results are awaited directly, and any other
            // Task falls to the reflection arm, which must stay after them.
            object? ResultValue = Result switch
            {
                Task<ActionResult> taskResult => await taskResult,
                Task<JSONRawResponse> taskRawResult => await taskRawResult,
                Task task => await task.ContinueWith(a => {
                    try
                    {
                        // A plain Task has no result, though its runtime type may show one.
                        return Method.ReturnType == typeof(Task) ? null : task.GetType().GetProperty("Result")?.GetValue(task);
                    }
                    catch (Exception ex)
                    {
                        Utilities.DefaultLogger.Error($"Error getting result from task for {MethodName}: {ex.Message}");
                        Utilities.DefaultLogger.WriteException(ex);
                        throw;
                    }
                }),
                _ => Result
            };
            // The timing spans invocation and awaiting. Calls over 2000 ms are logged at debug
            // level, but only when they complete without throwing.
            if (sw.ElapsedMilliseconds > 2000)
            {
                Utilities.DefaultLogger.Debug($"Slow method invocation: {MethodName} took {sw.ElapsedMilliseconds}ms to complete.");
            }

            return ResultValue;
        }
        // We want to capture for possible aggregation.
        catch (TargetInvocationException tie)
        {
            Exception e = tie.InnerException;

            if (e is AggregateException ae)
            {
                // Flatten expands nested aggregates, and only the first inner exception is kept;
                // any others are dropped.
                e = ae.Flatten().InnerExceptions[0];
            }

            // ExceptionDispatchInfo.Throw always throws and keeps the original stack trace; the
            // throw after it exists only to satisfy the compiler.
            ExceptionDispatchInfo.Capture(e).Throw();

            throw e;
        }
        catch (AggregateException ae)
        {
            // An AggregateException reaching here directly is reduced in the same way to its first
            // flattened inner exception.
            var baseEx = ae.Flatten().InnerExceptions[0];
            ExceptionDispatchInfo.Capture(baseEx).Throw();
            throw baseEx;
        }
    }


    /// <summary>
    /// Lambda cache to avoid re-doing the reflection each time
    /// </summary>
    private static readonly ConcurrentDictionary<MethodInfo, Func<object, object[], object>> _methodCache = new ();

    /// <summary>
    /// Compiles an expression tree equivalent to (instance, args) =&gt;
    /// (object)((Declaring)instance).M((T0)args[0], ...). A static method ignores the instance
    /// argument.
    /// </summary>
    private static Func<object, object[], object> CreateMethodInvoker(MethodInfo methodInfo)
    {
        var instanceParam = Expression.Parameter(typeof(object), "instance");
        var argumentsParam = Expression.Parameter(typeof(object[]), "arguments");

        var isStatic = methodInfo.IsStatic;

        // A wrong instance type fails at call time with an InvalidCastException from this
        // conversion.
        var instance = isStatic ? null : Expression.Convert(instanceParam, methodInfo.DeclaringType);

        var parameters = methodInfo.GetParameters().Select((param, index) => Expression.Convert(Expression.ArrayIndex(argumentsParam, Expression.Constant(index)), param.ParameterType)).ToArray();

        var call = isStatic ? Expression.Call(methodInfo, parameters) : Expression.Call(instance, methodInfo, parameters);

        Expression conversion;

        // A void method yields null through a block whose last value is a null constant, while
        // other results are boxed to object.
        if (methodInfo.ReturnType == typeof(void))
        {
            conversion = Expression.Block(call, Expression.Constant(null));
        }
        else
        {
            conversion = Expression.Convert(call, typeof(object));
        }

        return (Func<object, object[], object>)Expression.Lambda(typeof(Func<object, object[], object>), conversion, instanceParam, argumentsParam).Compile();
    }

    /// <summary>
    /// Each ContractValidatorAttribute on the parameter checks the value in turn, and the first
    /// failing one throws the exception that validator builds from the parameter name.
    /// </summary>
    private static void VerifyContracts(ParameterInfo Parameter, object? Value)
    {
        IEnumerable<ContractValidatorAttribute> validators = Parameter.GetCustomAttributes().OfType<ContractValidatorAttribute>();

        if (!validators.Any())
        {
            return;
        }

        foreach (ContractValidatorAttribute validator in validators)
        {
            if (!validator.Verify(Value))
            {
                throw validator.Exception(Parameter.Name);
            }
        }
    }

    /// <summary>
    /// Checks run in order. NoLoginRequired admits anyone, even with no session. Otherwise the
    /// session must exist and be logged in, and "*" grants everything. Then the method node is
    /// checked, and finally every RequiresPermissions node must be held. On success
    /// FailingPermissionNode stays "UNKNOWN".
    /// </summary>
    private static bool MayInvokeMethod(MethodInfo Method, IWebSession Session, out string FailingPermissionNode)
    {
        const string DefaultFailingPermissionNode = "UNKNOWN";
        FailingPermissionNode = DefaultFailingPermissionNode;

        var MayInvoke = false;

        if (Method.GetCustomAttributes<NoLoginRequiredAttribute>().FirstOrDefault() is not null)
        {
            return true;
        }

        if (Session is null)
        {
            FailingPermissionNode = "Session.Exists";
            return false;
        }

        if (Session.LoggedIn == false)
        {
            FailingPermissionNode = "Session.LoggedIn";
            return false;
        }

        if (Session.Permissions.Contains("*"))
        {
            return true;
        }

        // The module name is the first namespace segment, replaced by "Core" for methods declared
        // in this assembly. A method Ping in namespace Foo.Bar from another assembly checks
        // "Methods.Foo.Ping".
        string ModuleName = Method.DeclaringType.Namespace.Split('.')[0];

        if (Method.DeclaringType.Assembly == Assembly.GetExecutingAssembly())
        {
            ModuleName = "Core";
        }

        RequiresPermissionsAttribute? PermissionsRequired = Method.GetCustomAttribute<RequiresPermissionsAttribute>();
        string MethodPermissionNode = "Methods." + ModuleName + "." + Method.Name;

        // Only a result equal to false denies here. The nodes from RequiresPermissions are checked
        // separately below through HasPermission.
        if (Session.PermissionState(MethodPermissionNode) == false)
        {
            FailingPermissionNode = MethodPermissionNode;
            return false;
        }

        if (PermissionsRequired != null)
        {
            // The loop stops at the first node not held and records it. An attribute with an empty
            // Nodes list leaves MayInvoke false, so the call is denied with "UNKNOWN".
            foreach (var node in PermissionsRequired.Nodes)
            {
                if (Session.HasPermission(node))
                {
                    MayInvoke = true;
                }
                else
                {
                    FailingPermissionNode = node;
                    MayInvoke = false;
                    break;
                }
            }
        }
        else
        {
            MayInvoke = true;
        }

        return MayInvoke;
    }
}
