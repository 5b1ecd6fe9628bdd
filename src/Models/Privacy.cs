/*
 * Privacy response reusing About heading and description blocks, read from the data array.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class Privacy : Response
    {
        [JsonProperty("data")]
        public List<About> Privacies { get; set; }
    }
}
