// Stand-in for the ImageCircle package: an image shown as a circle (nothing is drawn).
using Xamarin.Forms;

namespace ImageCircle.Forms.Plugin.Abstractions
{
    public class CircleImage : Image
    {
    }
}
