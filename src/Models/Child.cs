/*
 * One child record, mapped by Json.NET, covering school unit details, personal data, the scheduled
 * trip with ETA, and morning and afternoon pick and drop statuses and times. It also holds the
 * four pick and drop locations, vehicle and staff contacts, and campus entry and exit with their
 * gates. Properties without a JsonProperty attribute bind by name, which Json.NET matches
 * case-insensitively, so a key "name" fills Name.
 */
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class Child
    {
        [JsonProperty("unit_id")]
        public string UnitId { get; set; }

        [JsonProperty("unit_name")]
        public string UnitName { get; set; }

        [JsonProperty("unit_location")]
        public string UnitLocation { get; set; }

        /// <summary>
        /// The key says school, but the value lands in UnitLogo next to the other unit fields.
        /// </summary>
        [JsonProperty("school_logo")]
        public string UnitLogo { get; set; }

        [JsonProperty("student_id")]
        public string StudentId { get; set; }

        [JsonProperty("school_id")]
        public string SchoolId { get; set; }

        /// <summary>
        /// Name and Religion have no attribute, so they are bound by property name in any letter
        /// case.
        /// </summary>
        public string Name { get; set; }
        public string Religion { get; set; }

        /// <summary>
        /// The attribute key, not the property name, is what must match the incoming JSON; changing
        /// it stops Nationality from being filled.
        /// </summary>
        [JsonProperty("nationlity")]
        public string Nationality { get; set; }
        public string Transport { get; set; }

        /// <summary>
        /// Kept as a string, and nothing here converts it to a bool.
        /// </summary>
        [JsonProperty("checkout_Allow")]
        public string CheckoutAllow { get; set; }

        [JsonProperty("class")]
        public string Class { get; set; }
        public string Section { get; set; }
        public string Sex { get; set; }
        public string Dob { get; set; }

        [JsonProperty("blood_group")]
        public string BloodGroup { get; set; }

        /// <summary>
        /// The key pick_t fills ScheduledTime, and the value stays an unparsed string, like ETA
        /// below.
        /// </summary>
        [JsonProperty("pick_t")]
        public string ScheduledTime { get; set; }

        [JsonProperty("eta")]
        public string ETA { get; set; }

        /// <summary>
        /// This is the only numeric field in the class. A missing key leaves 0, and a value that
        /// cannot be read as an integer makes deserialization of the child throw.
        /// </summary>
        [JsonProperty("trip_way")]
        public int TripWay { get; set; }

        [JsonProperty("trip_type")]
        public string TripType { get; set; }

        [JsonProperty("morning_pick_status")]
        public string MorningPickStatus { get; set; }

        [JsonProperty("morning_pick_time")]
        public string MorningPickTime { get; set; }

        [JsonProperty("morning_drop_status")]
        public string MorningDropStatus { get; set; }

        [JsonProperty("morning_drop_time")]
        public string MorningDropTime { get; set; }

        [JsonProperty("afternoon_pick_status")]
        public string AfternoonPickStatus { get; set; }

        [JsonProperty("afternoon_pick_time")]
        public string AfternoonPickTime { get; set; }

        [JsonProperty("afternoon_drop_status")]
        public string AfternoonDropStatus { get; set; }

        [JsonProperty("afternoon_drop_time")]
        public string AfternoonDropTime { get; set; }

        [JsonProperty("home_pick_location")]
        public string HomePickLocation { get; set; }

        [JsonProperty("school_pick_location")]
        public string SchoolPickLocation { get; set; }

        [JsonProperty("school_drop_location")]
        public string SchoolDropLocation { get; set; }

        [JsonProperty("home_drop_location")]
        public string HomeDropLocation { get; set; }


        [JsonProperty("number_of_vehicle")]
        public string VehicleNumber { get; set; }

        [JsonProperty("route_number")]
        public string RouteNumber { get; set; }

        [JsonProperty("attendant")]
        public string AttendantName { get; set; }

        [JsonProperty("attender_phone")]
        public string AttendantContact { get; set; }

        [JsonProperty("driver_name")]
        public string DriverName { get; set; }

        [JsonProperty("driver_phone")]
        public string DriverContact { get; set; }

        [JsonProperty("iceec")]
        public string ICEEC { get; set; }

        [JsonProperty("campus_entry")]
        public string CampusCheckIn { get; set; }

        [JsonProperty("entry_gate")]
        public string CheckInGate { get; set; }

        [JsonProperty("campus_exit")]
        public string CampusCheckOut { get; set; }

        [JsonProperty("exit_gate")]
        public string CheckOutGate { get; set; }

        /// <summary>
        /// Mode and Image have no attribute, so they bind to keys named mode and image in any
        /// letter case.
        /// </summary>
        public string Mode { get; set; }
        public string Image { get; set; }
    }
}
