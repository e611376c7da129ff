using SylaLor.WebServer;
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using System.Reflection;
using Unity;
using Unity.Resolution;
using System.Runtime.CompilerServices;

namespace SylaLor
{
    public static class ExtensionMethods
    {
        private static readonly Dictionary<MethodInfo, IEnumerable<ParameterInfo>> APIMethodsCache = new Dictionary<MethodInfo, IEnumerable<ParameterInfo>>();
        private static readonly object APIMethodsCacheLock = new object();

        public static IEnumerable<ParameterInfo> GetAPIParameters(this MethodInfo method)
        {
            // One lock guards both the lookup and the insert, so two threads asking for the same
            // method cannot both reach Add, which would throw on the duplicate key.
            lock (APIMethodsCacheLock)
            {
                if (!APIMethodsCache.TryGetValue(method, out var ap))
                {
                    // The filter is lazy, so the cached value is a query over the parameter array
                    // that reruns on each enumeration. Session, request and context parameters are
                    // left out because the host supplies them and callers of the API never pass
                    // them.
                    ap = method.GetParameters().Where(p => p.ParameterType != typeof(IWebSession) && p.ParameterType != typeof(HttpRequest) && p.ParameterType != typeof(HttpContext) && p.ParameterType != typeof(WebSession));
                    APIMethodsCache.Add(method, ap);
                }

                return ap;
            }
        }

        public static T CreateDelegate<T>(this MethodInfo method, object target)
        {
            // This checks for a Delegate subclass before binding, so a non-delegate T fails with a
            // clear message instead of failing later in the cast.
            if (!typeof(T).IsSubclassOf(typeof(Delegate)))
                throw new InvalidOperationException(typeof(T).Name + " is not a delegate type");
            // The detour through object is needed because the compiler cannot convert Delegate
            // straight to an unconstrained T.
            return (T)(object)method.CreateDelegate(typeof(T), target);
        }

        /// <summary>
        /// Registers and Resolves a singleton interface
        /// </summary>
        /// <typeparam name="TInterface">Interface to Regiser and Resolve</typeparam>
        /// <param name="container"></param>
        /// <param name="overrides"></param>
        /// <returns></returns>
        public static TInterface ResolveAndRegister<TInterface>(this IUnityContainer container, params ResolverOverride[] overrides) where TInterface : class
        {
            TInterface newObj = container.Resolve<TInterface>(overrides);
            if (newObj == null)
                throw new InvalidOperationException("Requested interface/type resolved as NULL: " + typeof(TInterface).Name);
            TInterface ni = newObj;
            // Registering the resolved object as an instance makes every later resolve of
            // TInterface return this same object.
            container.RegisterInstance(ni);
            return ni;
        }

        /// <summary>
        /// Resolves an object along with its interface, then registers the interface to return the object instance
        /// </summary>
        /// <typeparam name="TObject">Object Type</typeparam>
        /// <typeparam name="TInterface">Interface Type</typeparam>
        /// <param name="container"></param>
        /// <param name="overrides"></param>
        /// <returns></returns>
        public static TInterface ResolveAndRegister<TObject, TInterface>(this IUnityContainer container, params ResolverOverride[] overrides) where TObject : class, TInterface
        {
            try
            {
                TObject newObj = container.Resolve<TObject>(overrides);
                if (newObj == null)
                    throw new InvalidOperationException("Requested interface/type resolved as NULL: " + typeof(TInterface).Name);
                TObject ni = newObj;
                // The instance is registered under TInterface, not TObject, so later resolves of
                // the interface return this object while TObject itself stays as it was
                // registered.
                container.RegisterInstance<TInterface>(ni);
                return ni;
            }
            catch (Exception ex) when (ex.InnerException is DllNotFoundException)
            {
                throw;
            }
        }

