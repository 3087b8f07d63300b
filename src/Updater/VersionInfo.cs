using Newtonsoft.Json;

namespace SelleLix.RevitPlugin.Updater
{
    /// <summary>
    /// The backend's answer to /api/revit/plugin-version.
    /// </summary>
    public class VersionInfo
    {
        [JsonProperty("version")]
        public string? Version { get; set; }

        [JsonProperty("download_url")]
        public string? DownloadUrl { get; set; }
    }
}
