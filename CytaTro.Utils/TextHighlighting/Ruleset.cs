/*
 * Groups highlighting rules under one category name, as read from a JSON resource.
 */
using Newtonsoft.Json;

namespace CytaTro.Utils.TextHighlighting
{
    public class Ruleset
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("rules")]
        public Rule[] Rules { get; set; }
    }
}
