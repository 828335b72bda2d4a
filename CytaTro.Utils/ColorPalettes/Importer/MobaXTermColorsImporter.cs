/*
 * Turns a MobaXTerm-style colour config text into a TerminalPalette by reading one 'Key=r,g,b'
 * line for each palette slot. Import splits the text into lines, then calls GetColor once for each
 * of the nineteen key constants. GetColor finds the first line that starts with that key plus '='
 * and builds a '#'-prefixed string from the first three comma-separated parts. Any failure inside
 * GetColor, including a missing key, becomes an exception that Import catches and hands back
 * through err with a false result. The three string properties describe the importer to callers
 * choosing a file type.
 */
using CytaTro.Utils.PriveRia;
using CytaTro.Utils.DortaLio;
using System;
using System.Linq;

namespace CytaTro.Utils.ColorPalettes.Importer
{
	public class MobaXTermColorsImporter : ITerminalPaletteImporter
    {
        /// <summary>
        /// Keys as they appear at the start of a config line. GetColor appends '=' to each before
        /// matching, so the file text must match case and spelling exactly.
        /// </summary>
        private const string COLOR_FOREGROUND = "ForegroundColour";
        private const string COLOR_BACKGROUND = "BackgroundColour";
        private const string COLOR_CURSOR = "CursorColour";
        private const string COLOR_BOLD_BLACK = "BoldBlack";
        private const string COLOR_BLACK = "Black";
        private const string COLOR_BOLD_RED = "BoldRed";
        private const string COLOR_RED = "Red";
        private const string COLOR_BOLD_GREEN = "BoldGreen";
        private const string COLOR_GREEN = "Green";
        private const string COLOR_BOLD_YELLOW = "BoldYellow";
        private const string COLOR_YELLOW = "Yellow";
        private const string COLOR_BOLD_BLUE = "BoldBlue";
        private const string COLOR_BLUE = "Blue";
        private const string COLOR_BOLD_MAGENTA = "BoldMagenta";
        private const string COLOR_MAGENTA = "Magenta";
        private const string COLOR_BOLD_CYAN = "BoldCyan";
        private const string COLOR_CYAN = "Cyan";
        private const string COLOR_BOLD_WHITE = "BoldWhite";
        private const string COLOR_WHITE = "White";

        public string FileExtension { get => "conf"; }
        /// <summary>
        /// Uses the 'description|pattern' pair form of file dialog filter strings.
        /// </summary>
        public string FilterString { get => "MobaXTerm Colors (*.conf)|*.conf"; }
        /// <summary>
        /// Pairs the extension with the runtime class name, so a derived class would report its own
        /// name here.
        /// </summary>
        public string FilterExtension { get => $"conf,{this.GetType().Name}"; }

        public bool Import(string input, out Exception err, out TerminalPalette palette)
        {
            // Both out values are set first so every return path has them assigned. palette is
            // assigned only after the whole initializer below finishes, so it stays null when any
            // lookup throws.
            err = null;
            palette = null;
            try
            {
                // Listing "\r\n" ahead of "\r" makes a Windows line ending split once, rather than
                // leaving an empty entry between the two characters. Empty entries are kept but
                // never match a key. A null input throws here and is reported through err.
                string[] lines = input.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                // Each slot's Value comes from GetColor. Name and Description are fixed literals
                // and are not read from the file.
                palette = new TerminalPalette()
                {
                    Foreground = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_FOREGROUND),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    Background = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BACKGROUND),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    Cursor = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_CURSOR),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    BoldBlack = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BOLD_BLACK),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    Black = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BLACK),
                        Name = "Black",
                        Description = "#000000",
                    },
                    BoldRed = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BOLD_RED),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    Red = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_RED),
                        Name = "Red",
                        Description = "#000000",
                    },
                    BoldGreen = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BOLD_GREEN),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    Green = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_GREEN),
                        Name = "Green",
                        Description = "#000000",
                    },
                    BoldYellow = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BOLD_YELLOW),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    Yellow = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_YELLOW),
                        Name = "Yellow",
                        Description = "#000000",
                    },
                    BoldBlue = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BOLD_BLUE),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    Blue = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BLUE),
                        Name = "Blue",
                        Description = "#000000",
                    },
                    BoldMagenta = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BOLD_MAGENTA),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    Magenta = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_MAGENTA),
                        Name = "Magenta",
                        Description = "#000000",
                    },
                    BoldCyan = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BOLD_CYAN),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    Cyan = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_CYAN),
                        Name = "Cyan",
                        Description = "#000000",
                    },
                    BoldWhite = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_BOLD_WHITE),
                        Name = "#000000",
                        Description = "#000000",
                    },
                    White = new Color()
                    {
                        Value = this.GetColor(lines, COLOR_WHITE),
                        Name = "White",
                        Description = "#000000",
                    },
                };
            }
            catch (Exception ex)
            {
                // Catches the missing-key exception from GetColor as well as index or conversion
                // errors from malformed lines, so Import itself does not throw.
                err = ex;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the colour for one key. For searchPattern "Red", the line 'Red=187,0,0' yields
        /// the parts "187", "0" and "0". Each part goes through StringToInt32HexString, and the
        /// results are joined after '#'.
        /// </summary>
        private string GetColor(string[] input, string searchPattern)
        {
            // The trailing '=' means only the exact key matches, not a longer key that merely
            // begins with the same letters.
            string pattern = searchPattern + "=";
            // Only the first matching line is used, so later duplicates are ignored. Any leading
            // whitespace before the key prevents a match.
            string line = input.FirstOrDefault(l => l.StartsWith(pattern));
            if (line == null)
            {
                throw new Exception($"Palette not found in source - brought in as {searchPattern}");
            }
            // Replace removes every occurrence of the 'Key=' text in the line, not just the
            // leading one.
            string hexColours = line.Replace(pattern, string.Empty);
            string[] splitToColours = hexColours.Split(',');
            // A value with fewer than three comma-separated parts throws IndexOutOfRangeException.
            // Parts beyond the third are ignored.
            return $"#{splitToColours[0].StringToInt32HexString()}{splitToColours[1].StringToInt32HexString()}{splitToColours[2].StringToInt32HexString()}";
        }

    }
}
