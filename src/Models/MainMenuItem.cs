/*
 * A menu Item with an ImageSource icon added; Id and Title come from Item.
 */
using Xamarin.Forms;

namespace DrariRix.Models
{
    public class MainMenuItem : Item
    {
        public ImageSource Icon { get; set; }
    }
}
