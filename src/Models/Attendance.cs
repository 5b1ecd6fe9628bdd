/*
 * Deserialization targets for an attendance response. Attendance holds a TotalAttendance of four
 * picked and not-picked counts, split by home and school. It also holds a list of per-day
 * AttendanceHistory records whose times, statuses and locations are all kept as raw strings.
 * GroupedAttendanceHistoryModel is an observable list of ListViewItem key/value rows that also
 * carries a display Date and an UnformattedDate.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace DrariRix.Models
{
    /// <summary>
    /// The counts are ints, so a key absent from the JSON leaves its count at 0 rather than null.
    /// </summary>
    public class TotalAttendance
    {
        [JsonProperty("h_not_pick")]
        public int NotPickedFromHome { get; set; }

        [JsonProperty("h_pick")]
        public int PickedFromHome { get; set; }

        [JsonProperty("s_not_pick")]
        public int NotPickedFromSchool { get; set; }

        [JsonProperty("s_pick")]
        public int PickedFromSchool { get; set; }

    }

    /// <summary>
    /// Every field is a string, so no date or time parsing happens at deserialization, and empty or
    /// null values pass through unchanged.
    /// </summary>
    public class AttendanceHistory
    {
        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("h_pick_time")]
        public string HomePickTime { get; set; }

        [JsonProperty("h_drop_time")]
        public string HomeDropTime { get; set; }

        [JsonProperty("s_pick_time")]
        public string SchoolPickTime { get; set; }

        [JsonProperty("s_drop_time")]
        public string SchoolDropTime { get; set; }

        [JsonProperty("h_pick_status")]
        public string HomePickStatus { get; set; }

        [JsonProperty("h_drop_status")]
        public string HomeDropStatus { get; set; }

        [JsonProperty("s_pick_status")]
        public string SchoolPickStatus { get; set; }

        [JsonProperty("s_drop_status")]
        public string SchoolDropStatus { get; set; }

        [JsonProperty("home_pick_location")]
        public string HomePickLocation { get; set; }

        [JsonProperty("school_pick_location")]
        public string SchoolPickLocation { get; set; }

        [JsonProperty("school_drop_location")]
        public string SchoolDropLocation { get; set; }

        [JsonProperty("home_drop_location")]
        public string HomeDropLocation { get; set; }
    }

    /// <summary>
    /// The rows come from the collection itself; the two date strings are plain properties that
    /// whoever fills the group must set, since nothing here derives one from the other.
    /// </summary>
    public class GroupedAttendanceHistoryModel : ObservableCollection<ListViewItem>
    {
        public string Date { get; set; }
        public string UnformattedDate { get; set; }
    }

    public class Attendance
    {
        [JsonProperty("total_attendance")]
        public TotalAttendance TotalAttendance { get; set; }

        [JsonProperty("attendance_history")]
        public List<AttendanceHistory> AttendanceHistory { get; set; }
    }
}
