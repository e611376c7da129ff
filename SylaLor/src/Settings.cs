using SylaLor;
using SylaLor.Providers;
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.RateLimiting;
using System.Web;

namespace SylaLor
{
    public static class Settings
    {
        public static bool StoreIPsAsMACs
        {
            get;
            set;
        } = false;

        public static ISecureValueProvider? ValueCrypto { get; set; } = null;

        private static string? MACAddressFromIPAddress(string IP)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                 .Where(i => i.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.ToString() == IP) != null)
                .Select(i => i.GetPhysicalAddress().ToString()).FirstOrDefault();
        }

        private static string? IPAddressFromMACAddress(string MAC)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
             .Where(i => i.GetPhysicalAddress().ToString() == MAC)
             .Select(i => i.GetIPProperties().UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString()).FirstOrDefault();
        }

        public static void WriteToFile(string FileName, SettingStore Store, bool Comments = true, string KVPSeparator = "=", string CommentCharacter = "#", bool WriteHeadings = false)
        {
            if (string.IsNullOrWhiteSpace(FileName))
                throw new ArgumentException("Filename cannot be empty", nameof(FileName));
            if (Store == null)
                throw new ArgumentNullException(nameof(Store));

            //This will assure that the config file is not read only (but will fail if DAC/ACLs prevent modification, etc.)
            //Once the config file has been written to a temporary location, it is copied over the main configuration file.

            try
            {
                if (File.Exists(FileName))
                    File.SetAttributes(FileName, FileAttributes.Normal);


                string tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                using (StreamWriter config = new StreamWriter(tempFile))
                {

                    string CommentLine = $"{CommentCharacter}{new string('#', 31)}";

                    if (Comments)
                    {
                        config.WriteLine($"{CommentCharacter}AMP Configuration File");
                        config.WriteLine(CommentLine);
                        config.WriteLine($"{CommentCharacter}DO NOT EDIT WHILE AMP IS RUNNING");
                        config.WriteLine(CommentLine);
                    }

                    foreach (var field in Store.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (field.GetCustomAttribute<CompilerGeneratedAttribute>() != null)
                            continue;

                        object SettingCategory = field.GetValue(Store);
                        string SettingName = field.Name;

                        if (Comments)
                        {
                            config.WriteLine();
                            config.WriteLine(CommentLine);
                            config.WriteLine($"{CommentCharacter} {SettingName}");
                            config.WriteLine(CommentLine);
                        }

                        if (WriteHeadings)
                        {
                            config.WriteLine($"[{SettingName}]");
                        }

                        foreach (var fV in SettingCategory.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                        {
                            object VObj = fV.GetValue(SettingCategory);
                            string value = fV.FieldType.IsGenericType ? JsonConvert.SerializeObject(VObj) : (fV.GetValue(SettingCategory) ?? "").ToString();

                            //If NoWriteIfEmptyAttribute is set and all conditions are met, don't write it.
                            if (fV.GetCustomAttribute<NoWriteIfEmptyAttribute>() != null && value.IsNullOrEmpty())
                                continue;
                            //If NoWriteIfFalseAttribute is set and all conditions are met, don't write it.
                            if (fV.GetCustomAttribute<NoWriteIfFalseAttribute>() != null && fV.FieldType == typeof(bool) && fV.GetValue<bool>(SettingCategory) == false)
                                continue;
                            //If NoWriteIfZeroAttribute is set and all conditions are met, don't write it.
                            if (fV.GetCustomAttribute<NoWriteIfZeroAttribute>() != null && fV.FieldType == typeof(int) && fV.GetValue<int>(SettingCategory) == 0)
                                continue;

                            //If the FieldInfo has an ignore attribute, dont do anything.
                            if (fV.GetCustomAttribute<IgnoreSettingAttribute>() != null)
                                continue;
                            //Process the description, if it exists.
                            var desc = fV.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>();
                            if (desc != null && Comments)
                            {
                                string descLine = $"{CommentCharacter} {SettingName}.{fV.Name} - {desc.Description}";
                                config.WriteLine(descLine);
                            }

                            WebSettingAttribute? WSA = fV.GetCustomAttribute<WebSettingAttribute>();

                            if (WSA != null && WSA.CustomFieldType == "IPAddress" && StoreIPsAsMACs)
                            {
                                var MAC = MACAddressFromIPAddress(value);
                                if (!string.IsNullOrEmpty(MAC))
                                    value = MAC;
                            }

                            //If the StoreEncrypted attribute is set, store it encrypted.
                            if (fV.GetCustomAttribute<StoreEncryptedAttribute>() != null)
                            {
                                value = ValueCrypto?.EncryptValue(value) ?? value;
                            }

                            string pair = WriteHeadings ? $"{fV.Name}{KVPSeparator}{value}" : $"{SettingName}.{fV.Name}{KVPSeparator}{value}";
                            config.WriteLine(pair);
                        }
                    }

                    config.Close();

                    if (File.Exists(FileName))
                        File.Copy(FileName, FileName + ".old", true);


                    if (System.OperatingSystem.IsWindows())
                        File.SetAttributes(tempFile, FileAttributes.Temporary);

                    File.Copy(tempFile, FileName, true);
                    File.Delete(tempFile);
                }
            }
            catch (Exception e)
            {
                Utilities.DefaultLogger.Error($"Unable to write configuration file '{FileName}'  - {e}");
            }
        }

        public static void ReadFromFile(string FileName, SettingStore Store, string KVPSeparator = "=", bool HasHeaders = false)
        {
            // Read the settings into a temporary dictionary

            Dictionary<string, string> settings = new Dictionary<string, string>();
            using (StreamReader config = new StreamReader(FileName))
            {
                string headingKey = "";
                while (!config.EndOfStream)
                {
                    string? line = config.ReadLine();

                    if (line.StartsWith('#') || line.StartsWith(';') || line.IsNullOrEmpty())
                        continue;

                    if (HasHeaders && line.Match(@"^\[(.+?)\]$", out Match heading))
                    {
                        headingKey = heading.Groups[1].Value.ToLowerInvariant() + ".";
                        continue;
                    }

                    string[] kvp = line.Split(new string[] { KVPSeparator }, 2, StringSplitOptions.None);

                    if (kvp.Length >= 2)
                    {
                        kvp[0] = kvp[0].ToLowerInvariant();
                        if (HasHeaders)
                            kvp[0] = headingKey + kvp[0];

                        settings[kvp[0].Trim()] = kvp[1];
                    }

                }

                //Then, iterate over the fields of the settings object
                foreach (var field in Store.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (field.GetCustomAttribute<CompilerGeneratedAttribute>() != null)
                        continue;

                    object SettingCategory = field.GetValue(Store);

                    if (SettingCategory == null)
                        continue;

                    string SettingGroup = field.Name;
                    foreach (var fV in SettingCategory.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    {
                        string searchingKey = (SettingGroup + "." + fV.Name).ToLowerInvariant();

                        AlternativeNamesAttribute? ANA = fV.GetCustomAttribute<AlternativeNamesAttribute>();
                        if (ANA != null)
                        {
                            foreach (string altName in ANA.AlternativeNames)
                            {
                                string searchingAltKey = (SettingGroup + "." + altName).ToLowerInvariant();
                                if (settings.TryGetValue(searchingAltKey, out string altValue))
                                {
                                    settings[searchingKey] = altValue;
                                    settings.Remove(searchingAltKey);
                                }
                            }
                        }

                        // Search for the value of the setting in the dictionary using the key, if found, set it
                        if (settings.TryGetValue(searchingKey, out string value))
                        {
                            StoreEncryptedAttribute? encr = fV.GetCustomAttribute<StoreEncryptedAttribute>();
                            if (encr != null && ValueCrypto != null)
                            {
                                value = ValueCrypto.DecryptValue(value, encr.EmptyOnFailure);
                            }

                            SetFieldValue(value, SettingCategory, fV);
                        }
                        else //the setting was not found, default the settings
                        {
                            if (fV.GetCustomAttribute<NoWriteIfEmptyAttribute>() != null && fV.FieldType == typeof(string))
                            {
                                fV.SetValue(SettingCategory, "");
                            }
                            else if (fV.GetCustomAttribute<NoWriteIfFalseAttribute>() != null && fV.FieldType == typeof(bool))
                            {
                                fV.SetValue(SettingCategory, false);
                            }
                            else if (fV.GetCustomAttribute<NoWriteIfZeroAttribute>() != null && fV.FieldType == typeof(int))
                            {
                                fV.SetValue(SettingCategory, 0);
                            }
                            //Don't do anything, use the predefined values.
                        }
                    }
                }
            }
        }

        private static void SetFieldValue(string Value, object e, FieldInfo fV)
        {
            object? converted;
            Type VType = fV.FieldType;

            try
            {
                //Check if type is an enum
                if (VType.BaseType == typeof(Enum))
                {
                    if (Value.IsNullOrEmpty())
                        return; //preserve default value
                    converted = Enum.Parse(VType, Value, true);
                }
                else if (VType == typeof(string))
                {
                    converted = Value.ToString();
                }
                else if (VType == typeof(Uri))
                {
                    converted = new Uri(Value);
                }
                else if (VType == typeof(Version))
                {
                    converted = Version.TryParse(Value, out Version v) ? v : null;
                }
                else if (VType == typeof(bool))
                {
                    converted = Value.GetBool();
                }
                else if (VType == typeof(Guid))
                {
                    converted = Guid.TryParse(Value, out Guid g) ? g : Guid.Empty;
                }
                else if (VType.IsGenericType)
                {
                    try
                    {
                        converted = JsonConvert.DeserializeObject(Value, VType) ?? Activator.CreateInstance(VType);
                    }
                    catch (JsonReaderException)
                    {
                        Utilities.DefaultLogger.Error($"Bad JSON for {fV.Name} : {Value}");
                        converted = Activator.CreateInstance(VType);
                    }
                    catch (Exception ex)
                    {
                        Utilities.DefaultLogger.Error($"Unable to parse value for {fV.Name}");
                        Utilities.DefaultLogger.WriteException(ex);

                        converted = Activator.CreateInstance(VType);
                    }
                }
                else if (VType == typeof(IPAddress) || fV.GetCustomAttribute<WebSettingAttribute>()?.CustomFieldType == "IPAddress")
                {
                    //The stored value may be a MAC address, resolve it
                    bool isMac = Value.IsMatch("^[0-9A-Fa-f]{12}$");
                    string? value = isMac ? IPAddressFromMACAddress(Value) : Value;
                    if (value == null && isMac)
                    {
                        Utilities.DefaultLogger.Warning($"Current IP address for {fV.Name} is sourced from MAC address {Value} - however no such MAC address was found on this system. Falling back to 0.0.0.0 instead.");
                        value = IPAddress.Any.ToString();
                    }

                    if (VType == typeof(IPAddress))
                        converted = IPAddress.TryParse(value, out IPAddress ip) ? ip : IPAddress.Any;
                    else
                        converted = value;
                }
                else
                {
                    converted = Convert.ChangeType(Value, VType);
                }

                fV.SetValue(e, converted);
            }
            catch (Exception ex)
            {
                Utilities.DefaultLogger.Warning($"Unable to set field value for node: {fV.DeclaringType.Name}.{fV.Name} to {Value} - {ex.Message}");
            }
        }

        public static bool StoreContainsSetting(string SettingName, SettingStore Store)
        {
            string[] nameParts = SettingName.Split(new char[] { '.' }, 2);
            if (nameParts.Length != 2)
                return false;

            try
            {
                object? FirstField = Store.GetType().GetFields().First(fF => fF.Name.Equals(nameParts[0], StringComparison.InvariantCultureIgnoreCase)).GetValue(Store);
                var Field = FirstField.GetType().GetFields().First(fF => fF.Name.Equals(nameParts[1], StringComparison.InvariantCultureIgnoreCase));

                string s = Field.Name;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static string GetSetting(string SettingName, SettingStore Store)
        {
            string[] nameParts = SettingName.Split(new char[] { '.' }, 2);
            if (nameParts.Length != 2)
                throw new ArgumentException("Setting Name must be of the format Category.Setting", nameof(SettingName));

            try
            {
                object? FirstField = Store.GetType().GetFields().First(fF => fF.Name.Equals(nameParts[0], StringComparison.InvariantCultureIgnoreCase)).GetValue(Store);
                var Field = FirstField.GetType().GetFields().First(fF => fF.Name.Equals(nameParts[1], StringComparison.InvariantCultureIgnoreCase));

                if (Field.FieldType == typeof(bool))
                    return ((bool)Field.GetValue(FirstField)) ? "true" : "false";

                return Field.GetValue(FirstField).ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        public static void ModifySetting(string SettingName, object Value, SettingStore Store)
        {
            string[] nameParts = SettingName.Split(new char[] { '.' }, 2);
            if (nameParts.Length != 2)
                throw new ArgumentException("SettingName is not valid, expected at least 2 segments.");

            try
            {
                object? FirstField = Store.GetType().GetFields().First(fF => fF.Name.Equals(nameParts[0], StringComparison.InvariantCultureIgnoreCase)).GetValue(Store);
                var SecondField = FirstField.GetType().GetFields().First(fF => fF.Name.Equals(nameParts[1], StringComparison.InvariantCultureIgnoreCase));

                object converted = null;
                if (SecondField.FieldType.IsEnum)
                {
                    converted = Enum.Parse(SecondField.FieldType, Value.ToString(), true);
                }
                else if (SecondField.FieldType == typeof(Uri))
                {
                    converted = new Uri(Value.ToString());
                }
                else if (SecondField.FieldType == typeof(bool))
                {
                    converted = Value.ToString().GetBool();
                }
                else if (SecondField.FieldType == typeof(Version))
                {
                    converted = Version.Parse(Value.ToString());
                }
                else if (SecondField.FieldType == typeof(Guid))
                {
                    converted = Guid.Parse(Value.ToString());
                }
                else if (SecondField.FieldType == typeof(IPAddress))
                {
                    converted = IPAddress.Parse(Value.ToString());
                }
                else if (SecondField.FieldType.IsGenericType && Value is string json)
                {
                    converted = JsonConvert.DeserializeObject(json, SecondField.FieldType);
                }
                else
                {
                    converted = Convert.ChangeType(Value, SecondField.FieldType);
                }

                SecondField.SetValue(FirstField, converted);
            }
            catch
            {
                throw new ArgumentException("Value is not valid for this setting.");
            }
        }
    }
}
