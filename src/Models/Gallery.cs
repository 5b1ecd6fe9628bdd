/*
 * One gallery entry from the company response: an id and a picture value, both strings.
 */
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class Gallery
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("pic")]
        public string Picture { get; set; }
    }
}
