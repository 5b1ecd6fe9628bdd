// Stand-in for the Plugin.Iconize package and its font modules: keeps the modules registered; icon labels keep their icon key as text.
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Plugin.Iconize
{
    public abstract class IconModule
    {
        protected IconModule(string fontFamily)
        {
            FontFamily = fontFamily;
        }

        public string FontFamily { get; }
    }

    public static class Iconize
    {
        public static List<IconModule> Modules { get; } = new List<IconModule>();

        public static IconizeBuilder With(IconModule module)
        {
            if (!Modules.Any(m => m.GetType() == module.GetType()))
                Modules.Add(module);
            return new IconizeBuilder();
        }
    }

    public sealed class IconizeBuilder
    {
        public IconizeBuilder With(IconModule module)
        {
            Iconize.With(module);
            return this;
        }
    }

    public class IconLabel : Label
    {
    }
}

namespace Plugin.Iconize.Fonts
{
    public class EntypoPlusModule : IconModule
    {
        public EntypoPlusModule() : base("iconize-entypoplus")
        {
        }
    }

    public class FontAwesomeRegularModule : IconModule
    {
        public FontAwesomeRegularModule() : base("iconize-fontawesome-regular")
        {
        }
    }

    public class FontAwesomeSolidModule : IconModule
    {
        public FontAwesomeSolidModule() : base("iconize-fontawesome-solid")
        {
        }
    }

    public class FontAwesomeBrandsModule : IconModule
    {
        public FontAwesomeBrandsModule() : base("iconize-fontawesome-brands")
        {
        }
    }

    public class MaterialModule : IconModule
    {
        public MaterialModule() : base("iconize-material")
        {
        }
    }
}
