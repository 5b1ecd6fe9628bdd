/*
 * Grid-based view whose whole layout and content are defined in its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ClockView : Grid
    {
        public ClockView()
        {
            InitializeComponent();
        }
    }
}
