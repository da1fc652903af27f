using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureCatalogSynchLib.Models
{
    /// <summary>
    /// Deserialisation target for a page of graph users; NextLink is set when more pages follow.
    /// </summary>
    public class GetUserResponse
    {
        /// <summary>
        /// Odata context
        /// </summary>
        [JsonProperty("@odata.context")]
        public string Context { get; set; }

        /// <summary>
        /// Odata nextLink
        /// </summary>
        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }

        /// <summary>
        /// Data
        /// </summary>
        [JsonProperty("value")]
        public List<object> Users { get; set; }
    }
}
