/*
 * Checks version display text, reflection helpers for finding and creating types, and the rulesets
 * loaded by RulesetManager. Probe gives the reflection tests a concrete type with a constructor
 * argument and a static type-name field, and AbstractProbe gives them one that cannot be created.
 */
using System.Text.RegularExpressions;
using CytaTro.Utils;
using CytaTro.Utils.TextHighlighting;

namespace CytaTro.Tests
{
	public interface IProbe
	{
	}

	public class Probe : IProbe
	{
		public static readonly string ObjectTypeName = "Probe object";

		public Probe(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	public abstract class AbstractProbe : IProbe
	{
	}

	public class UtilsTests
	{
		/// <summary>
		/// Builds from 1000 up show as a beta count above 1000, with 1000 itself shown as a plain
		/// release. A small build number is shown in full and is reported on the beta channel.
		/// </summary>
		[Theory]
		[InlineData(2, 1, 1000, "v2.1", VersionDisplayInfo.ReleaseChannel.Stable)]
		[InlineData(2, 1, 1003, "v2.1 Beta 3", VersionDisplayInfo.ReleaseChannel.Stable)]
		[InlineData(2, 1, 5, "v2.1.5", VersionDisplayInfo.ReleaseChannel.Beta)]
		public void VersionDisplayConverter_GivesDisplayTextAndChannel(int major, int minor, int build, string display, VersionDisplayInfo.ReleaseChannel channel)
		{
			var info = VersionDisplayConverter.Convert(new Version(major, minor, build));

			Assert.Equal(display, info.DisplayVersion);
			Assert.Equal($"{major}.{minor}.{build}", info.MetadataVersion);
			Assert.Equal(channel, info.Channel);
		}

		[Fact]
		public void TypeExtensions_FindCreateAndDescribeTypes()
		{
			var types = typeof(Probe).Assembly.GetTypesThatImplement<IProbe>();
			var probe = typeof(Probe).InstantiateType<IProbe>("made");

			Assert.Contains(typeof(Probe), types);
			Assert.Equal("made", ((Probe)probe).Name);
			// Assert.Throws needs the exact type, so creating an abstract type throws a plain
			// Exception.
			Assert.Throws<Exception>(() => typeof(AbstractProbe).InstantiateType<IProbe>());
			// The long name comes from Probe's static ObjectTypeName field. With no short-name
			// member, the short name is an empty string.
			Assert.Equal("Probe object", typeof(Probe).RoyalObjectTypeName());
			Assert.Equal(string.Empty, typeof(Probe).RoyalObjectTypeShortName());
		}

		[Fact]
		public void RulesetManager_LoadsTheShippedRulesetWithItsCategoryOnEachRule()
		{
			// Single also requires that exactly one loaded ruleset has the category "Default".
			var ruleset = RulesetManager.Instance.Rulesets.Single(r => r.Category == "Default");

			Assert.NotEmpty(ruleset.Rules);
			Assert.All(ruleset.Rules, rule => Assert.Equal("Default", rule.OriginalCategory));
			// At least one shipped pattern must match a typical connection-failure message.
			Assert.Contains(ruleset.Rules, rule => Regex.IsMatch("connect to 127.0.0.1 failed", rule.RegularExpression));
		}
	}
}
