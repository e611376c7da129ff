/*
 * Defines the settings model: a SettingStore's public fields are SettingSectionStore sections, and
 * each section's public fields hold the values. Both levels are reached by reflection.
 * WebSettingAttribute and the marker attributes on those fields tell readers, writers and the API
 * how a value is keyed, shown and stored. Selection sources build choice lists for a setting.
 * SettingSpec carries what the API shows for one setting, and it can pull its current value from
 * an IDynamicSettingsProvider. SettingModified fires only when some caller invokes
 * NotifySettingModified. Nothing here raises it on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;

namespace ModuleShared
{
    /// <summary>
    /// The primary-constructor parameters are copied into get-only properties, so the arguments
    /// cannot change once built.
    /// </summary>
    public class SettingModifiedEventArgs(string node, string fieldName, object value, WebSettingAttribute setting) : EventArgs
    {
        public string Node { get; } = node;
        public string FieldName { get; } = fieldName;
        public object Value { get; } = value;
        public WebSettingAttribute Setting { get; } = setting;
    }

    /// <summary>A group of settings: its public fields are the values.</summary>
    public abstract class SettingSectionStore
    {
        public event EventHandler<SettingModifiedEventArgs> SettingModified;
        /// <summary>
        /// With no subscribers, the null-conditional makes this a no-op. The sender is passed on as
        /// given rather than replaced by this section.
        /// </summary>
        public void NotifySettingModified(object sender, SettingModifiedEventArgs args) => SettingModified?.Invoke(sender, args);
    }

    /// <summary>A plugin's settings: its public fields are sections (<see cref="SettingSectionStore"/>).</summary>
    public abstract class SettingStore
    {
        public event EventHandler<SettingModifiedEventArgs> SettingModified;
        public void NotifySettingModified(object sender, SettingModifiedEventArgs args) => SettingModified?.Invoke(sender, args);

        /// <summary>
        /// This is recomputed by reflection on every read. It matches only public fields whose type
        /// strictly derives from SettingSectionStore, so a field typed as the abstract base itself
        /// is left out. JsonIgnore keeps it out of JSON output.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public IEnumerable<FieldInfo> SectionFields => GetType().GetFields().Where(f => f.FieldType.IsSubclassOf(typeof(SettingSectionStore)));

        /// <summary>Puts every section back to its defaults.</summary>
        public void Reset()
        {
            // Each section is replaced by a fresh instance from its parameterless constructor, so
            // field initializers supply the defaults. Handlers attached to the old section objects
            // stay on those discarded objects.
            foreach (FieldInfo section in SectionFields)
                section.SetValue(this, Activator.CreateInstance(section.FieldType));
        }

        /// <summary>
        /// The values whose [WebSetting] names a key (inputKeyName, else settingName), keyed by it.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object>> GetAllTaggedValues(bool OmitFalseValues = false, bool OmitEmptyValues = false)
        {
            // This is a lazy iterator. Values are read when the caller enumerates, not when the
            // method is called.
            foreach (FieldInfo sectionField in SectionFields)
            {
                object section = sectionField.GetValue(this);
                foreach (FieldInfo field in sectionField.FieldType.GetFields())
                {
                    // Key is InputKeyName if set, else SettingName. Fields with no attribute, or
                    // with both names empty, are skipped. Example: inputKeyName "" and settingName
                    // "Port" give the key "Port".
                    string key = field.GetCustomAttribute<WebSettingAttribute>()?.Key;
                    if (string.IsNullOrEmpty(key)) continue;
                    object value = field.GetValue(section);
                    // The pattern matches only a boxed bool false. A zero int or a null still
                    // passes.
                    if (OmitFalseValues && value is false) continue;
                    // A null value gives a null ToString, which counts as empty. So do empty
                    // strings and any value whose ToString is "".
                    if (OmitEmptyValues && string.IsNullOrEmpty(value?.ToString())) continue;
                    yield return new KeyValuePair<string, object>(key, value);
                }
            }
        }
    }

    public enum PluginSaveMethod { Ini, INISP, Json, Xml }

    public interface IConfigSerializer
    {
        void Save(SettingStore Store, string Filename = "");
        T Load<T>(string Filename = "", bool AutoSave = true, T ExistingSettingsObject = null) where T : class;
    }

    public interface ISecureValueProvider
    {
        string EncryptValue(string value);
        string DecryptValue(string value, bool returnEmptyOnFailure = false);
    }

    public enum SettingType { Auto, Text, Number, Checkbox, TCPPort, UDPPort, TCPUDPPort, IPAddress, Password }
    public enum SettingProviderHint { None, Password }

    /// <summary>
    /// CustomFieldType resolves in order: an explicit customFieldType, then a non-Auto settingType
    /// name, then "Password" for the Password hint, then provisionType. Example: settingType Auto,
    /// hint None and provisionType "UDP" give "UDPPort". Another example: the default provisionType
    /// "" falls to the discard arm and gives "". PortSummary.FromSettingStores picks up fields
    /// whose type resolves to a port kind.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class WebSettingAttribute(string name, string description = "", bool isAdvanced = false, string inputKeyName = "", string subcategory = "",
        string customFieldType = "", bool requiresRestart = false, string placeholder = "", string provisionType = "", string settingName = "",
        SettingType settingType = SettingType.Auto, SettingProviderHint providerHint = SettingProviderHint.None) : Attribute
    {
        public string Name { get; } = name;
        public string Description { get; } = description;
        public bool IsAdvanced { get; } = isAdvanced;
        public string InputKeyName { get; } = inputKeyName;
        public string SettingName { get; } = settingName;
        public string Subcategory { get; } = subcategory;
        public bool RequiresRestart { get; } = requiresRestart;
        public string Placeholder { get; } = placeholder;
        public string ProvisionType { get; } = provisionType;
        /// <summary>
        /// This is the only settable property, so it is the only one that can be given as a named
        /// argument where the attribute is applied.
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>The key the value is known by outside (a command-line switch or config line).</summary>
        public string Key => string.IsNullOrEmpty(InputKeyName) ? SettingName : InputKeyName;

        /// <summary>The kind of input: given, or worked out from the setting type, hint and provision type.</summary>
        public string CustomFieldType { get; } = !string.IsNullOrEmpty(customFieldType) ? customFieldType
            : settingType != SettingType.Auto ? settingType.ToString()
            : providerHint == SettingProviderHint.Password ? "Password"
            : provisionType switch { "UDP" => "UDPPort", "TCP" => "TCPPort", null => "", _ => provisionType };
    }

    /// <summary>A setting that is asked for when an instance is created.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ProvisionSettingAttribute(string name, string type, object defaultValue, string description = null, string category = null) : Attribute
    {
        public string Name { get; } = name;
        public string Type { get; } = type;
        public object DefaultValue { get; } = defaultValue;
        public string Description { get; } = description;
        public string Category { get; } = category;
    }

    public class ProvisionSettingInfo
    {
        public string Name { get; set; }
        public string Node { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public object DefaultValue { get; set; }
    }

    /// <summary>The choices of a setting come from a static method (no parameters) of a type.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringSelectionSourceAttribute(Type sourceType, string member, bool MustValidate = true, bool Deferred = false) : Attribute
    {
        /// <summary>
        /// These flags are only stored for callers. GetSelectionItems does not consult them.
        /// </summary>
        public bool MustValidate { get; } = MustValidate;
        public bool Deferred { get; } = Deferred;

        public IDictionary<string, string> GetSelectionItems(SettingStore store, IApplicationWrapper app)
        {
            MethodInfo method = sourceType.GetMethod(member, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // A method with no parameters is invoked with null arguments. A method with any
            // parameters is given exactly the store and the app, so its parameters must accept
            // those two.
            object[] args = method.GetParameters().Length == 0 ? null : new object[] { store, app };
            // The returned dictionary is copied, so callers can change the result without touching
            // anything the source method keeps.
            return new Dictionary<string, string>((IDictionary<string, string>)method.Invoke(null, args));
        }
    }

    public static class SelectionSources
    {
        private static Dictionary<string, string> Addresses(params AddressFamily[] families)
        {
            var result = new Dictionary<string, string> { { "0.0.0.0", "Any (0.0.0.0)" } };
            if (families.Contains(AddressFamily.InterNetworkV6)) result["::"] = "Any (::)";
            foreach (var address in NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address))
                if (families.Contains(address.AddressFamily))
                    result[address.ToString()] = address.ToString();
            return result;
        }

        /// <summary>
        /// This method is parameterless, so GetSelectionItems calls it with null arguments.
        /// </summary>
        public static Dictionary<string, string> IPSelectionSource() => Addresses(AddressFamily.InterNetwork);
        public static Dictionary<string, string> IPSelectionSourcev6() => Addresses(AddressFamily.InterNetwork, AddressFamily.InterNetworkV6);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RelatedSettingAttribute(string setting) : Attribute { public string Setting { get; } = setting; }
    /// <summary>
    /// When ReadFromFile decrypts a marked field, it passes EmptyOnFailure as DecryptValue's
    /// returnEmptyOnFailure.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StoreEncryptedAttribute(bool EmptyOnFailure = false) : Attribute { public bool EmptyOnFailure { get; } = EmptyOnFailure; }
    [AttributeUsage(AttributeTargets.Enum)]
    public class WriteAsStringAttribute : Attribute { }
    /// <summary>
    /// Settings.WriteToFile skips the line when the written text is empty. On read, a missing key
    /// sets a string field to "".
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NoWriteIfEmptyAttribute : Attribute { }
    /// <summary>
    /// The writer skips a bool field that is false, and a missing key on read resets it to false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NoWriteIfFalseAttribute : Attribute { }
    /// <summary>
    /// The writer skips an int field that is 0, and a missing key on read resets it to 0.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class NoWriteIfZeroAttribute : Attribute { }
    /// <summary>
    /// The writer leaves fields with this attribute out of the file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class IgnoreSettingAttribute : Attribute { }
    /// <summary>
    /// On read, a value found under "Section.altName" is moved to the field's own key. Example:
    /// alternative "OldPort" on Net.Port turns a "net.oldport" line into Net.Port.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class AlternativeNamesAttribute(params string[] names) : Attribute { public string[] AlternativeNames { get; } = names; }
    [AttributeUsage(AttributeTargets.All)]
    public class EnumDisplayNameAttribute(string name, string description = "", string icon = "") : Attribute
    {
        public string DisplayName { get; } = name;
        public string Description { get; } = description;
        public string Icon { get; } = icon;
    }
    [AttributeUsage(AttributeTargets.All)]
    public class DisplayFieldTypeAttribute(string type) : Attribute { public string DisplayFieldType { get; } = type; }
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field)]
    public class ParameterDescriptionAttribute(string description, string placeholder = "", string suffix = "") : Attribute
    {
        public string Description { get; } = description;
        public string Placeholder { get; } = placeholder;
        public string Suffix { get; } = suffix;
    }

    /// <summary>A setting whose value is kept outside a settings file.</summary>
    public class DynamicSettingSpec
    {
        public string FieldName { get; set; }
        public string Special { get; set; }
        public string InputType { get; set; }
    }

    public interface IDynamicSettingsProvider
    {
        /// <summary>
        /// RefreshFromDynamicSource looks up values here by the spec's Tag.
        /// </summary>
        IDictionary<string, string> Backing { get; }
        IEnumerable<DynamicSettingSpec> DynamicSettingSpecs { get; }
        void SaveChanges(string tag, string value);
    }

    /// <summary>How one setting is shown and changed through the API.</summary>
    public class SettingSpec
    {
        public string Node { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public string InputType { get; set; }
        public string ValType { get; set; }
        public string Tag { get; set; }
        public string Placeholder { get; set; }
        public bool IsAdvanced { get; set; }
        public bool RequiresRestart { get; set; }
        public bool IsProvisionSpec { get; set; }
        public bool? ReadOnlyProvision { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        public object CurrentValue { get; set; }
        public IDictionary<string, string> EnumValues { get; set; }
        public bool EnumValuesAreDeferred { get; set; }
        /// <summary>
        /// JsonIgnore keeps the attribute and provider out of API output. Only the resolved
        /// EnumValues and CurrentValue are sent.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public StringSelectionSourceAttribute SelectionSource { get; set; }
        [Newtonsoft.Json.JsonIgnore] public IDynamicSettingsProvider DynamicSettingSource { get; set; }

        /// <summary>
        /// With no DynamicSettingSource set, the null-conditional sets CurrentValue to null and
        /// overwrites any earlier value.
        /// </summary>
        public void RefreshFromDynamicSource() => CurrentValue = DynamicSettingSource?.Backing.ValueOrDefault(Tag, null);
    }
}
