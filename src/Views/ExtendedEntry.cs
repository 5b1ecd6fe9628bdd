/*
 * Subclass of Entry with no members of its own, so it behaves as Entry.
 */
using Xamarin.Forms;

namespace DrariRix.Views
{
    public class ExtendedEntry:Entry
    {

    }
}
