/*
 * Reads an iTerm2 colour preset, which is an XML property list, into a TerminalPalette. Import
 * deserializes the text into the plist types and walks the top-level dictionary's alternating key
 * and value items. It turns each colour dictionary into a '#RRGGBB' string via ComponentsToHex,
 * stored under its key name. The palette is then filled by looking up the sixteen 'Ansi N Color'
 * entries and seven named entries, so a preset missing any of them fails. Every exception along
 * the way is caught and returned through err with a false result.
 */
using CytaTro.Utils.ColorPalettes.External;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace CytaTro.Utils.ColorPalettes.Importer
{
	public class iTermColorsImporter : ITerminalPaletteImporter
	{
		/// <summary>
		/// Key names of the non-ANSI entries, matched exactly as dictionary keys.
		/// </summary>
		private const string COLOR_BACKGROUND = "Background Color";
		private const string COLOR_BOLD = "Bold Color";
		private const string COLOR_CURSOR = "Cursor Color";
		private const string COLOR_CURSOR_TEXT = "Cursor Text Color";
		private const string COLOR_FOREGROUND = "Foreground Color";
		private const string COLOR_SELECTED_TEXT = "Selected Text Color";
		private const string COLOR_SELECTION = "Selection Color";

		public string FileExtension { get => "itermcolors"; }
		public string FilterString { get => "iTerm2 Colors (*.itermcolors)|*.itermcolors"; }
		public string FilterExtension { get => $"itermcolors,{this.GetType().Name}"; }

		public bool Import(string input, out Exception err, out TerminalPalette palette)
		{
			err = null;
			palette = null;
			try
			{
				XmlSerializer serializer = new XmlSerializer(typeof(plist));
				XmlReaderSettings settings = new XmlReaderSettings();
				// Ignoring the DTD lets a plist with a DOCTYPE declaration be read. The default
				// setting would reject such a document with an exception.
				settings.DtdProcessing = DtdProcessing.Ignore;
				// A null input becomes an empty document. Deserialize then throws, and Import
				// returns false instead of failing on the null.
				XmlReader reader = XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(input ?? "")), settings);
				plist p = (plist)serializer.Deserialize(reader);
				Dictionary<string, string> colors = new Dictionary<string, string>();
				// Items alternate between a key string and its value. A string item is taken as a
				// key, and the item after it as its colour dictionary. Value items are skipped by
				// the null check because they are not strings. A duplicate key makes Add throw. A
				// key whose value is not a dictionary passes null to ComponentsToHex, which then
				// throws.
				for (int x = 0; x < p.dict.Items.Length; x++)
				{
					string key = p.dict.Items[x] as string;
					if (key != null)
						colors.Add(key, this.ComponentsToHex(p.dict.Items[x + 1] as plistDictDict));
				}
				// ANSI indices 0–7 fill the normal colours and 8–15 fill the Bold variants. Any
				// missing key throws KeyNotFoundException.
				palette = new TerminalPalette()
				{
					Black = new Color()
					{
						Value = colors["Ansi 0 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					Red = new Color()
					{
						Value = colors["Ansi 1 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					Green = new Color()
					{
						Value = colors["Ansi 2 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					Yellow = new Color()
					{
						Value = colors["Ansi 3 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					Blue = new Color()
					{
						Value = colors["Ansi 4 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					Magenta = new Color()
					{
						Value = colors["Ansi 5 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					Cyan = new Color()
					{
						Value = colors["Ansi 6 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					White = new Color()
					{
						Value = colors["Ansi 7 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					BoldBlack = new Color()
					{
						Value = colors["Ansi 8 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					BoldRed = new Color()
					{
						Value = colors["Ansi 9 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					BoldGreen = new Color()
					{
						Value = colors["Ansi 10 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					BoldYellow = new Color()
					{
						Value = colors["Ansi 11 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					BoldBlue = new Color()
					{
						Value = colors["Ansi 12 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					BoldMagenta = new Color()
					{
						Value = colors["Ansi 13 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					BoldCyan = new Color()
					{
						Value = colors["Ansi 14 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					BoldWhite = new Color()
					{
						Value = colors["Ansi 15 Color"],
						Name = "#000000",
						Description = "#000000"
					},
					Background = new Color()
					{
						Value = colors[COLOR_BACKGROUND],
						Name = "#000000",
						Description = "#000000"
					},
					Foreground = new Color()
					{
						Value = colors[COLOR_FOREGROUND],
						Name = "#000000",
						Description = "#000000"
					},
					Cursor = new Color()
					{
						Value = colors[COLOR_CURSOR],
						Name = "#000000",
						Description = "#000000"
					},
					Bold = new Color()
					{
						Value = colors[COLOR_BOLD],
						Name = "#000000",
						Description = "#000000"
					},
					CursorText = new Color()
					{
						Value = colors[COLOR_CURSOR_TEXT],
						Name = "#000000",
						Description = "#000000"
					},
					SelectedText = new Color()
					{
						Value = colors[COLOR_SELECTED_TEXT],
						Name = "#000000",
						Description = "#000000"
					},
					Selection = new Color()
					{
						Value = colors[COLOR_SELECTION],
						Name = "#000000",
						Description = "#000000"
					},
				};
			}
			catch (Exception ex)
			{
				// palette is still null here because it is assigned only after the initializer
				// completes.
				err = ex;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Converts one colour dictionary with 0–1 components into '#RRGGBB'. A component whose key
		/// is absent stays 0.
		/// </summary>
		private string ComponentsToHex(plistDictDict array)
		{
			decimal red = 0, blue = 0, green = 0;
			for (int x = 0; x < array.Items.Length; x++)
			{
				// StartsWith means any key beginning with the component name matches. The cast to
				// decimal succeeds only when the value item is a boxed decimal; otherwise it
				// throws InvalidCastException.
				if (array.Items[x] is string && ((string)array.Items[x]).StartsWith("Red Component"))
					red = (decimal)array.Items[x + 1];

				if (array.Items[x] is string && ((string)array.Items[x]).StartsWith("Blue Component"))
					blue = (decimal)array.Items[x + 1];

				if (array.Items[x] is string && ((string)array.Items[x]).StartsWith("Green Component"))
					green = (decimal)array.Items[x + 1];
			}
			// Convert.ToInt32 rounds half to even. For example, red 0.5 gives 127.5, which rounds
			// to 128 (80); green 1 gives FF and blue 0 gives 00, producing '#80FF00'. Only
			// components within 0–1 yield exactly two hex digits each.
			return $"#{Convert.ToInt32(red * 255):X2}{Convert.ToInt32(green * 255):X2}{Convert.ToInt32(blue * 255):X2}";
		}
	}
}
