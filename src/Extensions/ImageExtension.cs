/*
 * XAML markup extension that turns Source into an embedded image through GetImageFromResource.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DrariRix.Helpers;

namespace DrariRix.Extensions
{
    [ContentProperty("Source")]
    public class ImageExtension : IMarkupExtension
    {
        public string Source { get; set; }
        public object ProvideValue(IServiceProvider serviceProvider)
        {
            // An empty Source yields an empty string, and a null image falls back to the raw
            // Source text.
            if (string.IsNullOrEmpty(Source))
                return string.Empty;

            var imageSource = Helpers.Helpers.GetImageFromResource(Source);
            return imageSource ?? Source;
        }
    }
}
