using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace ValviRex.Core.Serialization;

/// <summary>
/// Provides extensions methods for <see cref="IConvertible"/>.
/// </summary>
internal static class ConvertibleExtensions
{
    /// <summary>
    /// Returns the string representation of its <see cref="IConvertible"/> with respect to the invariant culture.
    /// </summary>
    /// <typeparam name="T">Type of the source <see cref="IConvertible"/> receiving this method.</typeparam>
    /// <param name="s">The <see cref="IConvertible"/> receiving this method.</param>
    /// <returns>
    /// Returns the string representation of its <see cref="IConvertible"/> with respect to the invariant culture.
    /// </returns>
    public static string ToInvariantString<T>(this T s) where T : IConvertible =>
        s.ToString(CultureInfo.InvariantCulture);
}
