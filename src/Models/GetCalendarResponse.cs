using Newtonsoft.Json;
using System.Collections.Generic;

namespace AzureCatalogSynchLib.Models
{
    /// <summary>
    /// Deserialisation target for a page of calendar events, holding the links used to page through
    /// and continue delta retrieval.
    /// </summary>
    public class GetCalendarResponse
    {
        /// <summary>
        /// Odata Context
        /// </summary>
        [JsonProperty("@odata.context")]
        public string Context { get; set; }


        /// <summary>
        /// Data
        /// </summary>
        [JsonProperty("value")]
        public List<object> Events { get; set; }

        /// <summary>
        /// For retrieving delta data
        /// </summary>
        [JsonProperty("@odata.deltaLink")]
        public string deltaLink { get; set; }

        /// <summary>
        /// Odata nextLink
        /// </summary>
        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }

        /// <summary>
        /// Odata skipLink
        /// </summary>
        [JsonProperty("@odata.skipLink")]
        public string SkipLink { get; set; }
    }
}
