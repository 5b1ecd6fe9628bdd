/*
 * Transport response. TransportInfo maps one student's morning and afternoon vehicle, route,
 * driver and attendant details. GroupedTransportModel is an observable list of ListViewItem rows
 * with a heading and image for one titled group.
 */
using Xamarin.Forms;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class TransportInfo
    {
        [JsonProperty("student_id")]
        public string StudentId { get; set; }

        [JsonProperty("student_name")]
        public string StudentName { get; set; }

        [JsonProperty("morning_vehicle_number")]
        public string MorningVehicleNumber { get; set; }

        /// <summary>
        /// Afternoon fields read keys prefixed after_, while morning fields use morning_; if a key
        /// name changes on either side, that property is left null.
        /// </summary>
        [JsonProperty("after_vehicle_number")]
        public string AfternoonVehicleNumber { get; set; }

        [JsonProperty("morning_attender_name")]
        public string MorningAttendantName { get; set; }

        [JsonProperty("after_attender_name")]
        public string AfternoonAttendantName { get; set; }

        [JsonProperty("morning_attender_number")]
        public string MorningAttendantNumber { get; set; }

        [JsonProperty("after_attender_number")]
        public string AfternoonAttendantNumber { get; set; }

        [JsonProperty("morning_driver_number")]
        public string MorningDriverNumber { get; set; }

        [JsonProperty("after_driver_number")]
        public string AfternoonDriverNumber { get; set; }

        [JsonProperty("after_driver_name")]
        public string AfternoonDriverName { get; set; }

        [JsonProperty("morning_driver_name")]
        public string MorningDriverName { get; set; }

        [JsonProperty("morning_route")]
        public string MorningRouteNumber { get; set; }

        /// <summary>
        /// The afternoon route comes from drop_route, not from an after_ key.
        /// </summary>
        [JsonProperty("drop_route")]
        public string AfternoonRouteNumber { get; set; }
    }

    public class Transport : Response
    {
        [JsonProperty("transport_info")]
        public TransportInfo TransportInfo { get; set; }
    }

    /// <summary>
    /// Heading and Image describe the group, while the items themselves are the ListViewItem rows
    /// held by the collection.
    /// </summary>
    public class GroupedTransportModel : ObservableCollection<ListViewItem>
    {
        public string Heading { get; set; }

        public ImageSource Image { get; set; }
    }
}
