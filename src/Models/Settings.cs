/*
 * Sign-up response. SignUp adds a parent id, login, code and a Settings object to Response, and
 * Settings holds one preference string per event kind along with ids and timestamps.
 */
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class Settings
    {
        /// <summary>
        /// Settings has no attributes, so every property binds by its own name case-insensitively;
        /// Parent_id therefore needs a key parent_id with the underscore.
        /// </summary>
        public string Id { get; set; }
        public string UUID { get; set; }
        public string Parent_id { get; set; }
        public string GeneralPref { get; set; }
        public string HpickupPref { get; set; }
        public string HdropoffPref { get; set; }
        public string SpickupPref { get; set; }
        public string SdropoffPref { get; set; }
        public string NotpickPref { get; set; }
        public string ArrivingPref { get; set; }
        public string CheckinPref { get; set; }
        public string CheckoutPref { get; set; }
        public string AbsentlatePref { get; set; }
        public string ClinicPref { get; set; }
        public string CanteenPref { get; set; }
        public string ActivitiesPref { get; set; }
        public string AddedOn { get; set; }
        public string UpdatedOn { get; set; }
    }

    public class SignUp : Response
    {
        [JsonProperty("parent_id")]
        public string ParentId { get; set; }
        public Settings Settings { get; set; }
        public string Login { get; set; }
        public string Code { get; set; }
    }
}
