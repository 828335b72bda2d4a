using System;

namespace ValviRex.Core.Expressions;

/// <summary>
/// Defines a set of extension methods for <see cref="Enum"/>.
/// </summary>
internal static class EnumExtensions
{
    /// <summary>
    /// Determines if the receiver value is one of the given members.
    /// </summary>
    /// <typeparam name="T">The specific type, usually an <see cref="Enum"/>.</typeparam>
    /// <param name="enum">The value receiving this method.</param>
    /// <param name="members">The members to look for the value in.</param>
    /// <returns>
    /// Returns <see langword="true"/> if the receiver <typeparamref name="T"/> equals one of the members, otherwise
    /// returns <see langword="false"/>.
    /// </returns>
    public static bool IsOneOf<T>(this T @enum, params T[] members)
    {
        // A null receiver is rejected rather than matched, so a null value never counts as one of
        // the members, even when a null is among them.
        if (@enum == null)
        {
            throw new ArgumentNullException(nameof(@enum));
        }

        if (members == null)
        {
            throw new ArgumentNullException(nameof(members));
        }

        // Array.IndexOf compares with the default equality, so enum members match by value without
        // boxing surprises.
        return Array.IndexOf(members, @enum) >= 0;
    }
}
