using System;
using System.Linq;

namespace SelvaRia
{
	/// <summary>
	/// File name helpers for documents kept on the server.
	/// </summary>
	public static class FileUtils
	{
		// The characters Windows refuses in a file name, and '|', which also separates the parts
		// of an encoded server file name.
		private static readonly char[] UnsupportedCharacters = "<>:\"/\\|?*".ToCharArray();

		/// <summary>
		/// A name given as a path inside a user's profile folder ("...\Users\name\...\file") keeps
		/// only its file name, so no user name travels with it; other names are returned unchanged.
		/// </summary>
		public static string RemoveUsersFromWindowsTeleportFilename(string filename)
		{
			var parts = filename.Split('\\', '/');
			if (parts.Length > 2 && parts.Take(parts.Length - 2).Any(part => string.Equals(part, "Users", StringComparison.OrdinalIgnoreCase)))
			{
				return parts[parts.Length - 1];
			}
			return filename;
		}

		public static string StripUnsupportedCharactersFromFilename(string filename)
		{
			if (filename == null)
			{
				return null;
			}
			return new string(filename.Where(c => !char.IsControl(c) && Array.IndexOf(UnsupportedCharacters, c) < 0).ToArray());
		}
	}
}
