using System;
using System.Reflection;

namespace ValviRex.Core.Serialization;

/// <summary>
/// Provides extension methods for <see cref="Type"/>.
/// </summary>
internal static class TypeExtensions
{
    /// <summary>
    /// The receiver <see cref="Type"/> is OBJECT implicitly.
    /// </summary>
    /// <param name="t">The type.</param>
    /// <returns>
    /// Returns <see langword="true"/> if the receiver <see cref="Type"/> is OBJECT implicitly, otherwise returns
    /// <see langword="false"/>.
    /// </returns>
    public static bool IsObject(this Type t) => t.IsClass && !t.IsArray && !t.IsAbstract;

    /// <summary>
    /// Gets the default value of the receiver <see cref="Type"/>.
    /// </summary>
    /// <param name="t">The type.</param>
    /// <returns>
    /// Returns <see langword="null"/> if the receiver <see cref="Type"/> is assignable with <see langword="null"/>,
    /// otherwise returns a new instance of it.
    /// </returns>
    public static object GetDefault(this Type t) =>
        !t.IsNullable()
            ? Activator.CreateInstance(t)
            : null;

    /// <summary>
    /// The receiver <see cref="Type"/> is assignable with <see langword="null"/>.
    /// </summary>
    /// <param name="t">The type.</param>
    /// <returns>
    /// Returns <see langword="true"/> if the receiver <see cref="Type"/> is assignable with <see langword="null"/>, otherwise
    /// returns <see langword="false"/>.
    /// </returns>
    internal static bool IsNullable(this Type t) => !t.IsValueType || Nullable.GetUnderlyingType(t) != null;
}
