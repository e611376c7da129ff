using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using ModuleShared;

namespace SylaLor;

/// <summary>
/// Contains extension methods for WebMethodsBase
/// </summary>
public static class WebMethodsBaseExtensions
{
    /// <summary>
    /// Retrieves the permissions tree for the specified web methods class.
    /// </summary>
    /// <param name="wmb">The web methods class for which to retrieve the permissions tree.</param>
    /// <param name="instanceInfo">The <see cref="IAMPInstanceInfo"/> associated with the permissions tree to be returned, generally this is available in the module <see cref="ModuleDefinition"/></param>
    /// <returns>The permissions tree for the specified web methods class.</returns>
    public static PermissionsTreeNode GetPermissions(this WebMethodsBase wmb, IAMPInstanceInfo instanceInfo)
    {
        Type webMethodType = wmb.GetType();

        // Only the first segment of the namespace names the module, so "SylaLor.Foo.Bar" yields
        // "SylaLor". The namespace is assumed non-null; a type in the global namespace would
        // throw here.
        string moduleName = webMethodType.Namespace!.Split('.')[0];

        // The core assembly's root namespace is reported as "Core", and "Module" or "Plugin" is
        // stripped, so "FooModule" becomes "Foo". This has to match the module name that
        // MayInvokeMethod builds permission nodes from.
        PermissionsTreeNode permissionTree = new()
        {
            Name = moduleName.Replace("SylaLor", "Core").RegexReplace("Module|Plugin", ""),
            DisplayName = webMethodType.GetCustomAttribute<EnumDisplayNameAttribute>()?.DisplayName ?? webMethodType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName,
            Description = webMethodType.GetCustomAttribute<DescriptionAttribute>()?.Description ?? ""
        };

        // Only JSON-exposed methods add permission enums, so an enum used only by hidden methods
        // never reaches the tree.
        IEnumerable<MethodInfo> methods = webMethodType.GetMethods().Where(m => m.GetCustomAttribute<JSONMethodAttribute>() != null);
        List<Type> permissionTypes = [];

        foreach (MethodInfo method in methods)
        {
            RequiresPermissionsAttribute? permissionsRequired = method.GetCustomAttribute<RequiresPermissionsAttribute>();
            OptionalPermissionsAttribute? optionalPermissions = method.GetCustomAttribute<OptionalPermissionsAttribute>();

            // Required and optional enums are merged; one enum shared by several methods is
            // collapsed by the Distinct below.
            permissionTypes.AddRange(permissionsRequired?.EnumTypes ?? []);
            permissionTypes.AddRange(optionalPermissions?.EnumTypes ?? []);
        }

        // Each enum becomes one node under the module root, in the order it was first seen.
        foreach (Type permissionEnum in permissionTypes.Distinct())
        {
            PermissionsTreeNode moduleNode = new()
            {
                // Strip off the "Permissions" suffix from the enum name
                Name = permissionEnum.Name.Replace("Permissions", ""),
                Description = permissionEnum.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "",
                Parent = permissionTree
            };

            foreach (string permission in Enum.GetNames(permissionEnum))
            {
                MemberInfo? permissionsMember = permissionEnum.GetMember(permission).FirstOrDefault();
                RequiresFeaturesAttribute? featuresRequired = permissionsMember?.GetCustomAttribute<RequiresFeaturesAttribute>();

                // A permission is left out when the instance lacks any one of its required
                // features. That keeps the tree to what this instance can actually grant.
                if (featuresRequired != null && featuresRequired.Features.Any(f => !instanceInfo.HasFeature(f)))
                {
                    continue;
                }

                PermissionsTreeNode childNode = new()
                {
                    Name = permission,
                    DisplayName = permissionsMember?.GetCustomAttribute<EnumDisplayNameAttribute>()?.DisplayName,
                    Description = permissionsMember?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "",
                    Parent = moduleNode
                };

                moduleNode.Children.Add(childNode);
            }

            // An enum whose members are all filtered out still adds a node, with no children.
            permissionTree.Add(moduleNode);
        }

        return permissionTree;
    }

