/*
 * JSON shape for one heading and description text block. GroupedAboutModel is an
 * ObservableCollection of these with its own Heading, so one instance holds a titled group.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using Newtonsoft.Json;
namespace DrariRix.Models
{
    public class About
    {
        [JsonProperty("heading")]
        public string Heading { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }

    public class GroupedAboutModel : ObservableCollection<About>
    {
        public string Heading { get; set; }
    }
}
