// Stand-in for the Plugin.LatestVersion package: the store's version is the installed one unless set otherwise; opening the app's store page tells the device.
using System;
using System.Threading.Tasks;
using Plugin.DeviceInfo;

namespace Plugin.LatestVersion
{
    public static class CrossLatestVersion
    {
        public static bool IsSupported => true;
        public static LatestVersionImplementation Current { get; } = new LatestVersionImplementation();
    }

    public class LatestVersionImplementation
    {
        //The version on the store; null: the installed one.
        public string LatestVersionNumber { get; set; }
        //Whether the app's store page was opened.
        public bool OpenedInStore { get; set; }
        public event Action AppOpenedInStore;

        public string InstalledVersionNumber => CrossDeviceInfo.Current.AppVersion;

        public Task<bool> IsUsingLatestVersion()
        {
            var installed = InstalledVersionNumber;
            var latest = LatestVersionNumber ?? installed;
            var upToDate = Version.TryParse(installed, out var a) && Version.TryParse(latest, out var b) ? a >= b : latest == installed;
            return Task.FromResult(upToDate);
        }

        public Task OpenAppInStore()
        {
            OpenedInStore = true;
            AppOpenedInStore?.Invoke();
            return Task.CompletedTask;
        }
    }
}
