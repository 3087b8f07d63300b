/*
 * Holds one account's credentials, read and written as JSON with snake_case keys by the credential
 * store.
 */
using Newtonsoft.Json;

namespace SelleLix.RevitPlugin
{
    public class AuthCredentials
    {
        [JsonProperty("email")]
        public string? Email { get; set; }

        [JsonProperty("api_key")]
        public string? ApiKey { get; set; }

        [JsonProperty("tenant_id")]
        public string? TenantId { get; set; }

        [JsonProperty("tenant_name")]
        public string? TenantName { get; set; }

        /// <summary>
        /// Set when the object is constructed, so JSON without base_url keeps the backend URL
        /// resolved at that moment.
        /// </summary>
        [JsonProperty("base_url")]
        public string BaseUrl { get; set; } = AuthStore.DefaultBaseUrl;
    }
}