        /// <summary>
        /// Serializes an object to JSON
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string SerializeToJSON(this object source)
        {
            try
            {
                return JsonConvert.SerializeObject(source, settings);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Serializes an object to JSON
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string SerializeToJSON<T>(this T source)
        {
            try
            {
                // Passing typeof(T) serializes by the static type, so a value held as an interface
                // or base type is written using that declared type.
                return JsonConvert.SerializeObject(source, typeof(T), settings);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Dates use the Microsoft date format in UTC, and null members are left out entirely, so
        /// readers must treat a missing property as null. Formatting.None writes everything on one
        /// line.
        /// </summary>
        private readonly static JsonSerializerSettings settings = new JsonSerializerSettings() { DateFormatHandling = DateFormatHandling.MicrosoftDateFormat, NullValueHandling = NullValueHandling.Ignore, DateTimeZoneHandling = DateTimeZoneHandling.Utc, Formatting = Newtonsoft.Json.Formatting.None, Converters = { new IPAddressConverter() } };

        /// <summary>
        /// Serializes an object to XML
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string SerializeToXML(this object source)
        {
            // Output goes to a StringBuilder, so the UTF8 setting does not change the string's
            // encoding, and with OmitXmlDeclaration no encoding attribute is written.
            StringBuilder sb = new StringBuilder();

            System.Xml.XmlWriterSettings ws = new System.Xml.XmlWriterSettings() { OmitXmlDeclaration = true, NamespaceHandling = System.Xml.NamespaceHandling.OmitDuplicates, Encoding = Encoding.UTF8, Indent = true };
            using (System.Xml.XmlWriter xwMod = System.Xml.XmlWriter.Create(sb, ws))
            {
                System.Xml.Serialization.XmlSerializerNamespaces ns = new System.Xml.Serialization.XmlSerializerNamespaces();
                // An empty prefix mapped to an empty namespace stops the serializer from adding
                // the default xsi and xsd declarations to the root element.
                ns.Add("", "");
                var xmlSerializer = new System.Xml.Serialization.XmlSerializer(source.GetType(), "");
                xmlSerializer.Serialize(xwMod, source, ns);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts a string to a UTF8 Byte Array
        /// </summary>
        /// <param name="source">String to Convert</param>
        /// <returns></returns>
        public static byte[] ToUTF8ByteArray(this string source)
        {
            return Encoding.UTF8.GetBytes(source);
        }
        /// <summary>
        /// Url encodes sensitive characters in a string
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        public static string URLEncode(this string original)
        {
            return WebUtility.UrlEncode(original);
        }

        /// <summary>
        /// Retrieves the value of a field from an object instance as a known type
        /// </summary>
        /// <typeparam name="T">Type to cast into</typeparam>
        /// <param name="fieldInfo"></param>
        /// <param name="obj">Object instance to retrieve value from</param>
        /// <returns>Returns the field value as type <typeparamref name="T"/></returns>
        public static T GetValue<T>(this FieldInfo fieldInfo, object obj) => (T)fieldInfo.GetValue(obj);
        /// <summary>
        /// Url decodes a string
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        public static string URLDecode(this string original)
        {
            return WebUtility.UrlDecode(original);
        }

        /// <summary>
        /// Removes any non-word characters, which would be invalid as part of a file name
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string RemoveNonFilenameChars(this string input)
        {
            // \W matches every non-word character, including dots and spaces, so "my file.txt"
            // becomes "myfiletxt"; an input of only such characters yields an empty string.
            return new Regex("\\W").Replace(input, String.Empty);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        /// <summary>
        /// Provides a more readable way to determine if a string object is null or empty
        /// </summary>
        /// <param name="check"></param>
        /// <returns></returns>
        public static bool IsNullOrEmpty(this String check)
        {
            return String.IsNullOrEmpty(check);
        }

        /// <summary>
        /// Converts an object to type <typeparamref name="T"/>
        /// </summary>
        /// <typeparam name="T">Target type</typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static T ConvertTo<T>(this object source)
        {
            // Convert.ChangeType needs an IConvertible source; it throws on a null source when T
            // is a value type and on an unsupported target type.
            return (T)Convert.ChangeType(source, typeof(T));
        }
        /// <summary>
        /// Attempts to replace a matching entry in a list with a provided value
        /// </summary>
        /// <typeparam name="T">Object Type</typeparam>
        /// <param name="list"></param>
        /// <param name="original">Original List Item</param>
        /// <param name="newValue">New Value</param>
        public static void ReplaceIfExists<T>(this List<T> list, T original, T newValue)
        {
            // Only the first equal item is removed, and the new value goes at the end of the list,
            // not at the old position.
            if (list.Contains(original))
            {
                list.Remove(original);
                list.Add(newValue);
            }
        }

        /// <summary>
        /// Provides an extension method to allow the rapid invocation of foreach type operations
        /// </summary>
        /// <typeparam name="T">Object Type</typeparam>
        /// <param name="source"></param>
        /// <param name="action">Action to invoke for each element</param>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T element in source)
                action.Invoke(element);
        }

        /// <summary>
        /// Removes the key /value pair defined by the provided key if said key exists
        /// </summary>
        /// <typeparam name="TKey">Object Type</typeparam>
        /// <typeparam name="TValue">Value Type</typeparam>
        /// <param name="dict"></param>
        /// <param name="key"></param>
        public static void RemoveIfExists<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key)
        {
            if (dict.ContainsKey(key))
                dict.Remove(key);
        }

        /// <summary>
        /// Extended implementation to our IList that allows the bulk adding of items
        /// </summary>
        /// <typeparam name="T">Object Type</typeparam>
        /// <param name="list"></param>
        /// <param name="items">New items to add</param>
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            ArgumentNullException.ThrowIfNull(list, nameof(list));
            ArgumentNullException.ThrowIfNull(items, nameof(items));

            // A concrete List uses its own AddRange so it can grow once; any other IList gets
            // items added one at a time.
            if (list is List<T> asList)
                asList.AddRange(items);
            else
                items.ForEach(new Action<T>(list.Add));
        }
        /// <summary>
        /// Lightweight method to determine if a process is available
        /// </summary>
        /// <param name="proc"></param>
        /// <returns></returns>
        public static bool IsAvailable(this Process proc)
        {
            try
            {
                // Reading Id throws when the Process has no associated process, so a successful
                // read counts as available.
                int test = proc.Id;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Allows cleanup of disposed process objects from the ProcessHandler
        /// </summary>
        /// <param name="proc"></param>
        /// <returns></returns>
        public static bool Cleanup(this Process proc)
        {
            try
            {
                // If HasExited throws, for example on a process that was never started or can no
                // longer be queried, true is returned so the object is treated as ready for
                // cleanup.
                return proc.HasExited;
            }
            catch
            {
                return true;
            }
        }
    }
}
