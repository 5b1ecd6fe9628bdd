/*
 * Notification response models. Each Notification keeps its raw type and status strings and
 * derives a display Title from them. GroupedNotificationModel collects notifications under a
 * shared Date string.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace DrariRix.Models
{
    public class Notification
    {
        /// <summary>
        /// Date has no attribute, so it is bound from a key named date in any letter case.
        /// </summary>
        public string Date { get; set; }

        [JsonProperty("student_id")]
        public string StudentId { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("notification")]
        public string Text { get; set; }

        /// <summary>
        /// Title is derived on each read and excluded from JSON. Type is compared lower-cased,
        /// while Status "1" and "2" are compared exactly. Status "2" with Type "SchoolToHome" gives
        /// "Home Drop-off". Status "3" gives "Not Picked" whatever the Type, and unmatched pairs
        /// give an empty string.
        /// </summary>
        [JsonIgnore]
        public string Title
        {
            get
            {
                // A null Status or Type returns the default label before any Equals or ToLower
                // call could throw.
                if (Status == null || Type == null)
                    return "Bus Arriving";
                else if (Status.Equals("1") && Type.ToLower().Equals("hometoschool"))
                    return "Home Pick-up";
                else if (Status.Equals("2") && Type.ToLower().Equals("hometoschool"))
                    return "School Drop-off";
                else if (Status.Equals("1") && Type.ToLower().Equals("schooltohome"))
                    return "School Pick-up";
                else if (Status.Equals("2") && Type.ToLower().Equals("schooltohome"))
                    return "Home Drop-off";
                else if (Status.Equals("3"))
                    return "Not Picked";
                else if (Status.ToLower().Equals("general"))
                    return "General Notification";
                else
                    return  string.Empty;
            }
        }
    }

    public class Notifications : Response
    {
        [JsonProperty("notifications")]
        public List<Notification> Data { get; set; }
    }

    public class GroupedNotificationModel : ObservableCollection<Notification>
    {
        public string Date { get; set; }
    }
}
