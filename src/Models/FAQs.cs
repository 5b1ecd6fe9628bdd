/*
 * FAQ response: a Response whose app_faq array is read into question and answer pairs keyed q and
 * a.
 */
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class AppFaq
    {
        [JsonProperty("q")]
        public string Question { get; set; }

        [JsonProperty("a")]
        public string Answer { get; set; }
    }

    public class FAQs : Response
    {
        [JsonProperty("app_faq")]
        public List<AppFaq> List { get; set; }
    }
}
