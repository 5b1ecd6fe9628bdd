/*
 * XAML markup extension that returns the localized string for the Text key from the embedded
 * AppResources table, in the language chosen in key-value storage.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using Plugin.Multilingual;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DrariRix.Services;

namespace DrariRix.Extensions
{
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        static readonly string ResourceId = "DrariRix.Resources.Languages.AppResources";

        /// <summary>
        /// Built on first use and shared by all instances.
        /// </summary>
        static readonly Lazy<ResourceManager> resmgr = new Lazy<ResourceManager>(() => new ResourceManager
                     (ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly));

        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Text))
                return string.Empty;

            // An empty stored "language" value or "default" means the device culture; otherwise
            // the stored value names the culture to use.
            var selectedLanguage = string.IsNullOrEmpty(IKVStorage.Load("language")) || IKVStorage.Load("language").Equals("default") ? CrossMultilingual.Current.DeviceCultureInfo : new CultureInfo(IKVStorage.Load("language"));
            var translation = resmgr.Value.GetString(Text, selectedLanguage);
            // A key missing from the resources returns the key itself.
            translation ??= Text;

            return translation;
        }
    }
}
