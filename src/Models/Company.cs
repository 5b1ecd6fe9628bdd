/*
 * Company response. On top of Response's Status and Message, it carries contact info, social media
 * links, about sections and gallery pictures, each list reusing the SocialMedia, About and Gallery
 * models.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class Company : Response
    {
        [JsonProperty("company_info")]
        public CompanyInfo CompanyInformation { get; set; }

        [JsonProperty("social_media")]
        public List<SocialMedia> SocialMedia { get; set; }

        [JsonProperty("about")]
        public List<About> About { get; set; }

        [JsonProperty("gallery")]
        public List<Gallery> Gallery { get; set; }
    }

    public class CompanyInfo
    {
        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("website")]
        public string Website { get; set; }

        [JsonProperty("lat")]
        public string Latitude { get; set; }

        /// <summary>
        /// The JSON key lang fills Longitude; both coordinates stay strings and are not parsed
        /// here.
        /// </summary>
        [JsonProperty("lang")]
        public string Longitude { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }
    }
}
