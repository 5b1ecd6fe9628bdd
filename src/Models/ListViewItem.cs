/*
 * A Pair key/value row extended with an Id, an optional icon and a visibility flag.
 */
using Xamarin.Forms;

namespace DrariRix.Models
{
    public class ListViewItem : Pair
    {
        public int Id { get; set; }
        public ImageSource Icon { get; set; }
        public bool Visibility { get; set; }
    }
}
