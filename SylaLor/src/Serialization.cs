/*
 * Wraps Json.NET deserialization, either to T directly or to a runtime Type and then cast to T.
 */
using System;
using Newtonsoft.Json;

namespace SylaLor;

internal static class Serialization
{
	public static T Deserialize<T>(this string input) => JsonConvert.DeserializeObject<T>(input);

	public static T Deserialize<T>(string input, Type type) => (T)JsonConvert.DeserializeObject(input, type);
}
