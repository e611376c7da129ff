using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using ModuleShared;

namespace SylaLor;

/// <summary>
/// Represents a summary of a type's information.
/// </summary>
public struct TypeInfoSummary
{
    /// <summary>
    /// Gets or sets the name of the type.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the description of the method.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets the collection of members of the type.
    /// </summary>
    public IEnumerable<TypeMemberSummary> Members { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this type is an enum.
    /// </summary>
    public bool IsEnum { get; set; }

    /// <summary>
    /// Gets or sets the base type for the Enum
    /// </summary>
    public string EnumBaseType { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the type is generic.
    /// </summary>
    public bool IsGenercic { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is enumerable.
    /// </summary>
    public bool IsEnumerable { get; set; }

    /// <summary>
    /// Gets or sets the generic type parameters.
    /// </summary>
    public IEnumerable<string> GenericTypeParameters { get; set; }

    /// <summary>
    /// Creates a new instance of the <see cref="TypeInfoSummary"/> struct from a given <see cref="Type"/>.
    /// </summary>
    /// <param name="t">The <see cref="Type"/> to create the <see cref="TypeInfoSummary"/> from.</param>
    /// <returns>A new instance of the <see cref="TypeInfoSummary"/> struct.</returns>
    public static TypeInfoSummary FromType(Type t)
    {
        // Every member is filled before the enum branch, so non-enum types go through the same
        // initializer; only an enum has an underlying type.
        var summary = new TypeInfoSummary
        {
            Name = t.Name,
            Description = t.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
            IsEnum = t.IsEnum,
            EnumBaseType = t.IsEnum ? t.GetEnumUnderlyingType().GetFriendlyTypeName(false) : null,
            IsGenercic = t.IsGenericType,
            IsEnumerable = t.IsArray || Array.Exists(t.GetInterfaces(), i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)),
            GenericTypeParameters = t.GetGenericArguments().Select(g => g.GetFriendlyTypeName(false))
        };

        if (t.IsEnum)
        {
            // Enum members are taken from public static fields, which skips the instance field
            // that holds the underlying value.
            summary.Members = t.GetFields(BindingFlags.Public | BindingFlags.Static).Select(
                                   f => new TypeMemberSummary
                                   {
                                       Name = f.Name,
                                       Description = f.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                                       TypeName = f.FieldType.GetFriendlyTypeName(false),
                                       EnumMemberValue = f.GetValue(null).ToString()
                                   });
        }
        else
        {
            // For non-enums only public instance properties are described. Fields and static
            // members are not.
            summary.Members = t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(
                                   f => new TypeMemberSummary
                                   {
                                       Name = f.Name,
                                       Description = f.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty,
                                       TypeName = f.PropertyType.GetFriendlyTypeName(false),
                                   });
        }

        return summary;
    }
}

/// <summary>
/// Represents a summary of a member of a type.
/// </summary>
public struct TypeMemberSummary
{
    /// <summary>
    /// Gets or sets the name of the type.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the description of the method.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets the name of the type.
    /// </summary>
    public string? TypeName { get; set; }

    /// <summary>
    /// Gets or sets the value of the enum member.
    /// </summary>
    public string? EnumMemberValue { get; set; }
}

/// <summary>
/// Represents a summary of information about a method.
/// </summary>
public struct MethodInfoSummary : IEquatable<MethodInfoSummary>
{
    /// <summary>
    /// Gets or sets the description of the method.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Gets or sets the return value of the method.
    /// </summary>
    public string Returns { get; set; }

    /// <summary>
    /// Gets or sets the parameters of the method.
    /// </summary>
    public IEnumerable<MethodParameterSummary> Parameters { get; set; }

    /// <summary>
    /// Gets or sets the name of the return type of the method.
    /// </summary>
    public string ReturnTypeName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the return type of the method is a complex type.
    /// </summary>
    public bool IsComplexType { get; set; }

    /// <summary>
    /// Gets or sets the required permissions for the method.
    /// </summary>
    public IEnumerable<string> RequiredPermissions { get; set; }

    /// <summary>
    /// MethodInfo is not needed at the client end, and contains circular references.
    /// <para />
    /// _If_ required at the API endpoint, it will be provided by the executing module to the API.
    ///
    /// </summary>
    [JsonIgnore]
    public MethodInfo Method { get; set; }

    /// <inheritdoc />
    /// <remarks>
    /// X.GetHashCode() != Y.GetHashCode() => !(X ==&amp; Y) is always true. You only know that X ==&amp; Y is true if X.GetHashCode() == Y.GetHashCode()
    /// </remarks>
    public override readonly bool Equals(object? obj)
    {
        if (obj is MethodInfoSummary other)
        {
            // Boxed summaries route to the typed comparison, so both overloads agree.
            return Equals(other);
        }
        return false;
    }

    /// <inheritdoc />
    public readonly bool Equals(MethodInfoSummary other)
    {
        // Description and RequiredPermissions are not compared. Parameters and Method compare by
        // reference, so two separately built lists are never equal.
        return Returns == other.Returns
            && EqualityComparer<IEnumerable<MethodParameterSummary>>.Default.Equals(Parameters, other.Parameters)
            && ReturnTypeName == other.ReturnTypeName
            && IsComplexType == other.IsComplexType
            && EqualityComparer<MethodInfo>.Default.Equals(Method, other.Method);
    }

    /// <inheritdoc />
    public override readonly int GetHashCode()
    {
        // The hash uses the same fields as Equals, which keeps equal values in the same hash
        // bucket.
        return HashCode.Combine(Returns, Parameters, ReturnTypeName, IsComplexType, Method);
    }


    /// <inheritdoc cref="Equals(MethodInfoSummary)" />.
    public static bool operator ==(MethodInfoSummary left, MethodInfoSummary right)
    {
        return left.Equals(right);
    }

    /// <inheritdoc cref="Equals(object?)" />.
    public static bool operator !=(MethodInfoSummary left, MethodInfoSummary right)
    {
        return !(left == right);
    }
}
