/*
 * Loads the built-in color palettes from embedded JSON resources, and turns the text of a foreign
 * color-scheme file into a TerminalPalette by trying a fixed list of importers. The store is built
 * lazily on the first read of Instance. Its constructor registers the importers, derives the load
 * and save filter strings from them, and then reads and deserializes every entry of
 * PALETTE_FILENAMES, so a missing or malformed resource makes that first read throw. Convert asks
 * GetMatchingImporter for candidates and returns the first successful result. TerminalPalette
 * keeps its colors in a dictionary keyed by the TerminalMapping strings, which both the named
 * properties and the serialized Colors array read and write.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using System.Linq;
using CytaTro.Utils.ColorPalettes.Importer;

namespace CytaTro.Utils.ColorPalettes
{
    /// <summary>
    /// Singleton holding the embedded palettes and the importers for foreign color-scheme files.
    /// </summary>
    public class ColorPaletteStore
    {
        /// <summary>
        /// Each name is appended to BASE_RESOURCE_NAME. A missing resource gives a null stream, and
        /// the constructor then throws.
        /// </summary>
        public static readonly string[] PALETTE_FILENAMES = { "Royal.json", "PuTTY.json", "Solarized.json" };

        /// <summary>
        /// A resource name is this prefix plus the file name, for example
        /// "CytaTro.Utils.Resources.ColorPalettes.Royal.json". GetManifestResourceStream looks the
        /// name up exactly, so the trailing dot and the casing must match the embedded names.
        /// </summary>
        private const string BASE_RESOURCE_NAME = "CytaTro.Utils.Resources.ColorPalettes.";

        /// <summary>
        /// Backing field for Instance. It stays null until a construction succeeds.
        /// </summary>
        private static ColorPaletteStore m_instance;
        public static ColorPaletteStore Instance
        {
            // The ?? assignment builds the store on the first read and returns the same object on
            // every later read. Building it loads all embedded palettes, so the first caller pays
            // that cost and sees any resource or JSON error.
            get { return m_instance ?? (m_instance = new ColorPaletteStore()); }
        }


        /// <summary>
        /// Set once by the constructor, with one palette per PALETTE_FILENAMES entry in that order.
        /// </summary>
        public IEnumerable<Palette> Palettes { get; }

        /// <summary>
        /// Each entry is an importer's FilterString and FilterExtension joined by a pipe.
        /// Duplicates are removed, and the entries keep registration order.
        /// </summary>
        public string[] LoadFilters { get; }
        /// <summary>
        /// Always exactly two entries, taken from the first and the last registered importers, even
        /// when they are the same importer.
        /// </summary>
        public string[] SaveFilters { get; }

        /// <summary>
        /// Only the constructor fills this list. It is public and mutable, so an importer added
        /// later is tried by Convert but never shows up in LoadFilters or SaveFilters, which were
        /// computed once.
        /// </summary>
        public List<ITerminalPaletteImporter> TerminalPaletteImporter { get; } = new List<ITerminalPaletteImporter>();


        /// <summary>
        /// Private, so Instance is the only way to get the store.
        /// </summary>
        private ColorPaletteStore()
        {
            // Registration order is significant. Convert tries the importers in this order and
            // keeps the first success, and SaveFilters uses the first and last entries.
            TerminalPaletteImporter.AddRange(
				new ITerminalPaletteImporter[] 
				{
					new RoyalTermColorsImporter(),
					new PuTTYColorsImporter(),
					new MobaXTermColorsImporter(),
					new iTermColorsImporter(),
					new WindowsTerminalColorsImporter(),
				}
            );

            // First and Last throw on an empty list, so at least one importer must be registered
            // above.
            var firstImporter = TerminalPaletteImporter.First();
            var lastImporter = TerminalPaletteImporter.Last();
            // Only the first and last importers are offered for saving. Reordering the list
            // changes which formats can be saved.
            SaveFilters = new string[]
			{
				$"{firstImporter.FilterString}|{firstImporter.FilterExtension}",
                $"{lastImporter.FilterString}|{lastImporter.FilterExtension}",
            };

            // Importers that share a "FilterString|FilterExtension" pair produce a single load
            // filter. First-seen order is kept.
            var tempList = new List<string>();
            foreach (var importer in TerminalPaletteImporter)
            {
                // The key joins both parts, so two importers count as duplicates only when their
                // filter string and their extension are both equal.
                var filterString = importer.FilterString + "|" + importer.FilterExtension;
                if (!tempList.Contains(filterString))
                {
                    tempList.Add(filterString);
                }
            }
            // The first importer's filter always comes first, because the dedupe keeps first-seen
            // order.
            LoadFilters = tempList.ToArray();


            var paletteList = new List<Palette>();
            // Palettes are loaded eagerly. Any failure here aborts construction and leaves
            // m_instance null, so the next Instance read tries again from scratch.
            foreach (var fileName in PALETTE_FILENAMES) 
			{
                var palette = GetPaletteFromResources(fileName);

                // Added without a null check, so JSON that deserializes to null would put a null
                // entry into Palettes.
                paletteList.Add(palette);
            }

            Palettes = paletteList;
        }

        /// <summary>
        /// Reads the named embedded resource as text and deserializes it into a Palette with
        /// JsonConvert's current default settings.
        /// </summary>
        private static Palette GetPaletteFromResources(string fileName) 
		{
            var paletteJsonString = GetPaletteJSONStringFromResources(fileName);
            return JsonConvert.DeserializeObject<Palette>(paletteJsonString);
        }

        /// <summary>
        /// The using blocks dispose the reader before the stream. When the resource is missing, the
        /// null stream makes the StreamReader constructor throw ArgumentNullException.
        /// </summary>
        private static string GetPaletteJSONStringFromResources(string fileName) 
		{
            var paletteString = string.Empty;
            using (var resourceStream = GetPaletteStreamFromResources(fileName))
            using (var resourceReader = new StreamReader(resourceStream))
            {
                // StreamReader honours a byte order mark and otherwise decodes the bytes as UTF-8.
                paletteString = resourceReader.ReadToEnd();
            }

            return paletteString;
        }

        /// <summary>
        /// Returns the raw resource bytes without parsing. A MemoryStream is copied with ToArray
        /// directly instead of being re-buffered.
        /// </summary>
        public static byte[] GetPaletteJSONDataFromResources(string fileName)
        {
            byte[] data = null; 
            // A missing resource yields null. Null fails the MemoryStream test and then throws
            // NullReferenceException at CopyTo.
            using (var resourceStream = GetPaletteStreamFromResources(fileName))
            {
                if (resourceStream is MemoryStream)
                {
                    // ToArray copies the whole buffer regardless of the current position, so the
                    // result is always the full resource.
                    data = (resourceStream as MemoryStream).ToArray();
                }
                else {
                    using (var memoryStream = new MemoryStream())
                    {
                        // CopyTo reads from the current position, which is the start for a freshly
                        // opened resource stream.
                        resourceStream.CopyTo(memoryStream);

                        data = memoryStream.ToArray();
                    }
                }
            }

            return data;
        }

        private static Stream GetPaletteStreamFromResources(string fileName)
        {
            // The search covers the assembly that defines Palette, so the JSON files must be
            // embedded in that assembly rather than in the caller's.
            var executingAssembly = typeof(Palette).GetTypeInfo().Assembly;
            var resourceName = BASE_RESOURCE_NAME + fileName;
            // Returns null rather than throwing when no resource has that exact name. The caller
            // owns the returned stream and must dispose it.
            return executingAssembly.GetManifestResourceStream(resourceName);
        }


        /// <summary>
        /// With both filter arguments blank, yields every importer. Otherwise yields each importer
        /// whose extension matches, whether or not the filter string matches, so an exact match is
        /// no narrower than an extension match.
        /// </summary>
        private IEnumerable<ITerminalPaletteImporter> GetMatchingImporter(string filterString, string filterExtension)
        {
            // Results are yielded lazily, so Convert's break stops the enumeration and later
            // importers are never examined.
            foreach (var importer in TerminalPaletteImporter)
            {
                // Example: a filter string "x" with an empty extension selects only importers
                // whose extension is empty; if there are none, Convert throws with no inner
                // errors.
                if (string.IsNullOrWhiteSpace(filterString) && string.IsNullOrWhiteSpace(filterExtension))
                {
                    // Return all
                    yield return importer;
                }
                else if (importer.FilterString == filterString && importer.FilterExtension == filterExtension)
                {
                    yield return importer;
                }
                else if (importer.FilterExtension == filterExtension)
                {
                    // Return all that have the same filterExtension.
                    yield return importer;
                }
            }
        }

        /// <summary>
        /// Tries the matching importers in registration order and stops at the first that reports
        /// success. Errors from the failed attempts are gathered.
        /// </summary>
        public TerminalPalette Convert(string fileContent, string filterString = "", string filterExtension = "")
        {
            // Every attempt overwrites this through the out parameter. It is returned only when
            // the last attempt that ran reported success.
            TerminalPalette terminalPalette = null;
            var result = false;
            // Only non-null errors are kept, so an importer that fails without giving an error
            // leaves no trace in the exception.
            var errors = new List<System.Exception>();

            foreach (var matchingImporter in GetMatchingImporter(filterString, filterExtension))
            {
                // Example: with two importers sharing the extension, if the first returns false
                // with an error and the second returns true, the loop stops after the second and
                // the first error is never surfaced.
                result = matchingImporter.Import(fileContent, out var error, out terminalPalette);
                if (error != null)
                {
                    errors.Add(error);
                }

                if (result)
                {
                    break;
                }
            }

            // Reached when no importer succeeded, including when none matched. The collected
            // errors are attached to the exception.
            if (!result)
            {
                // When no importer matched, the error list is empty and the exception carries no
                // inner exceptions.
                throw new System.AggregateException("Unknown file format.", errors);
            }

            return terminalPalette;
        }

        /// <summary>
        /// A new array is built on every read. Changing the array leaves Palettes alone, but the
        /// Palette objects inside are the same ones.
        /// </summary>
        public Palette[] PalettesAsArray => Palettes.ToArray();
    }

	/// <summary>
	/// Keys used in Color.TerminalMapping and in the TerminalPalette color dictionary. Changing a
	/// value breaks existing palette JSON.
	/// </summary>
	public class TerminalMapping
	{
		/// <summary>
		/// These strings are also the cases GetDefaultTerminalColor switches on. A key not listed
		/// there falls to its default case.
		/// </summary>
		public const string Foreground = "foreground";
		public const string BoldForeground = "boldforeground";
		public const string Background = "background";
		public const string BoldBackground = "boldbackground";
		public const string Bold = "bold";
		public const string SelectionForeground = "selectionForeground";
		public const string SelectionBackground = "selectionBackground";
		public const string CursorForeground = "cursorForeground";
		public const string CursorBackground = "cursorBackground";

		// 16 Color terminal
		public const string Black = "ansiBlack";
		public const string Red = "ansiRed";
		public const string Green = "ansiGreen";
		public const string Yellow = "ansiYellow";
		public const string Blue = "ansiBlue";
		public const string Magenta = "ansiMagenta";
		public const string Cyan = "ansiCyan";
		public const string White = "ansiWhite";
		public const string BrightBlack = "ansiBrightBlack";
		public const string BrightRed = "ansiBrightRed";
		public const string BrightGreen = "ansiBrightGreen";
		public const string BrightYellow = "ansiBrightYellow";
		public const string BrightBlue = "ansiBrightBlue";
		public const string BrightMagenta = "ansiBrightMagenta";
		public const string BrightCyan = "ansiBrightCyan";
		public const string BrightWhite = "ansiBrightWhite";
	}

	/// <summary>
	/// A palette whose colors are keyed by terminal mapping. It always serializes as terminal-only.
	/// </summary>
	public class TerminalPalette : Palette
    {
        /// <summary>
        /// The getter ignores any stored state, so every TerminalPalette reports false here
        /// whatever was read or assigned.
        /// </summary>
        [JsonProperty("userInterface")]
        public override bool UserInterface { 
            get { return false; }
        }

        /// <summary>
        /// A constant true. Together with UserInterface, it marks the palette as terminal-only in
        /// the JSON.
        /// </summary>
        [JsonProperty("terminal")]
        public override bool Terminal {
            get { return true; }
        }

        [JsonProperty("colors")]
        public override Color[] Colors {
            // Contains only the mappings that were set or already read through a property. Order
            // follows dictionary enumeration.
            get => _terminalColors.Values.ToArray();
            // Colors without a mapping are dropped. With duplicate mappings the last one wins, and
            // a null array throws.
            set {
                // Clean out
                _terminalColors.Clear();

                // Example: [A mapped to "ansiRed", B with no mapping, C mapped to "ansiRed"]
                // leaves one entry, C, under "ansiRed".
                foreach (var color in value)
                {
                    if (color.TerminalMapping != null)
                    {
                        // Unlike SetTerminalColor, this stores the Color without touching its
                        // mapping, which already equals the key.
                        _terminalColors[color.TerminalMapping] = color;
                    }
                }
            }
        }

        /// <summary>
        /// The single store for every color: the named properties and Colors all read and write
        /// here. The Color values may also be referenced by the palette they came from.
        /// </summary>
        private readonly Dictionary<string, Color> _terminalColors = new Dictionary<string, Color>();


		/// <summary>
		/// Starts with an empty dictionary, so colors appear only when they are set or first read.
		/// </summary>
		public TerminalPalette()
		{
		}

		/// <summary>
		/// Copies the name and the mapped colors only. The Color objects are shared with the source
		/// palette, not cloned.
		/// </summary>
		public TerminalPalette(Palette palette)
		{
            // Other inherited properties keep their defaults, and UserInterface and Terminal still
            // report false and true whatever the source palette said.
            PaletteName = palette.PaletteName;
            Colors = palette.Colors;
        }

        /// <summary>
        /// Reading a missing mapping stores its default, so after any property read that color is
        /// also serialized by Colors.
        /// </summary>
        private Color GetTerminalColor(string terminalMapping)
        {
            // Example: reading Red on a new palette stores a fresh Color with DefaultColor
            // "#BB0000" under "ansiRed", and later reads return that same object.
            if (!_terminalColors.ContainsKey(terminalMapping))
            {
                _terminalColors[terminalMapping] = GetDefaultTerminalColor(terminalMapping);
            }

            return _terminalColors[terminalMapping];
        }

        /// <summary>
        /// Assigning null to any named color property throws NullReferenceException before anything
        /// is stored.
        /// </summary>
        private void SetTerminalColor(string terminalMapping, Color color)
        {
            // Changes the passed Color itself, so its mapping always matches the key it is stored
            // under.
            color.TerminalMapping = terminalMapping;
            // Replaces any earlier Color under the key. The replaced object keeps its own mapping.
            _terminalColors[terminalMapping] = color;
        }

        /// <summary>
        /// Built-in fallback for each mapping. Any unknown key gets black.
        /// </summary>
        private Color GetDefaultTerminalColor(string terminalMapping)
        {
            // Each call builds a new Color, so defaults are never shared between palettes or
            // between mappings.
            switch (terminalMapping)
            {
                case TerminalMapping.Black: return new Color { DefaultColor = "#000000", Name = "Black", TerminalMapping = terminalMapping };
                case TerminalMapping.Red: return new Color { DefaultColor = "#BB0000", Name = "Red", TerminalMapping = terminalMapping };
                case TerminalMapping.Green: return new Color { DefaultColor = "#00BB00", Name = "Green", TerminalMapping = terminalMapping };
                case TerminalMapping.Yellow: return new Color { DefaultColor = "#BBBB00", Name = "Yellow", TerminalMapping = terminalMapping };
                case TerminalMapping.Blue: return new Color { DefaultColor = "#0000BB", Name = "Blue", TerminalMapping = terminalMapping };
                case TerminalMapping.Magenta: return new Color { DefaultColor = "#BB00BB", Name = "Magenta", TerminalMapping = terminalMapping };
                case TerminalMapping.Cyan: return new Color { DefaultColor = "#00BBBB", Name = "Cyan", TerminalMapping = terminalMapping };
                case TerminalMapping.White: return new Color { DefaultColor = "#BBBBBB", Name = "White", TerminalMapping = terminalMapping };

                case TerminalMapping.BrightBlack: return new Color { DefaultColor = "#555555", Name = "Bright Black", TerminalMapping = terminalMapping };
                case TerminalMapping.BrightRed: return new Color { DefaultColor = "#FF5555", Name = "Bright Red", TerminalMapping = terminalMapping };
                case TerminalMapping.BrightGreen: return new Color { DefaultColor = "#55FF55", Name = "Bright Green", TerminalMapping = terminalMapping };
                case TerminalMapping.BrightYellow: return new Color { DefaultColor = "#FFFF55", Name = "Bright Yellow", TerminalMapping = terminalMapping };
                case TerminalMapping.BrightBlue: return new Color { DefaultColor = "#5555FF", Name = "Bright Blue", TerminalMapping = terminalMapping };
                case TerminalMapping.BrightMagenta: return new Color { DefaultColor = "#FF55FF", Name = "Bright Magenta", TerminalMapping = terminalMapping };
                case TerminalMapping.BrightCyan: return new Color { DefaultColor = "#55FFFF", Name = "Bright Cyan", TerminalMapping = terminalMapping };
                case TerminalMapping.BrightWhite: return new Color { DefaultColor = "#FFFFFF", Name = "Bright White", TerminalMapping = terminalMapping };

                case TerminalMapping.Foreground: return new Color { DefaultColor = "#BBBBBB", Name = "Foreground", TerminalMapping = terminalMapping };
                case TerminalMapping.BoldForeground: return new Color { DefaultColor = "#FFFFFF", Name = "BoldForeground", TerminalMapping = terminalMapping };
                case TerminalMapping.Background: return new Color { DefaultColor = "#000000", Name = "Background", TerminalMapping = terminalMapping };
                case TerminalMapping.BoldBackground: return new Color { DefaultColor = "#555555", Name = "BoldBackground", TerminalMapping = terminalMapping };
                case TerminalMapping.Bold: return new Color { DefaultColor = "#FFFFFF", Name = "Bold", TerminalMapping = terminalMapping };
                case TerminalMapping.SelectionForeground: return new Color { DefaultColor = "#586E75", Name = "Selection Foreground", TerminalMapping = terminalMapping };
                case TerminalMapping.SelectionBackground: return new Color { DefaultColor = "#555555", Name = "Selection Background", TerminalMapping = terminalMapping };
                case TerminalMapping.CursorForeground: return new Color { DefaultColor = "#000000", Name = "Cursor Foreground", TerminalMapping = terminalMapping };
                case TerminalMapping.CursorBackground: return new Color { DefaultColor = "#00FF00", Name = "Cursor Background", TerminalMapping = terminalMapping };

                default: return new Color { DefaultColor = "#000000", Name = "terminalMapping", TerminalMapping = terminalMapping };
            }
        }

        /// <summary>
        /// Each named property is a typed view of one dictionary key. JsonIgnore keeps them out of
        /// the JSON, so each color is written only once, inside Colors.
        /// </summary>
        [JsonIgnore]
        public Color Black
        {
            get => GetTerminalColor(TerminalMapping.Black);
            set => SetTerminalColor(TerminalMapping.Black, value);
        }
        [JsonIgnore]
        public Color Red
        {
            get => GetTerminalColor(TerminalMapping.Red);
            set => SetTerminalColor(TerminalMapping.Red, value);
        }
        [JsonIgnore]
        public Color Green
        {
            get => GetTerminalColor(TerminalMapping.Green);
            set => SetTerminalColor(TerminalMapping.Green, value);
        }
        [JsonIgnore]
        public Color Yellow
        {
            get => GetTerminalColor(TerminalMapping.Yellow);
            set => SetTerminalColor(TerminalMapping.Yellow, value);
        }
        [JsonIgnore]
        public Color Blue
        {
            get => GetTerminalColor(TerminalMapping.Blue);
            set => SetTerminalColor(TerminalMapping.Blue, value);
        }
        [JsonIgnore]
        public Color Magenta
        {
            get => GetTerminalColor(TerminalMapping.Magenta);
            set => SetTerminalColor(TerminalMapping.Magenta, value);
        }
        [JsonIgnore]
        public Color Cyan
        {
            get => GetTerminalColor(TerminalMapping.Cyan);
            set => SetTerminalColor(TerminalMapping.Cyan, value);
        }
        [JsonIgnore]
        public Color White
        {
            get => GetTerminalColor(TerminalMapping.White);
            set => SetTerminalColor(TerminalMapping.White, value);
        }

        [JsonIgnore]
        public Color BrightBlack
        {
            get => GetTerminalColor(TerminalMapping.BrightBlack);
            set => SetTerminalColor(TerminalMapping.BrightBlack, value);
        }
        [JsonIgnore]
        public Color BrightRed
        {
            get => GetTerminalColor(TerminalMapping.BrightRed);
            set => SetTerminalColor(TerminalMapping.BrightRed, value);
        }
        [JsonIgnore]
        public Color BrightGreen
        {
            get => GetTerminalColor(TerminalMapping.BrightGreen);
            set => SetTerminalColor(TerminalMapping.BrightGreen, value);
        }
        [JsonIgnore]
        public Color BrightYellow
        {
            get => GetTerminalColor(TerminalMapping.BrightYellow);
            set => SetTerminalColor(TerminalMapping.BrightYellow, value);
        }
        [JsonIgnore]
        public Color BrightBlue
        {
            get => GetTerminalColor(TerminalMapping.BrightBlue);
            set => SetTerminalColor(TerminalMapping.BrightBlue, value);
        }
        [JsonIgnore]
        public Color BrightMagenta
        {
            get => GetTerminalColor(TerminalMapping.BrightMagenta);
            set => SetTerminalColor(TerminalMapping.BrightMagenta, value);
        }
        [JsonIgnore]
        public Color BrightCyan
        {
            get => GetTerminalColor(TerminalMapping.BrightCyan);
            set => SetTerminalColor(TerminalMapping.BrightCyan, value);
        }
        [JsonIgnore]
        public Color BrightWhite
        {
            get => GetTerminalColor(TerminalMapping.BrightWhite);
            set => SetTerminalColor(TerminalMapping.BrightWhite, value);
        }

        /// <summary>
        /// These non-ANSI mappings follow the same rules of lazy defaults and setting as the
        /// sixteen ANSI colors above.
        /// </summary>
        [JsonIgnore]
        public Color Foreground
        {
            get => GetTerminalColor(TerminalMapping.Foreground);
            set => SetTerminalColor(TerminalMapping.Foreground, value);
        }
        [JsonIgnore]
        public Color BoldForeground
        {
            get => GetTerminalColor(TerminalMapping.BoldForeground);
            set => SetTerminalColor(TerminalMapping.BoldForeground, value);
        }
        [JsonIgnore]
        public Color Background
        {
            get => GetTerminalColor(TerminalMapping.Background);
            set => SetTerminalColor(TerminalMapping.Background, value);
        }
        [JsonIgnore]
        public Color BoldBackground
        {
            get => GetTerminalColor(TerminalMapping.BoldBackground);
            set => SetTerminalColor(TerminalMapping.BoldBackground, value);
        }
        [JsonIgnore]
        public Color Bold
        {
            get => GetTerminalColor(TerminalMapping.Bold);
            set => SetTerminalColor(TerminalMapping.Bold, value);
        }

        [JsonIgnore]
        public Color SelectionForeground
        {
            get => GetTerminalColor(TerminalMapping.SelectionForeground);
            set => SetTerminalColor(TerminalMapping.SelectionForeground, value);
        }
        [JsonIgnore]
        public Color SelectionBackground
        {
            get => GetTerminalColor(TerminalMapping.SelectionBackground);
            set => SetTerminalColor(TerminalMapping.SelectionBackground, value);
        }
        [JsonIgnore]
        public Color CursorForeground
        {
            get => GetTerminalColor(TerminalMapping.CursorForeground);
            set => SetTerminalColor(TerminalMapping.CursorForeground, value);
        }
        [JsonIgnore]
        public Color CursorBackground
        {
            get => GetTerminalColor(TerminalMapping.CursorBackground);
            set => SetTerminalColor(TerminalMapping.CursorBackground, value);
        }
    }
}
