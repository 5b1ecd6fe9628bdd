/*
 * Models for two payloads. NetworkLocation maps an ip-keyed location record with numeric
 * coordinates, and Countries wraps a Count plus a list of Country entries. Each Country builds its
 * flag image on demand from a resource path derived from its ShortName.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using DrariRix.Helpers;
using Xamarin.Forms;

namespace DrariRix.Models
{
    public class NetworkLocation
    {
        [JsonProperty("ip")]
        public string IP { get; set; }
        [JsonProperty("Country")]
        public string Country { get; set; }
        [JsonProperty("country_code")]
        public string CountryCode { get; set; }
        [JsonProperty("city")]
        public string City { get; set; }
        [JsonProperty("continent")]
        public string Continent { get; set; }
        /// <summary>
        /// These coordinates are doubles, so the JSON value must be a number or a numeric string
        /// for deserialization to succeed.
        /// </summary>
        [JsonProperty("latitude")]
        public double Latitude { get; set; }
        [JsonProperty("longitude")]
        public double Longitude { get; set; }
        [JsonProperty("time_zone")]
        public string TimeZone { get; set; }
        [JsonProperty("postal_code")]
        public string PostalCode { get; set; }
        [JsonProperty("org")]
        public string Org { get; set; }
        [JsonProperty("asn")]
        public string ASN { get; set; }
        [JsonProperty("subdivision")]
        public string SubDivision { get; set; }
        /// <summary>
        /// Typed as object, so any JSON value is accepted and kept in whatever form Json.NET
        /// produces.
        /// </summary>
        [JsonProperty("subdivision2")]
        public object SubDivision2 { get; set; }
    }

    public class Country
    {
        public string Name { get; set; }
        public string NativeName { get; set; }
        public string NumericCode { get; set; }
        public string PhoneCode { get; set; }
        public string PhoneFormat { get; set; }
        public string ShortName { get; set; }
        public string AlphaCode { get; set; }
        public string Currency { get; set; }

        [JsonIgnore]
        public ImageSource Image => Helpers.Helpers.GetImageFromResource("Flags/" + ShortName.ToLower() + ".png");
    }

    public class Countries
    {
        public int Count { get; set; }

        /// <summary>
        /// The JSON key Countries fills List; Count is read separately and is not checked against
        /// the list length.
        /// </summary>
        [JsonProperty("Countries")]
        public List<Country> List { get; set; }
    }
}
