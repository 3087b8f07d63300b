using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelleLix.RevitPlugin.Qaqc
{
    /// <summary>
    /// One check's outcome: its code, a one-line verdict and the findings.
    /// </summary>
    public class QaqcRunResult
    {
        [JsonProperty("check_id")]
        public string CheckId { get; set; } = "";

        [JsonProperty("summary")]
        public string Summary { get; set; } = "";

        [JsonProperty("elapsed_ms")]
        public long ElapsedMs { get; set; }

        [JsonProperty("issues")]
        public List<QaqcIssueDto> Issues { get; } = new List<QaqcIssueDto>();
    }

    /// <summary>
    /// One finding; Severity is "high", "medium" or "low".
    /// </summary>
    public class QaqcIssueDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("title")]
        public string Title { get; set; } = "";

        [JsonProperty("severity")]
        public string Severity { get; set; } = "";

        [JsonProperty("location")]
        public string Location { get; set; } = "";

        [JsonProperty("description")]
        public string Description { get; set; } = "";

        [JsonProperty("elements")]
        public List<QaqcElementRef> Elements { get; set; } = new List<QaqcElementRef>();
    }

    /// <summary>
    /// An element a finding points at, by its id as text.
    /// </summary>
    public class QaqcElementRef
    {
        [JsonProperty("label")]
        public string Label { get; set; } = "";

        [JsonProperty("element_id")]
        public string ElementId { get; set; } = "";
    }
}
