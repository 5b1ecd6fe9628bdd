/*
 * Data shapes for a bus-tracking response. JSON keys are mapped to properties, and the fleet
 * positions keep coordinates and times as strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using DrariRix.Models;

namespace DrariRix
{
    public class FleetInfo
    {
        [JsonProperty("longitude")]
        public string Longitude { get; set; }
        [JsonProperty("latitude")]
        public string Latitude { get; set; }
        [JsonProperty("time")]
        public string Time { get; set; }
        [JsonProperty("route_name")]
        public string RouteName { get; set; }
    }
    /// <summary>
    /// Adds the student's status and a list of fleet positions to the shared Response fields.
    /// </summary>
    public class TrackBus : Response
    {
        [JsonProperty("student_status")]
        public string StudentStatus { get; set; }
        [JsonProperty("fleet_info")]
        public List<FleetInfo> FleetInfo { get; set; }
    }
}
