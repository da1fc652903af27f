using Newtonsoft.Json;

namespace AzureCatalogSynchLib.Models
{
    /// <summary>
    /// Login response from the contact API, carrying the access token and refresh details.
    /// </summary>
    public class AuthResponse
    {
        /// <summary>
        /// Acceseptoken for accessing API
        /// </summary>
        [JsonProperty("accesstoken")]
        public string Accesstoken { get; set; }

        /// <summary>
        /// Refreshtoken object
        /// </summary>
        [JsonProperty("refreshToken")]
        public refreshToken Refreshtoken { get; set; }

        // this is the same as above, used if the token object is empty
        [JsonProperty("refreshToken.customerKey")]
        public string CustomerKey { get; set; }

        [JsonProperty("refreshToken.sessionId")]
        public string SessionID { get; set; }

        [JsonProperty("refreshToken.expiryDate")]
        public string ExpiryDate { get; set; }
    }
    public class refreshToken
    {
        [JsonProperty("customerKey")]
        public string CustomerKey { get; set; }

        [JsonProperty("sessionId")]
        public string SessionID { get; set; }

        [JsonProperty("expiryDate")]
        public string ExpiryDate { get; set; }
    }
}
