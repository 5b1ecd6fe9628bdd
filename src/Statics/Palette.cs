/*
 * Fixed theme colours parsed from hex. The sign-in page uses AltTheme and MainTheme as the bar
 * colours of the modal pages it opens.
 */
using Xamarin.Forms;

namespace DrariRix.Statics
{
    public static class Palette
    {
        public static readonly Color MainTheme = Color.FromHex("#FFC629");
        public static readonly Color AltTheme = Color.FromHex("#1E3D59");
        public static readonly Color CustomGray = Color.FromHex("#5E5E5E");
        public static readonly Color CustomWhite = Color.FromHex("#F7F7F7");
    }
}
