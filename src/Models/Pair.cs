/*
 * Plain string key/value pair, the base for ListViewItem rows.
 */
using Newtonsoft.Json;

namespace DrariRix.Models
{
    public class Pair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
