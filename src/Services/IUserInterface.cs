/*
 * Declares a platform contract that sets the status bar color and its visibility.
 */
using Xamarin.Forms;

namespace DrariRix.Services
{
    public interface IUserInterface
    {
        void SetStatusBar(Color color, bool visibility);
    }
}
