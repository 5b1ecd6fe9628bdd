// Stand-in for the Xamarin.Forms package: Device (an Android phone), timers and main-thread calls on the UI thread.
using System;

namespace Xamarin.Forms
{
    /// <summary>
    /// Device answers as an Android phone whatever the host, unlike the library, which reports the
    /// real platform and idiom; main-thread calls, timers and opened links are handed to Platform.
    /// </summary>
    public enum TargetIdiom
    {
        Unsupported, Phone, Tablet, Desktop, TV, Watch
    }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";

        public static string RuntimePlatform => Android;
        public static TargetIdiom Idiom => TargetIdiom.Phone;

        public static void BeginInvokeOnMainThread(Action action)
        {
            Platform.Post(action);
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Platform.AddTimer(interval, callback);
        }

        public static void OpenUri(Uri uri)
        {
            Platform.OpenUri(uri);
        }

        public static double GetNamedSize(NamedSize size, Element targetElement)
        {
            return GetNamedSize(size, targetElement?.GetType());
        }

        public static double GetNamedSize(NamedSize size, Type targetElementType)
        {
            return GetNamedSize(size, targetElementType, false);
        }

        public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                    return 16;
                case NamedSize.Header:
                    return 96;
                case NamedSize.Title:
                    return 24;
                case NamedSize.Subtitle:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                default:
                    return 14;
            }
        }
    }
}
