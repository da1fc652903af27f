/*
 * Holds three fields read from a token reply's JSON, whose keys use snake_case names.
 */
using Newtonsoft.Json;

namespace AzureCatalogSynchLib.Models
{
    /// <summary>
    /// Internal, so only code in this assembly can use it.
    /// </summary>
    internal class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }
}
