/*
 * Reads a royalTermColors file as JSON into a Palette with Newtonsoft.Json, then converts it with
 * TerminalPalette.TransFromPalette. Parse failures and a null result come back as false with the
 * exception in error.
 */
using System;
using Newtonsoft.Json;
using CytaTro.Utils.ColorPalettes;

namespace CytaTro.Utils.ColorPalettes.Importer;

/// <summary>
/// 读取 RoyalTerm 文件.
/// </summary>
public class RoyalTermColorsImporter : ITerminalPaletteImporter
{
    public string FileExtension => ".royalTermColors";

    public string FilterString => "royalTermColors files (*.royalTermColors)|*.royalTermColors";

    public string FilterExtension => string.Format("*{0}", this.FileExtension);

    public bool Import(string text, out Exception? error, out TerminalPalette? terminalPalette)
    {
        Palette? src = null;

        error = null;
        terminalPalette = null;
        try
        {
            src = JsonConvert.DeserializeObject<Palette>(text);

            // Text such as the JSON literal null deserializes to null without throwing; raising an
            // exception here reports it like a parse error.
            if (src == null)
            {
                throw new Exception("read Palette return null");
            }
        }
        catch (Exception e)
        {
            error = e;
            return false;
        }

        // Called outside the try, so any exception from the conversion reaches the caller instead
        // of becoming a false return.
        terminalPalette = TerminalPalette.TransFromPalette(src);

        return true;
    }
}
