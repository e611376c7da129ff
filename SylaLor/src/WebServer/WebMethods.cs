/*
 * Exposes the settings, licence and role operations of the web API, each of them except
 * GetRoleMembers marked as a JSON method. Every settings method first calls BuildSettingSpec and
 * then takes `_methodSyncLock`. Inside the lock it works on two maps keyed by node path:
 * SettingSpecInfo holds the SettingSpec returned to clients, and SettingEntryCache holds the
 * store, section and field (or dynamic provider) behind it. A write goes from SetConfig through
 * limit and permission checks into UpdateSetting. UpdateSetting validates the value, stores it and
 * pushes a "settingValueUpdate" message, masking password-type values as asterisks. The role
 * methods pass straight through to `auth`.
 */
using static CaldaNix.LicencingClient.Licencing;
using SylaLor.Authentication;
using SylaLor.WebServer;
using ModuleShared;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace SylaLor.WebServer
{
    public partial class WebMethods : WebMethodsBase
    {
        /// <summary>
        /// Re-evaluates one setting's selection list and pushes it to clients as "enumrefresh".
        /// Unknown nodes fail, but an evaluation error is only logged and still returns Success.
        /// </summary>
        [JSONMethod]
        // ReSharper disable UnusedMember.Global
        public ActionResult RefreshSettingValueList(string Node)
        // ReSharper restore UnusedMember.Global
        {
            BuildSettingSpec();
            lock (_methodSyncLock)
            {
                // SettingSpecInfo and SettingEntryCache are keyed by the same node path, so a node
                // found here is indexed directly in SettingEntryCache without a TryGetValue.
                if (!this.SettingSpecInfo.TryGetValue(Node, out var setting))
                    return ActionResult.FailureReason($"No such setting node '{Node}'");

                var cache = this.SettingEntryCache[setting.Node];
                var store = cache.Store;

                if (setting.SelectionSource != null)
                {
                    try
                    {
                        // If GetSelectionItems throws, EnumValues keeps its previous list.
                        setting.EnumValues = setting.SelectionSource?.GetSelectionItems(store, this.Application);
                    }
                    catch (Exception e)
                    {
                        this.log.Error($"Failure to evaluate list source for setting: {setting.Node}");
                        this.log.Error(e.Message);
                        this.log.WriteException(e);
                    }

                    // The push happens even after a logged failure, so clients then receive the
                    // previous, unchanged list.
                    this.messagePusher.Push("enumrefresh", new
                    {
                        Node = Node,
                        Options = setting.EnumValues
                    });
                }

                return ActionResult.Success;
            }
        }

        /// <summary>
        /// Scans one assembly for concrete SettingStore subclasses and adds a "[Category &gt;
        /// Subcategory] Name" label for each field marked with WebSettingAttribute, keyed by node
        /// path. Nodes already in the dictionary are left alone, so across several calls the first
        /// assembly to supply a node keeps it.
        /// </summary>
        private static void ExtractSettingNodesFromAssembly(Assembly asm, string excludeNode,
            Dictionary<string, string> nodeToDisplayName)
        {
            IEnumerable<Type> types;
            // Any exception while listing types makes the whole assembly add nothing. ToList
            // forces the listing inside the try.
            try { types = asm.GetTypes().Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(SettingStore))).ToList(); }
            catch { return; }

            foreach (var settingsConfigType in types)
            {
                // The first namespace segment becomes the module name, with "SylaLor" replaced
                // by "Core". For example, "SylaLor.Foo" gives "Core".
                var moduleName = settingsConfigType.Namespace?.Split('.')[0]
                    .Replace("SylaLor", "Core");
                // Types with no namespace have a null moduleName and are skipped.
                if (string.IsNullOrEmpty(moduleName)) continue;

                // BaseType is compared exactly, so only section fields whose type derives directly
                // from SettingSectionStore are scanned, not deeper subclasses.
                foreach (var sectionField in settingsConfigType.GetFields()
                    .Where(f => f.FieldType.BaseType == typeof(SettingSectionStore)))
                {
                    var sectionType = sectionField.FieldType;
                    // A DescriptionAttribute on the section type wins. Otherwise the type name
                    // with "Settings" removed is passed through DeCamelCase.
                    var sectionCat  = sectionType.GetCustomAttribute<DescriptionAttribute>()?.Description
                                      ?? sectionType.Name.Replace("Settings", "").DeCamelCase();

                    foreach (var field in sectionType.GetFields())
                    {
                        var attr = field.GetCustomAttribute<WebSettingAttribute>();
                        if (attr == null) continue;
                        // Node paths have three parts, for example module "Core", section field
                        // "Network" and field "Port" give "Core.Network.Port".
                        var node = $"{moduleName}.{sectionField.Name}.{field.Name}";
                        // Skips the excluded node, nodes already labelled, and fields of any type
                        // whose name starts with "Dictionary" (such as Dictionary`2).
                        if (node == excludeNode || nodeToDisplayName.ContainsKey(node) ||
                            field.FieldType.Name.StartsWith("Dictionary")) continue;

                        // Only the text before the first colon is kept in both the subcategory and
                        // the category.
                        var sub = attr.Subcategory?.Split(':')[0];
                        var disp = string.IsNullOrEmpty(sub)
                            ? $"{sectionCat.Split(':')[0]}"
                            : $"{sectionCat.Split(':')[0]} > {sub}";
                        // For example, category "Server:Main", subcategory "Ports:1" and name
                        // "Port" give "[Server > Ports] Port". A null or empty subcategory gives
                        // "[Server] Port".
                        nodeToDisplayName[node] = $"[{disp}] {attr.Name}";
                    }
                }
            }
        }

        /// <summary>
        /// Evaluates the selection source now, ignoring any cached list. It returns null when the
        /// setting has no selection source and an empty dictionary for an unknown node.
        /// </summary>
        private IDictionary<string, string> GetSingleNodeSelectionItems(string SettingNode)
        {
            BuildSettingSpec();
            lock (_methodSyncLock)
            {
                if (this.SettingSpecInfo.TryGetValue(SettingNode, out var setting))
                {
                    var cache = this.SettingEntryCache[SettingNode];
                    var store = cache.Store;
                    return setting.SelectionSource?.GetSelectionItems(store, this.Application);
                }

                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Refreshes CurrentValue for every setting and rebuilds the cached selection lists.
        /// Sources marked Deferred are not evaluated here; they get a placeholder list instead.
        /// </summary>
        [JSONMethod]
        // ReSharper disable once UnusedMember.Global
        public void RefreshSettingsSourceCache()
        {
            BuildSettingSpec();
            lock (_methodSyncLock)
            {
                foreach (var setting in this.SettingSpecInfo.Values)
                {
                    // GetConfig takes the same lock again, which the lock statement allows on the
                    // same thread. Password values come back already masked as asterisks.
                    setting.CurrentValue = GetConfig(setting.Node).CurrentValue;
                    if (setting.SelectionSource != null)
                    {
                        var cache = this.SettingEntryCache[setting.Node];
                        var store = cache.Store;

                        try
                        {
                            // Deferred is compared with false, so a null Deferred also takes the
                            // placeholder branch below.
                            if (setting.SelectionSource?.Deferred == false)
                            {
                                var count = setting.EnumValues?.Count ?? 0;
                                setting.EnumValues = setting.SelectionSource?.GetSelectionItems(store, this.Application);
                                // Clients are notified only when a list goes from empty or missing
                                // to non-empty. A list that merely changes its entries is not
                                // pushed.
                                if (count == 0 && setting.EnumValues?.Count > 0)
                                {
                                    this.messagePusher.Push("enumrefresh", new
                                    {
                                        Node = setting.Node,
                                        Options = setting.EnumValues
                                    });
                                }
                            }
                            else
                            {
                                // The placeholder list holds only the current value, keyed and
                                // labelled by its string form, so a client can show the selection
                                // without evaluating the source.
                                setting.EnumValues = setting.CurrentValue == null
                                    ? new Dictionary<string, string>()
                                    : new Dictionary<string, string> { { setting.CurrentValue.ToString(), setting.CurrentValue.ToString() } };
                                setting.EnumValuesAreDeferred = true;
                            }
                        }
                        catch (Exception e)
                        {
                            // A failing source is logged and keeps its old list, and the loop goes
                            // on with the remaining settings.
                            this.log.Error($"Failure to evaluate list source for setting: {setting.Node}");
                            this.log.Error(e.Message);
                            this.log.WriteException(e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a setting's selection list, optionally refreshing every setting's list first.
        /// Unknown nodes give an empty dictionary.
        /// </summary>
        [JSONMethod]
        // ReSharper disable UnusedMember.Global
        public IDictionary<string, string> GetSettingValues(string SettingNode, bool WithRefresh = false)
        // ReSharper restore UnusedMember.Global
        {
            // The refresh runs before this method takes the lock and takes the lock on its own.
            if (WithRefresh)
                RefreshSettingsSourceCache();
            BuildSettingSpec();
            lock (_methodSyncLock)
            {
                if (this.SettingSpecInfo.TryGetValue(SettingNode, out var setting))
                {
                    // For a deferred setting the source is evaluated now instead of returning the
                    // placeholder, and that result may be null when there is no source.
                    return (setting.EnumValuesAreDeferred)
                        ? GetSingleNodeSelectionItems(SettingNode)
                        : setting.EnumValues;
                    }

                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Flattens every group in SettingSpecCache into one list of the specs flagged
        /// IsProvisionSpec. ToList builds the list while the lock is still held.
        /// </summary>
        [JSONMethod]
        // ReSharper disable UnusedMember.Global
        public List<SettingSpec> GetProvisionSpec()
        // ReSharper restore UnusedMember.Global
        {
            BuildSettingSpec();
            lock (_methodSyncLock)
            {
                List<SettingSpec> settingSpecs = this.SettingSpecCache
                    .SelectMany(s => s.Value.Where(ss => ss.IsProvisionSpec)).ToList();

                return settingSpecs;
            }
        }

        /// <summary>
        /// Returns the shared SettingSpec for a node after storing its current value in
        /// CurrentValue. Unknown nodes throw ArgumentException.
        /// </summary>
        [JSONMethod]
        public SettingSpec GetConfig(string node)
        {
            BuildSettingSpec();
            lock (_methodSyncLock)
            {
                if (this.SettingEntryCache.TryGetValue(node, out var cache))
                {
                    // The two maps are expected to hold the same keys. A node found in only one of
                    // them throws WTFException.
                    if (!this.SettingSpecInfo.TryGetValue(node, out var cacheEntry))
                        throw new WTFException("Missing setting spec, but it was verified to be in the cache. Watch out for concurrency issues.");

                    if (cache.DynamicSettingsProvider != null)
                    {
                        // Dynamic password settings read the raw value from Backing by the spec's
                        // Tag and expose only asterisks of the same length, for example "abc"
                        // gives "***".
                        if (cache.SettingInfo.CustomFieldType == "Password")
                        {
                            var pwd = cache.DynamicSettingsProvider.Backing.ValueOrDefault(cacheEntry.Tag, string.Empty);
                            cacheEntry.CurrentValue = new string('*', (pwd ?? string.Empty).Length);
                        }
                        else
                        {
                            // Other dynamic settings reload their value from the dynamic source.
                            cacheEntry.RefreshFromDynamicSource();
                        }
                    }
                    else
                    {
                        // Static settings read the field by reflection from the section object.
                        // For password fields a null value masks to an empty string.
                        var field = cache.Field.GetValue(cache.Section);
                        cacheEntry.CurrentValue = cache.SettingInfo.CustomFieldType == "Password"
                            ? new string('*', (field ?? string.Empty).ToString().Length)
                            : field;
                    }

                    return cacheEntry;
                }

                throw new ArgumentException("No such node");
            }
        }

        /// <summary>
        /// Select is lazy, so each GetConfig, and any ArgumentException for an unknown node, runs
        /// only when the result is enumerated, such as during serialization.
        /// </summary>
        [JSONMethod]
        // ReSharper disable UnusedMember.Global
        public IEnumerable<SettingSpec> GetConfigs(string[] nodes)
        // ReSharper restore UnusedMember.Global
        {
            return nodes.Select(n => GetConfig(n));
        }

        /// <summary>
        /// All stops at the first SetConfig whose Status is false. Later entries are then not
        /// applied and the result is false.
        /// </summary>
        [JSONMethod]
        // ReSharper disable UnusedMember.Global
        public bool SetConfigs(Dictionary<string, string> data)
        // ReSharper restore UnusedMember.Global
        {
            return data.All(kvp => SetConfig(kvp.Key, kvp.Value).Status);
        }

        /// <summary>
        /// Checks the configured numeric limits and the per-node permission "Settings.&lt;node&gt;"
        /// before passing the write to UpdateSetting.
        /// </summary>
        [JSONMethod]
        // ReSharper disable UnusedMember.Global
        public ActionResult SetConfig(string node, string value)
        // ReSharper restore UnusedMember.Global
        {
            BuildSettingSpec();
            lock (_methodSyncLock)
            {
                if (this.SettingEntryCache.TryGetValue(node, out var cache))
                {
                    var cacheEntry = this.SettingSpecInfo[node];

                    // Limits apply only when the value parses as an int. For example, with an
                    // upper limit of 100, "150" is rejected unless the user holds the bypass
                    // permission, but "150.5" fails to parse and skips this check.
                    if (
                        config.Global.Limits.NumericValueNodeUpperLimits.TryGetValue(node, out var upperLimit)
                        && !AmpSession.Current.HasPermission(SpecialPermissions.BypassSettingValueLimits)
                        && int.TryParse(value, out var valueInt)
                        && valueInt > upperLimit
                    )
                    {
                        return ActionResult.FailureReason($"Value is too large. Maximum allowed value is {upperLimit}");
                    }

                    // The lower limit follows the same rules as the upper limit.
                    if (
                        config.Global.Limits.NumericValueNodeLowerLimits.TryGetValue(node, out var lowerLimit)
                        && !AmpSession.Current.HasPermission(SpecialPermissions.BypassSettingValueLimits)
                        && int.TryParse(value, out var valueInt1)
                        && valueInt1 < lowerLimit
                    )
                    {
                        return ActionResult.FailureReason($"Value is too low. Minimum allowed value is {lowerLimit}");
                    }

                    // The limit checks run before this permission check, so a user without
                    // permission can still receive a limit message.
                    if (!AmpSession.Current.HasPermission("Settings." + node))
                        return ActionResult.AccessDeniedReason($"The current user does not have permission to modify setting '{node}'.");

                    // The cache entry and the spec are passed here in that order. In UpdateSetting
                    // they arrive as `entry` and `cache`.
                    return UpdateSetting(node, value, cache, cacheEntry);
                }

                return ActionResult.FailureReason($"No such node '{node}'");
            }
        }

        /// <summary>
        /// Validates and applies one value. Here `cache` is the SettingSpec and `entry` is the
        /// cache entry holding the field. The first failing check returns a failure and nothing is
        /// stored.
        /// </summary>
        private ActionResult UpdateSetting(string node, string value, SettingCacheEntry entry, SettingSpec cache)
        {
            lock (_methodSyncLock)
            {
                try
                {
                    // With strict validation the raw value must be a key of the cached list. A
                    // null list rejects every value.
                    if (cache.SelectionSource?.MustValidate == true)
                    {
                        if (!(cache.EnumValues?.ContainsKey(value) ?? false))
                        {
                            this.log.Warning($"Attempt to set {node} to invalid value {value}");
                            return ActionResult.FailureReason(
                                $"'{value}' is not a valid value for '{node}' as strict validation is enabled for this setting and the supplied value does not exist within this settings list of acceptable values.");
                        }
                    }

                    // For the three password field types the value is kept out of the activity
                    // log.
                    if (entry.SettingInfo.CustomFieldType == "Password" ||
                        entry.SettingInfo.CustomFieldType == "RandomPassword" ||
                        entry.SettingInfo.CustomFieldType == "UserPassword")
                    {
                        this.log.Activity($"Protected setting {node} changed.");
                    }
                    else
                    {
                        this.log.Activity($"Changing setting {node} to {value}");
                    }

                    // Provisioned settings are refused only after the change attempt has been
                    // logged.
                    if (cache.ReadOnlyProvision == true)
                    {
                        return ActionResult.FailureReason(
                            $"This setting is part of this instances provisioning specification and can only be changed via ADS or the instance manager.");
                    }
                    else if ((entry.SettingInfo.CustomFieldType == "UDPPort" ||
                             entry.SettingInfo.CustomFieldType == "TCPPort" ||
                             entry.SettingInfo.CustomFieldType == "TCPUDPPort")
                                 && Int32.TryParse(value, out int val)
                                 && val < 1025)
                    {
                        {
                            // A port value that parses below 1025 is refused, for example "80".
                            // Values of 1025 or more fall through to the numeric checks, and
                            // non-numeric values go on to type coercion.
                            return ActionResult.FailureReason(
                                $"Port numbers must be higher than 1024");
                        }
                    }
                    else if (cache.InputType == "number" || cache.InputType == "range")
                    {
                        // An empty or whitespace value skips every numeric check.
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Parsing uses the invariant culture without thousands separators, so
                            // "1.5" parses and "1,5" is rejected.
                            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
                                    out var numHolder))
                            {
                                this.log.Warning($"Attempt to set {node} to non-numeric value {value}");
                                return ActionResult.FailureReason($"'{value}' is not a valid number for '{node}'.");
                            }

                            // MinValue and MaxValue are inclusive bounds, for example with
                            // MaxValue 10 the value "10" passes and "10.5" fails.
                            if (cache.MinValue.HasValue && numHolder < cache.MinValue.Value)
                            {
                                return ActionResult.FailureReason($"The value for '{node}' must be at least {cache.MinValue.Value}");
                            }

                            if (cache.MaxValue.HasValue && numHolder > cache.MaxValue.Value)
                            {
                                return ActionResult.FailureReason($"The value for '{node}' must be at most {cache.MaxValue.Value}");
                            }
                        }
                    }

                    if (cache.InputType?.ToLower() == "url")
                    {
                        // The value is decoded and then spaces are encoded again, for example
                        // "a%20b+c" becomes "a b c" and then "a%20b%20c".
                        value = WebUtility.UrlDecode(value).Replace(" ", "%20");
                    }

                    // Dynamic settings are written to the provider's backing store by Tag, and the
                    // field-based path below is not used.
                    if (cache.DynamicSettingSource != null)
                    {
                        string newValue = value;

                        // For Boolean dynamic settings that have a list, the submitted key is
                        // replaced by the value it maps to before saving.
                        if (cache.EnumValues?.Any() == true && cache.ValType == "Boolean" && cache.EnumValues.TryGetValue(value, out string mappedValue))
                        {
                            newValue = mappedValue;
                        }

                        // The backing dictionary is updated first, and then SaveChanges persists
                        // the same tag and value.
                        cache.DynamicSettingSource.Backing[cache.Tag] = newValue;
                        cache.DynamicSettingSource.SaveChanges(cache.Tag, newValue);

                        // Need pull the special value out from underneath
                        DynamicSettingSpec dynamicSettingSpec = cache.DynamicSettingSource.DynamicSettingSpecs.FirstOrDefault(ds => ds.FieldName == cache.Tag);

                        // A spec with a Special directive makes CurrentValue the result of
                        // ProcessSpecialSetting, which is null for directives it does not handle.
                        if (dynamicSettingSpec != null && !string.IsNullOrWhiteSpace(dynamicSettingSpec.Special))
                        {
                            cache.CurrentValue = ProcessSpecialSetting(dynamicSettingSpec, value);
                        }
                        else
                        {
                            cache.CurrentValue = newValue;
                        }

                        // The mask length comes from the submitted value, not from the mapped
                        // value. A dictionary value is sent as a list of key/value pairs.
                        object pushValue = (dynamicSettingSpec?.InputType == "Password" || dynamicSettingSpec?.InputType == "RandomPassword" || dynamicSettingSpec?.InputType == "UserPassword" ? new string('*', value.Length) : GetPushSettingValue(cache.CurrentValue));
                        messagePusher.Push("settingValueUpdate",
                            new
                            {
                                Node = node,
                                Value = pushValue
                            },
                            modifiedBy: $"Settings.{node}",
                            module: "Core");

                        return ActionResult.Success;
                    }

                    // If coercion returns null for a non-empty value, the value is refused. A null
                    // from an empty or whitespace value is written to the field as is.
                    object coercedValue = StringExtensions.CoerceInto(value, entry.Field.FieldType);

                    if (coercedValue == null && !string.IsNullOrWhiteSpace(value))
                    {
                        this.log.Warning($"Attempt to set {node} to a value that is not valid for {entry.Field.FieldType.Name}: {value}");
                        return ActionResult.FailureReason("The supplied value was invalid.");
                    }

                    // The field is written through reflection directly on the section object held
                    // in the cache entry.
                    entry.Field.SetValue(entry.Section, coercedValue);

                    var evArgs = new SettingModifiedEventArgs(node, entry.Field.Name, coercedValue, entry.SettingInfo);

                    // The section is notified before the store, and both receive the same event
                    // arguments.
                    entry.Section.NotifySettingModified(this, evArgs);
                    entry.Store.NotifySettingModified(this, evArgs);

                    // CurrentValue holds the coerced value, not the submitted string.
                    cache.CurrentValue = coercedValue;

                    // Password types push asterisks matching the submitted value's length. Other
                    // types push the coerced value.
                    object pushValueElse = (entry.SettingInfo.CustomFieldType == "Password" || entry.SettingInfo.CustomFieldType == "RandomPassword" || entry.SettingInfo.CustomFieldType == "UserPassword" ? new string('*', value.Length) : GetPushSettingValue(coercedValue));
                    messagePusher.Push("settingValueUpdate",
                        new
                        {
                            Node = node,
                            Value = pushValueElse
                        },
                        modifiedBy: $"Settings.{node}",
                        module: "Core");

                    return ActionResult.Success;
                }
                catch (Exception e)
                {
                    // The match is on the exact runtime type. These four types become a failure
                    // result, and any other exception, including a subclass of these, is rethrown.
                    if (new[] { typeof(InvalidCastException), typeof(FormatException), typeof(OverflowException), typeof(ArgumentException) }.Contains(e.GetType()))
                    {
                        return ActionResult.FailureReason("Value not valid for this node");
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a dictionary into a list of {Key, Value} objects with string keys, so {1: "a"}
        /// becomes [{Key: "1", Value: "a"}]. A null key becomes "". Other values are returned
        /// unchanged.
        /// </summary>
        private static object GetPushSettingValue(object value)
        {
            if (value is IDictionary dictionary)
            {
                return dictionary.Keys.Cast<object>().Select(key => new { Key = key?.ToString() ?? string.Empty, Value = dictionary[key] }).ToList();
            }

            return value;
        }

        /// <summary>
        /// The key is always sent for activation, whatever QueryOnly is. QueryOnly only controls
        /// whether a restart note is added to a successful result.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(SpecialPermissions.QueryLicenceInformation, SpecialPermissions.ActivateAMP)]
        public async Task<ActionResult<LicenceInfo>> ActivateAMPLicence(string LicenceKey, bool QueryOnly = true)
        {
            var activationResult = await this.Licensing.ActivateLicenceWithResult(LicenceKey);

            if (QueryOnly || !activationResult.Status)
            {
                return activationResult;
            }

            // Because `with` is used, a copy of the result gets the Note, and the activation
            // result itself is left as it was.
            return activationResult with
            {
                Note = "A restart of AMP and the Watchdog may be required to complete license activation.",
            };
        }

        /// <summary>
        /// Handles Special directives of the form "kind:argument". Only "listfile" is handled;
        /// anything else, or a directive without a colon, gives null.
        /// </summary>
        private static object ProcessSpecialSetting(DynamicSettingSpec dynamicSettingSpec, string value)
        {
            // The split keeps at most two parts, so a path containing colons stays whole, for
            // example "listfile:C:\lists\a.txt".
            string[] specialData = dynamicSettingSpec.Special.Split(":".ToCharArray(), 2);

            if (specialData.Length != 2)
                return null;

            if (specialData[0] == "listfile")
            {
                // On special LIST:FILENAME, we want to create a flat file representation of that list (for things like URL control lists)
                string targetPath = Path.GetDirectoryName(specialData[1]);

                // The target file's directory is created when it does not exist.
                if (!Directory.Exists(targetPath))
                    Directory.CreateDirectory(targetPath);

                // The value must be a JSON array of strings. Each element becomes one line of the
                // file, and the list becomes the setting's CurrentValue.
                List<string> valueList = JsonConvert.DeserializeObject<List<string>>(value);

                File.WriteAllLinesAsync(specialData[1], valueList).UnwrapTask();

                return valueList;
            }

            return null;
        }

        /// <summary>
        /// Maps a CLR type name to an HTML input type, for example "Int32" gives "number" and
        /// "Boolean" gives "checkbox". Unlisted names such as "String" give "text".
        /// </summary>
        public static string GetInputType(string fieldType)
        {
            return fieldType switch
            {
                "Boolean"        => "checkbox",
                "DateTime"       => "datetime-local",
                "DateTimeOffset" => "datetime-local",
                "Decimal"        => "number",
                "Int32"          => "number",
                "Int16"          => "number",
                "Int64"          => "number",
                "UInt32"         => "number",
                "UInt16"         => "number",
                "UInt64"         => "number",
                "Double"         => "number",
                "Single"         => "number",
                _                => "text"
            };
        }

        /// <summary>
        /// Returns the role summaries from `auth` unchanged.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(RoleManagementPermissions.ViewRoles)]
        public Task<IEnumerable<AuthRoleSummary>> GetRoleData() => this.auth.GetRoles();

        /// <summary>
        /// Builds an ID-to-name map of all roles. Two roles with the same ID would make
        /// ToDictionary throw.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(RoleManagementPermissions.ViewRoles)]
        public async Task<IDictionary<Guid, string>> GetRoleIds() =>
            (await this.auth.GetRoles()).ToDictionary(kvp => kvp.ID, kvp => kvp.Name);

        /// <summary>
        /// Passes the result of `auth.GetRole` straight through.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(RoleManagementPermissions.ViewRoles)]
        public async Task<AuthRoleSummary> GetRole(Guid RoleId) => await this.auth.GetRole(RoleId);

        /// <summary>
        /// The common-role permission is checked here, so callers with only CreateRole permission
        /// can still create ordinary roles.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(RoleManagementPermissions.CreateRole)]
        [OptionalPermissions(RoleManagementPermissions.CreateCommonRoles)]
        public Task<ActionResult<Guid>> CreateRole(string Name, bool AsCommonRole = false)
        {
            // The refusal is wrapped in a completed task so both branches return the same type.
            if (AsCommonRole && !AmpSession.Current.HasPermission(RoleManagementPermissions.CreateCommonRoles))
            {
                return Task.FromResult(ActionResult<Guid>.AccessDeniedReason("You do not have permission to create common roles."));
            }

            return this.auth.CreateRole(Name, AsCommonRole);
        }

        /// <summary>
        /// Deletion is delegated to `auth`, and its ActionResult is returned as is.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(RoleManagementPermissions.DeleteRoles)]
        public Task<ActionResult> DeleteRole(Guid RoleId) => this.auth.DeleteRole(RoleId);

        /// <summary>
        /// Renaming is delegated to `auth` unchanged.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(RoleManagementPermissions.EditRoleInfo)]
        public Task<ActionResult> RenameRole(Guid RoleId, string NewName) => this.auth.RenameRole(RoleId, NewName);

        /// <summary>
        /// Enabled is nullable and is passed through as given, so null is a third state alongside
        /// true and false.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(RoleManagementPermissions.EditRolePermissions)]
        public Task<ActionResult> SetAMPRolePermission(Guid RoleId, string PermissionNode, bool? Enabled) =>
            this.auth.UpdateRolePermission(RoleId, PermissionNode, Enabled);

        /// <summary>
        /// Returns null when `auth.GetRole` returns null.
        /// </summary>
        [JSONMethod]
        [RequiresPermissions(RoleManagementPermissions.ViewRoles)]
        public async Task<IEnumerable<string>> GetAMPRolePermissions(Guid RoleId) =>
            (await this.auth.GetRole(RoleId))?.Permissions;

        /// <summary>
        /// Has no JSONMethod or permission attribute. It returns null when `auth.GetRole` returns
        /// null.
        /// </summary>
        public async Task<IEnumerable<AuthUserSummary>> GetRoleMembers(Guid RoleId) =>
            (await this.auth.GetRole(RoleId))?.Members;
    }
}
