/*
 * A social media link whose Icon is an embedded SVG resource URI built from the media name.
 */
using System;
using Newtonsoft.Json;

using DrariRix.Helpers;

namespace DrariRix.Models
{
    public class SocialMedia
    {
        [JsonProperty("media")]
        public string Media { get; set; }

        [JsonProperty("link")]
        public string Link { get; set; }

        /// <summary>
        /// Media "Google Plus" gives a path ending in Resources.Images.Media.google-plus.svg after
        /// the assembly name; a null Media throws.
        /// </summary>
        [JsonIgnore]
        public string Icon => "resource://" + Helpers.Helpers.CurrentAssembly().GetName().Name + ".Resources.Images.Media." + Media.Replace(' ', '-').ToLower() + ".svg";
    }
}
