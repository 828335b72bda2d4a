using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using static ValviRex.Core.Text.RequiredString;

namespace ValviRex.Core.Text;

/// <summary>
/// A string comparer for <see cref="RequiredString"/> and <see cref="RequiredTrimmedString"/>.
/// </summary>
internal sealed class RequiredStringComparer : IComparer<RequiredString>, IEqualityComparer<RequiredString>
{
    /// <summary>
    /// The ordinal comparer.
    /// </summary>
    private readonly StringComparer stringComparer;

    /// <summary>
    /// Initializes a new instance of the <see cref="RequiredStringComparer"/> class.
    /// </summary>
    /// <param name="comparer">The string comparer.</param>
    /// <exception cref="ArgumentNullException">
    /// Thrown if <see cref="StringComparer"/> is <see langword="null"/>.
    /// </exception>
    private RequiredStringComparer(StringComparer comparer) =>
        stringComparer = comparer ?? throw new ArgumentNullException(nameof(comparer));

    /// <summary>
    /// Method to return a custom <see cref="StringComparer"/>.
    /// </summary>
    /// <returns>Returns a custom <see cref="StringComparer"/>.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal IEqualityComparer<RequiredTrimmedString> AsTrimmed() => this;

    #region IComparer

    /// <inheritdoc cref="IComparer{T}.Compare(T, T)"/>
    public int Compare(RequiredString x, RequiredString y) =>
        stringComparer.Compare(x != null ? Expose(x) : null, y != null ? Expose(y) : null);

    #endregion IComparer

    #region IEquatable

    /// <inheritdoc cref="IEqualityComparer{T}.Equals(T, T)"/>
    public bool Equals(RequiredString x, RequiredString y) =>
        stringComparer.Equals(x != null ? Expose(x) : null, y != null ? Expose(y) : null);

    /// <inheritdoc cref="IEqualityComparer{T}.GetHashCode(T)"/>
    public int GetHashCode(RequiredString obj) => stringComparer.GetHashCode(Expose(obj));

    #endregion IEquatable

    /// <summary>
    /// Gets an ordinal comparer instance.
    /// </summary>
    public static RequiredStringComparer Ordinal => instance;

    /// <summary>
    /// The static ordinal comparer instance.
    /// </summary>
    private static readonly RequiredStringComparer instance = new RequiredStringComparer(StringComparer.Ordinal);
}
