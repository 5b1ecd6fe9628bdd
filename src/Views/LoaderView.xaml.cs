/*
 * Overlay view that starts hidden and transparent, with write-only setters that forward text,
 * colors and opacity to the named XAML elements TextContent, SubView, MainView and pgb.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoaderView : ContentView
    {
        public string Text
        {
            set
            {
                TextContent.Text = value;
            }
        }

        public Color TextColor
        {
            set
            {
                TextContent.TextColor = value;
            }
        }

        public Color FrameColor
        {
            set
            {
                SubView.BackgroundColor = value;
            }
        }

        public Color BackColor
        {
            set
            {
                MainView.BackgroundColor = value;
            }
        }

        public Color SpinColor
        {
            set
            {
                pgb.Color = value;
            }
        }

        public double BackOpacity
        {
            set
            {
                // Changes MainView only; the LoaderView's own Opacity, set to zero in the
                // constructor, is separate.
                MainView.Opacity = value;
            }
        }



        public LoaderView()
        {
            // These are set before InitializeComponent, so the overlay stays unseen until a caller
            // changes IsVisible and Opacity.
            IsVisible = false;
            Opacity = 0;
            InitializeComponent();
        }
    }
}
