/*
 * Login response shape: Response status plus a Login value, the Parent account with its company
 * and coordinates, and the list of Child records.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class Parent
    {
        [JsonProperty("company_id")]
        public string CompanyId { get; set; }

        [JsonProperty("company_name")]
        public string CompanyName { get; set; }

        [JsonProperty("parent_id")]
        public string ParentId { get; set; }
        public string Femid { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }

        [JsonProperty("company_image")]
        public string CompanyImage { get; set; }

        [JsonProperty("lat")]
        public string Latitude { get; set; }

        /// <summary>
        /// Coordinates come from lat and lng and stay strings; nothing here parses them.
        /// </summary>
        [JsonProperty("lng")]
        public string Longitude { get; set; }
    }

    public class Profile : Response
    {
        public string Login { get; set; }
        public Parent Parent { get; set; }
        /// <summary>
        /// Holds a list despite the singular name, bound from a key named child in any letter case.
        /// </summary>
        public List<Child> Child { get; set; }
    }
}
