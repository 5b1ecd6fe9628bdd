/*
 * NavigationPage subclass that carries two bindable colors, LeftColor and RightColor, both
 * defaulting to Color.Accent; this class only stores them and draws nothing from them.
 */
using Xamarin.Forms;

namespace DrariRix.Views
{
    public class GradientNavigationBar : NavigationPage
    {
        /// <summary>
        /// Passes the root page straight to NavigationPage, which shows it as the first page.
        /// </summary>
        public GradientNavigationBar(Page root) : base(root) { }

        //Color
        public static readonly BindableProperty RightColorProperty =
            BindableProperty.Create("RightColor", typeof(Color), typeof(GradientNavigationBar), Color.Accent);

        public Color RightColor
        {
            get => (Color)GetValue(RightColorProperty);
            set => SetValue(RightColorProperty, value);
        }


        //left color
        public static readonly BindableProperty LeftColorProperty =
            BindableProperty.Create("LeftColor", typeof(Color), typeof(GradientNavigationBar), Color.Accent);

        public Color LeftColor
        {
            get => (Color)GetValue(LeftColorProperty);
            set => SetValue(LeftColorProperty, value);
        }
    }
}
