/*
 * Reads one Windows Terminal color scheme as JSON into a WindowsTerminalPalette and copies its
 * name and colors into a new TerminalPalette. Each color string is copied as is, with no hex
 * conversion, into a Color's R, and G and B are set to "0". Only the foreground, the background
 * and the sixteen ANSI colors are copied; the bold and cursor properties are not assigned here.
 * Any exception in the try, from parsing or from a null result, becomes a false return with the
 * exception in error.
 */
using System;
using Newtonsoft.Json;
using CytaTro.Utils.ColorPalettes;
using CytaTro.Utils.ColorPalettes.External;

namespace CytaTro.Utils.ColorPalettes.Importer;

/// <summary>
/// 读取 Windows Terminal 设置文件.
/// </summary>
public class WindowsTerminalColorsImporter : ITerminalPaletteImporter
{
    /// <summary>
    /// Empty, unlike the other importers, so FilterExtension is written out as "*.json" rather than
    /// built from FileExtension.
    /// </summary>
    public string FileExtension => string.Empty;

    public string FilterString => "WindowTerminal color (*.json)|*.json";

    public string FilterExtension => "*.json";

    public bool Import(string text, out Exception? error, out TerminalPalette? terminalPalette)
    {
        error = null;
        terminalPalette = null;

        try
        {
            // Input such as the JSON literal null yields null here, so the next use of
            // schemes.Name throws a NullReferenceException, which the catch turns into false.
            var schemes = JsonConvert.DeserializeObject<WindowsTerminalPalette>(text);
            var palette = new TerminalPalette();

            palette.Name = schemes.Name;

            // The scheme's value goes straight into R without being checked, so whatever form the
            // JSON used, such as "#CCCCCC", reaches the palette unchanged.
            palette.Foreground = new Color()
            {
                R = schemes.Foreground,
                G = "0",
                B = "0",
            };

            palette.Background = new Color()
            {
                R = schemes.Background,
                G = "0",
                B = "0",
            };

            // The scheme's plain colors fill the Dark properties, and its Bright colors fill the
            // plain ones starting at Black.
            palette.DarkBlack = new Color()
            {
                R = schemes.Black,
                G = "0",
                B = "0",
            };

            palette.DarkRed = new Color()
            {
                R = schemes.Red,
                G = "0",
                B = "0",
            };

            palette.DarkGreen = new Color()
            {
                R = schemes.Green,
                G = "0",
                B = "0",
            };

            palette.DarkYellow = new Color()
            {
                R = schemes.Yellow,
                G = "0",
                B = "0",
            };

            palette.DarkBlue = new Color()
            {
                R = schemes.Blue,
                G = "0",
                B = "0",
            };

            // Windows Terminal calls this color Purple; it is stored as Magenta, and BrightPurple
            // likewise as Magenta further down.
            palette.DarkMagenta = new Color()
            {
                R = schemes.Purple,
                G = "0",
                B = "0",
            };

            palette.DarkCyan = new Color()
            {
                R = schemes.Cyan,
                G = "0",
                B = "0",
            };

            palette.DarkWhite = new Color()
            {
                R = schemes.White,
                G = "0",
                B = "0",
            };

            palette.Black = new Color()
            {
                R = schemes.BrightBlack,
                G = "0",
                B = "0",
            };

            palette.Red = new Color()
            {
                R = schemes.BrightRed,
                G = "0",
                B = "0",
            };

            palette.Green = new Color()
            {
                R = schemes.BrightGreen,
                G = "0",
                B = "0",
            };

            palette.Yellow = new Color()
            {
                R = schemes.BrightYellow,
                G = "0",
                B = "0",
            };

            palette.Blue = new Color()
            {
                R = schemes.BrightBlue,
                G = "0",
                B = "0",
            };

            palette.Magenta = new Color()
            {
                R = schemes.BrightPurple,
                G = "0",
                B = "0",
            };

            palette.Cyan = new Color()
            {
                R = schemes.BrightCyan,
                G = "0",
                B = "0",
            };

            palette.White = new Color()
            {
                R = schemes.BrightWhite,
                G = "0",
                B = "0",
            };

            // Assigned only after every property copy succeeds, so on failure terminalPalette
            // stays null.
            terminalPalette = palette;
            return true;
        }
        catch (Exception ex)
        {
            error = ex;
            return false;
        }
    }
}
