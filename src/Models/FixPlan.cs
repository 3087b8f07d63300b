using Newtonsoft.Json;

namespace SelleLix.RevitPlugin.Models
{
    /// <summary>
    /// One fix to apply to one element, as the backend sends it (snake_case JSON).
    /// </summary>
    public class FixPlan
    {
        [JsonProperty("op")]
        public string? Op { get; set; }

        [JsonProperty("unique_id")]
        public string? ElementUniqueId { get; set; }

        [JsonProperty("source_id")]
        public string? ElementSourceId { get; set; }

        [JsonProperty("text")]
        public string? Text { get; set; }

        [JsonProperty("misspelled_word")]
        public string? MisspelledWord { get; set; }

        [JsonProperty("replacement")]
        public string? Replacement { get; set; }

        [JsonProperty("parameter_name")]
        public string? ParameterName { get; set; }

        [JsonProperty("value")]
        public string? Value { get; set; }
    }
}
