/*
 * Noticeboard response: a Response carrying a list of notices, each with a title, text, type, and
 * start and end dates left as strings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class Notice
    {
        [JsonProperty("notice_title")]
        public string Title { get; set; }

        /// <summary>
        /// The JSON key notice fills Description here, while on Noticeboard the same key fills the
        /// list of notices.
        /// </summary>
        [JsonProperty("notice")]
        public string Description { get; set; }

        [JsonProperty("notice_type")]
        public string Type { get; set; }

        [JsonProperty("date")]
        public string StartDate { get; set; }

        [JsonProperty("end_date")]
        public string EndDate { get; set; }
    }

    public class Noticeboard : Response
    {
        [JsonProperty("notice")]
        public List<Notice> Notices { get; set; }
    }
}
