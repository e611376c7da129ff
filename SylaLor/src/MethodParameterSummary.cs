/*
 * Builds a value describing one reflected method parameter: its name, friendly type name and
 * optional flag, plus the description, placeholder and suffix from a
 * ParameterDescriptionAttribute. Each of these three falls back to an empty string when the
 * attribute is absent. Enum parameters also get a map from member name to value. Equality and
 * hashing use only Name, TypeName and Description, so summaries differing in other fields compare
 * equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModuleShared;

namespace SylaLor;

public struct MethodParameterSummary : IEquatable<MethodParameterSummary>
{
    public string Name { get; set; }
    public string TypeName { get; set; }
    public string Description { get; set; }
    public string Placeholder { get; set; }
    public string Suffix { get; set; }
    public bool Optional { get; set; }
    public Dictionary<string, object> ParamEnumValues { get; set; }

    public static MethodParameterSummary FromParameterInfo(ParameterInfo p)
    {
        var attribute = p.GetCustomAttribute<ParameterDescriptionAttribute>();

        // For an enum type, its public static fields are exactly its named constants, so the map
        // holds one entry per member, for example Red→Red, Green→Green. Non-enum parameters get
        // null.
        return new MethodParameterSummary
        {
            Name = p.Name,
            TypeName = p.ParameterType.GetFriendlyTypeName(),
            Description = attribute?.Description ?? string.Empty,
            Placeholder = attribute?.Placeholder ?? string.Empty,
            Suffix = attribute?.Suffix ?? string.Empty,
            Optional = p.IsOptional,
            ParamEnumValues = p.ParameterType.IsEnum ? p.ParameterType.GetFields(BindingFlags.Public | BindingFlags.Static).ToDictionary(f => f.Name, f => f.GetValue(null)) : null
        };
    }

    public override bool Equals(object obj)
    {
        if (obj is MethodParameterSummary mp)
            return Equals(mp);
        return false;
    }

    public bool Equals(MethodParameterSummary other)
    {
        // This must stay in step with GetHashCode, which combines the same three fields.
        return Name == other.Name &&
               TypeName == other.TypeName &&
               Description == other.Description;
    }

    public override int GetHashCode() => HashCode.Combine(Name, TypeName, Description);

    public static bool operator ==(MethodParameterSummary left, MethodParameterSummary right) => left.Equals(right);

    public static bool operator !=(MethodParameterSummary left, MethodParameterSummary right) => !(left == right);
}
