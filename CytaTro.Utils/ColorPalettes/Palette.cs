/*
 * Holds a named palette read from JSON, with flags for the user interface and the terminal and an
 * array of color entries.
 */
using Newtonsoft.Json;

namespace CytaTro.Utils.ColorPalettes
{
    public class Palette
    {
        [JsonProperty("paletteName")]
        public string PaletteName { get; set; }

        [JsonProperty("userInterface")]
        public virtual bool UserInterface { get; set; }

        [JsonProperty("terminal")]
        public virtual bool Terminal { get; set; }

        [JsonProperty("colors")]
        public virtual Color[] Colors { get; set; }
    }
}
