// Stand-in for the Plugin.Multilingual package: the culture of this machine.
using System.Globalization;

namespace Plugin.Multilingual
{
    public static class CrossMultilingual
    {
        public static MultilingualImplementation Current { get; } = new MultilingualImplementation();
    }

    public class MultilingualImplementation
    {
        public CultureInfo DeviceCultureInfo => CultureInfo.CurrentUICulture;
    }
}
