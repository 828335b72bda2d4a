/*
 * String helpers: formatting with the invariant culture, replacing only the first ordinal match,
 * and adding a forward slash to a path that lacks a trailing separator.
 */
using System;
using System.Globalization;

namespace CytaTro.Utils
{
	public static class StringExtensions
	{
		public static string FormatWith(this string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		/// <summary>
		/// Replaces only the first occurrence; the text is returned unchanged when it holds none.
		/// </summary>
		public static string ReplaceOnce(this string text, string oldValue, string newValue)
		{
			var index = text.IndexOf(oldValue, StringComparison.Ordinal);
			// Example: "a-b-c".ReplaceOnce("-", "+") gives "a+b-c". An empty oldValue matches at
			// index 0, so newValue is prepended.
			return index < 0 ? text : text.Substring(0, index) + newValue + text.Substring(index + oldValue.Length);
		}

		public static string EnsureTrailingSlash(this string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return path;
			}
			return path.EndsWith("/", StringComparison.Ordinal) || path.EndsWith("\\", StringComparison.Ordinal) ? path : path + "/";
		}
	}
}
