/*
 * Turns the text of a PuTTYColors file into a TerminalPalette by finding lines for the keys
 * Colour0 to Colour21. Each matching line holds comma-separated red, green and blue numbers, which
 * GetColorValue turns into one "#RRGGBB" string. That string is stored in a Color's R, with G and
 * B set to "0". Any missing key or bad number throws; Import catches it and returns false with the
 * exception in error.
 */
using System;
using System.Linq;
using CytaTro.Utils.ColorPalettes;

namespace CytaTro.Utils.ColorPalettes.Importer;

/// <summary>
/// 读取 PuTTYColors 文件.
/// </summary>
public class PuTTYColorsImporter : ITerminalPaletteImporter
{
    /// <summary>
    /// Colour0 to Colour5 hold the foreground, background and cursor colors, each plain color
    /// followed by its bold one.
    /// </summary>
    private const string FORE = "Colour0";
    private const string FORE_BOLD = "Colour1";
    private const string BACK = "Colour2";
    private const string BACK_BOLD = "Colour3";
    private const string CURSOR_FORE = "Colour4";
    private const string CURSOR_BACK = "Colour5";

    /// <summary>
    /// Colour6 to Colour21 hold the eight ANSI colors, each normal entry followed by its bold
    /// entry.
    /// </summary>
    private const string BLACK = "Colour6";
    private const string BLACK_BOLD = "Colour7";
    private const string RED = "Colour8";
    private const string RED_BOLD = "Colour9";
    private const string GREEN = "Colour10";
    private const string GREEN_BOLD = "Colour11";
    private const string YELLOW = "Colour12";
    private const string YELLOW_BOLD = "Colour13";
    private const string BLUE = "Colour14";
    private const string BLUE_BOLD = "Colour15";
    private const string MAGENTA = "Colour16";
    private const string MAGENTA_BOLD = "Colour17";
    private const string CYAN = "Colour18";
    private const string CYAN_BOLD = "Colour19";
    private const string WHITE = "Colour20";
    private const string WHITE_BOLD = "Colour21";

    public string FileExtension => ".PuTTYColors";

    public string FilterString => "PuTTYColors files (*.PuTTYColors)|*.PuTTYColors";

    /// <summary>
    /// Built from FileExtension, so it gives "*.PuTTYColors".
    /// </summary>
    public string FilterExtension => string.Format("*{0}", this.FileExtension);

    public bool Import(string text, out Exception? error, out TerminalPalette? terminalPalette)
    {
        error = null;
        terminalPalette = null;

        try
        {
            // "\r\n" is listed before "\r" and "\n" so a CRLF pair counts as one break; empty
            // lines are kept but never match a key.
            string[] lines = text.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);

            var palette = new TerminalPalette();

            palette.Foreground = new Color()
            {
                R = this.GetColorValue(lines, FORE),
                G = "0",
                B = "0",
            };

            palette.BoldForeground = new Color()
            {
                R = this.GetColorValue(lines, FORE_BOLD),
                G = "0",
                B = "0",
            };

            palette.Background = new Color()
            {
                R = this.GetColorValue(lines, BACK),
                G = "0",
                B = "0",
            };

            palette.BoldBackground = new Color()
            {
                R = this.GetColorValue(lines, BACK_BOLD),
                G = "0",
                B = "0",
            };

            palette.CursorForeground = new Color()
            {
                R = this.GetColorValue(lines, CURSOR_FORE),
                G = "0",
                B = "0",
            };

            palette.CursorBackground = new Color()
            {
                R = this.GetColorValue(lines, CURSOR_BACK),
                G = "0",
                B = "0",
            };

            // Normal entries such as Colour6 fill the Dark properties, and bold entries such as
            // Colour7 fill the plain ones from Black onward.
            palette.DarkBlack = new Color()
            {
                R = this.GetColorValue(lines, BLACK),
                G = "0",
                B = "0",
            };

            palette.DarkRed = new Color()
            {
                R = this.GetColorValue(lines, RED),
                G = "0",
                B = "0",
            };

            palette.DarkGreen = new Color()
            {
                R = this.GetColorValue(lines, GREEN),
                G = "0",
                B = "0",
            };

            palette.DarkYellow = new Color()
            {
                R = this.GetColorValue(lines, YELLOW),
                G = "0",
                B = "0",
            };

            palette.DarkBlue = new Color()
            {
                R = this.GetColorValue(lines, BLUE),
                G = "0",
                B = "0",
            };

            palette.DarkMagenta = new Color()
            {
                R = this.GetColorValue(lines, MAGENTA),
                G = "0",
                B = "0",
            };

            palette.DarkCyan = new Color()
            {
                R = this.GetColorValue(lines, CYAN),
                G = "0",
                B = "0",
            };

            palette.DarkWhite = new Color()
            {
                R = this.GetColorValue(lines, WHITE),
                G = "0",
                B = "0",
            };

            palette.Black = new Color()
            {
                R = this.GetColorValue(lines, BLACK_BOLD),
                G = "0",
                B = "0",
            };

            palette.Red = new Color()
            {
                R = this.GetColorValue(lines, RED_BOLD),
                G = "0",
                B = "0",
            };

            palette.Green = new Color()
            {
                R = this.GetColorValue(lines, GREEN_BOLD),
                G = "0",
                B = "0",
            };

            palette.Yellow = new Color()
            {
                R = this.GetColorValue(lines, YELLOW_BOLD),
                G = "0",
                B = "0",
            };

            palette.Blue = new Color()
            {
                R = this.GetColorValue(lines, BLUE_BOLD),
                G = "0",
                B = "0",
            };

            palette.Magenta = new Color()
            {
                R = this.GetColorValue(lines, MAGENTA_BOLD),
                G = "0",
                B = "0",
            };

            palette.Cyan = new Color()
            {
                R = this.GetColorValue(lines, CYAN_BOLD),
                G = "0",
                B = "0",
            };

            palette.White = new Color()
            {
                R = this.GetColorValue(lines, WHITE_BOLD),
                G = "0",
                B = "0",
            };

            // Assigned only after all 22 lookups succeed, so a failure leaves terminalPalette
            // null.
            terminalPalette = palette;
            return true;
        }
        catch (Exception e)
        {
            // Catches the not-found exception from GetColorValue as well as parse and index
            // errors, so Import reports failure through its return value and does not throw.
            error = e;
            return false;
        }
    }

    private string GetColorValue(string[] contents, string key)
    {
        // For key "Colour0" the pattern is "Colour0=", and the trailing "=" keeps "Colour1=" from
        // matching a "Colour11=" line.
        string searchPattern = string.Format("{0}=", key);
        // Uses Contains, not StartsWith, so the key may sit anywhere in a line; if several lines
        // match, the first one wins.
        string? colorContent = contents.FirstOrDefault(p => p.Contains(searchPattern));

        if (colorContent == null)
        {
            throw new Exception(string.Format("{0} colours not found.", key));
        }

        // Every copy of the pattern is removed, and then leading and trailing commas are trimmed,
        // so "Colour0=187,187,187," becomes "187,187,187".
        string colors = colorContent.Replace(searchPattern, string.Empty).Trim(',');
        string[] colorList = colors.Split(',');
        // Traced: "187,187,187" gives "#BBBBBB". Fewer than three parts throws
        // IndexOutOfRangeException and non-numeric parts throw FormatException. X2 sets only a
        // minimum width, so a value such as 256 gives three digits, "100".
        return string.Format("#{0:X2}{1:X2}{2:X2}", Convert.ToInt32(colorList[0]), Convert.ToInt32(colorList[1]), Convert.ToInt32(colorList[2]));
    }
}
