// Stand-in for the FFImageLoading.Svg package (with the FFImageLoading.Forms part it builds on): cached and SVG images (nothing is drawn).
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class CachedImage : Image
    {
    }
}

namespace FFImageLoading.Svg.Forms
{
    public class SvgCachedImage : FFImageLoading.Forms.CachedImage
    {
    }
}
