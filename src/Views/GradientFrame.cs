/*
 * Subclass of Frame with no members of its own, so it behaves as Frame.
 */
using Xamarin.Forms;

namespace DrariRix.Views
{
    public class GradientFrame : Frame
    {

    }
}