    /// <summary>
    /// Retrieves a dictionary of JSON methods and their corresponding information for the specified WebMethodsBase instance.
    /// </summary>
    /// <param name="wmb">The WebMethodsBase instance.</param>
    /// <param name="AnonymousOnly">Optional. Specifies whether to include only methods that allow anonymous access. Default is false.</param>
    /// <returns>A dictionary containing method names as keys and their corresponding MethodInfoSummary as values.</returns>
    public static Dictionary<string, MethodInfoSummary> GetMethodList(this WebMethodsBase wmb, bool AnonymousOnly = false)
    {
        Dictionary<string, MethodInfoSummary> Methods = [];

        foreach (MethodInfo m in wmb.GetType().GetMethods())
        {
            NoLoginRequiredAttribute? noLoginRequired = m.GetCustomAttribute<NoLoginRequiredAttribute>();

            // In anonymous mode a method is listed only if it needs no login and is not hidden
            // from the API. The JSON check below still applies.
            if (AnonymousOnly && (noLoginRequired == null || noLoginRequired.HideFromAPI))
            {
                continue;
            }

            JSONMethodAttribute? jsonAttribute = m.GetCustomAttribute<JSONMethodAttribute>();

            if (jsonAttribute == null)
            {
                continue;
            }

            // Parameters marked ApiIgnore are filled by the server, not the caller, so they are
            // kept out of the published signature.
            List<MethodParameterSummary> parameters = m.GetAPIParameters()
                                                       .Where(p => p.GetCustomAttribute<ApiIgnoreAttribute>() == null)
                                                       .Select(MethodParameterSummary.FromParameterInfo)
                                                       .ToList();

            MethodInfoSummary methodInfoSummary = new()
            {
                Parameters = parameters,
                ReturnTypeName = m.ReturnType.GetFriendlyTypeName(true),
                IsComplexType = m.ReturnType.IsComplexType(),
                RequiredPermissions = m.GetCustomAttribute<RequiresPermissionsAttribute>()?.Nodes ?? [],
                Description = jsonAttribute.Description,
                Returns = jsonAttribute.Returns,
                Method = m
            };

            // Add throws on a duplicate key, so two public JSON overloads with the same name make
            // listing fail.
            Methods.Add(m.Name, methodInfoSummary);
        }

        return Methods;
    }


    /// <summary>
    /// Retrieves a list of custom user actions that can be performed by a user.
    /// </summary>
    /// <param name="wmb">The WebMethodsBase instance.</param>
    /// <returns>A dictionary containing the action names as keys and their corresponding display names as values.</returns>
    /// <exception cref="InvalidOperationException">Thrown when a method does not have a valid signature for a user action.</exception>
    public static Dictionary<string, string> GetUserActionList(this WebMethodsBase wmb)
    {
        // A class that supplies its own action list skips the reflection scan completely, and no
        // signature checks are run.
        if (wmb is ICustomUserActions ua)
        {
            return ua.CustomActions;
        }

        Dictionary<string, string> availableActions = [];

        foreach (MethodInfo m in wmb.GetType().GetMethods())
        {
            UserActionAttribute? userAction = m.GetCustomAttribute<UserActionAttribute>();

            if (userAction == null)
            {
                continue;
            }

            ParameterInfo[]? parameters = m.GetAPIParameters().ToArray();

            // The check runs on API-visible parameters only, so injected server parameters do not
            // count against the single-string rule.
            if (parameters.Length != 1 || parameters[0].ParameterType != typeof(String))
            {
                throw new InvalidOperationException("Method " + m.Name + " is not a valid user action. User actions may only take a single argument of type 'string'.");
            }

            // Keyed by method name, so overloaded user actions would throw on Add.
            availableActions.Add(m.Name, userAction.Name);
        }

        return availableActions;
    }
}
