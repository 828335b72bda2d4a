/*
 * Describes one named color entry read from or written to JSON with Newtonsoft.Json. The light,
 * dark and terminal-mapping strings are left out of the output when they are null.
 */
using Newtonsoft.Json;

namespace CytaTro.Utils.ColorPalettes
{
    public class Color
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("color")]
        public string DefaultColor { get; set; }

        [JsonProperty("lightColor", NullValueHandling = NullValueHandling.Ignore)]
        public string LightColor { get; set; }

        [JsonProperty("darkColor", NullValueHandling = NullValueHandling.Ignore)]
        public string DarkColor { get; set; }

        [JsonProperty("terminalMapping", NullValueHandling = NullValueHandling.Ignore)]
        public string TerminalMapping { get; set; }
    }
}
