/*
 * Holds one Windows Terminal colour scheme as Newtonsoft.Json reads it, with each property bound
 * by JsonProperty to the scheme's camelCase key. Colour strings are kept exactly as written in the
 * JSON, and the Windows Terminal importer copies each one unchanged into a palette slot.
 */
using Newtonsoft.Json;

namespace CytaTro.Utils.ColorPalettes.External;

//https://docs.microsoft.com/en-us/windows/terminal/customize-settings/color-schemes

public class WindowsTerminalPalette
{
    /// <summary>
    /// Name, Black, Background and Foreground are marked non-null, but the deserialiser leaves them
    /// null when the key is absent.
    /// </summary>
    [JsonProperty("name")]
    public string Name { get; set; } = null!;

    /// <summary>
    /// The importer puts this normal shade in the DarkBlack slot, as it does for each of the eight
    /// normal colours.
    /// </summary>
    [JsonProperty("black")]
    public string Black { get; set; } = null!;

    [JsonProperty("red")]
    public string? Red { get; set; }

    [JsonProperty("green")]
    public string? Green { get; set; }

    [JsonProperty("yellow")]
    public string? Yellow { get; set; }

    [JsonProperty("blue")]
    public string? Blue { get; set; }

    /// <summary>
    /// "purple" is the Windows Terminal key for magenta.
    /// </summary>
    [JsonProperty("purple")]
    public string? Purple { get; set; }

    [JsonProperty("cyan")]
    public string? Cyan { get; set; }

    [JsonProperty("white")]
    public string? White { get; set; }

    /// <summary>
    /// Bright keys feed the importer's plain slots, so BrightBlack becomes Black and BrightPurple
    /// becomes Magenta.
    /// </summary>
    [JsonProperty("brightBlack")]
    public string? BrightBlack { get; set; }

    [JsonProperty("brightRed")]
    public string? BrightRed { get; set; }

    [JsonProperty("brightGreen")]
    public string? BrightGreen { get; set; }

    [JsonProperty("brightYellow")]
    public string? BrightYellow { get; set; }

    [JsonProperty("brightBlue")]
    public string? BrightBlue { get; set; }

    [JsonProperty("brightPurple")]
    public string? BrightPurple { get; set; }

    [JsonProperty("brightCyan")]
    public string? BrightCyan { get; set; }

    [JsonProperty("brightWhite")]
    public string? BrightWhite { get; set; }

    /// <summary>
    /// Background and Foreground have no bold or cursor counterparts here, so those palette slots
    /// keep their defaults on import.
    /// </summary>
    [JsonProperty("background")]
    public string Background { get; set; } = null!;

    [JsonProperty("foreground")]
    public string Foreground { get; set; } = null!;
}
