/*
 * Turns a System.Version into display and metadata strings plus a release channel, based on the
 * build number. A build at or above 1000 is labeled Stable; anything below is labeled Beta.
 * VersionDisplayInfo holds the result and rejects null parts.
 */
using System;

namespace CytaTro.Utils
{
	public static class VersionDisplayConverter
	{
		private const int VERSION_BETA_THRESHOLD = 1000;

		public static VersionDisplayInfo Convert(System.Version sourceVersion)
		{
			if (sourceVersion == null)
			{
				throw new ArgumentNullException(nameof(sourceVersion));
			}

			var major = sourceVersion.Major;
			var minor = sourceVersion.Minor;
			// A Version built from two parts reports Build as -1. Clamping it to 0 makes "3.2"
			// format as "3.2.0".
			var build = sourceVersion.Build < 0 ? 0 : sourceVersion.Build;

			if (build >= VERSION_BETA_THRESHOLD)
			{
				// Example: 3.2.1005 gives betaNumber 5, display "v3.2 Beta 5", metadata "3.2.1005"
				// and the Stable channel. For 3.2.1000 the display is just "v3.2".
				var betaNumber = build - VERSION_BETA_THRESHOLD;

				var displayVersion = betaNumber == 0 ? $"v{major}.{minor}" : $"v{major}.{minor} Beta {betaNumber}";
				var metadataVersion = $"{major}.{minor}.{build}";

				return new VersionDisplayInfo(sourceVersion, displayVersion, metadataVersion, VersionDisplayInfo.ReleaseChannel.Stable);
			}

			// Example: 3.2.7 gives display "v3.2.7", metadata "3.2.7" and the Beta channel. The
			// revision number is never shown.
			return new VersionDisplayInfo(sourceVersion, $"v{major}.{minor}.{build}", $"{major}.{minor}.{build}", VersionDisplayInfo.ReleaseChannel.Beta);
		}
	}

	public sealed class VersionDisplayInfo
	{
		public System.Version SourceVersion { get; }

		public string DisplayVersion { get; }

		public string MetadataVersion { get; }

		public ReleaseChannel Channel { get; }

		public VersionDisplayInfo(System.Version sourceVersion, string displayVersion, string metadataVersion, ReleaseChannel channel)
		{
			this.SourceVersion = sourceVersion ?? throw new ArgumentNullException(nameof(sourceVersion));
			this.DisplayVersion = displayVersion ?? throw new ArgumentNullException(nameof(displayVersion));
			this.MetadataVersion = metadataVersion ?? throw new ArgumentNullException(nameof(metadataVersion));
			this.Channel = channel;
		}

		public override string ToString() => $"{DisplayVersion} (metadata {MetadataVersion}, {Channel})";

		public enum ReleaseChannel
		{
			Beta,
			Stable
		}
	}
}
