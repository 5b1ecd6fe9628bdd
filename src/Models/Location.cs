/*
 * Location response. UserLocation adds a Data object to Response's Status and Message, holding geo
 * points, travel time, distance, status and dates, all as unparsed strings.
 */
using System.Net.Http;
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class Data
    {
        [JsonProperty("location")]
        public string GeoPoints { get; set; }

        /// <summary>
        /// The units appear only in the property names; the values themselves are strings and are
        /// never converted here.
        /// </summary>
        [JsonProperty("time")]
        public string TimeInMinutes { get; set; }

        [JsonProperty("distance")]
        public string DistanceInMeters { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("approved_date")]
        public string ApprovalDate { get; set; }

        [JsonProperty("last_updated_time")]
        public string LastUpdatedAt { get; set; }
    }

    public class UserLocation : Response
    {
        [JsonProperty("data")]
        public Data Details { get; set; }
    }
}
