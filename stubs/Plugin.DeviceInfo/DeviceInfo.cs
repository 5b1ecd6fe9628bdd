// Stand-in for the Plugin.DeviceInfo package: this machine, and the app's assembly for the app's version.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Plugin.DeviceInfo.Abstractions;

namespace Plugin.DeviceInfo.Abstractions
{
    public enum Platform
    {
        Unknown,
        Android,
        iOS
    }

    public enum Idiom
    {
        Unknown,
        Phone,
        Tablet
    }
}

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }

    public class DeviceInfoImplementation
    {
        public string Model => ReadDmi("product_name") ?? Environment.MachineName;
        public string Manufacturer => ReadDmi("sys_vendor") ?? "Unknown";
        //The app runs as on an Android phone.
        public Platform Platform => Platform.Android;
        public Idiom Idiom => Idiom.Phone;
        public string Version => Environment.OSVersion.Version.ToString();
        public System.Version VersionNumber => Environment.OSVersion.Version;
        public string AppVersion => AppAssemblyVersion.ToString(3);
        public string AppBuild => AppAssemblyVersion.ToString();

        //The version of the assembly DrariRix when loaded, else of the entry assembly.
        static System.Version AppAssemblyVersion
        {
            get
            {
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "DrariRix")
                    ?? Assembly.GetEntryAssembly() ?? typeof(CrossDeviceInfo).Assembly;
                return assembly.GetName().Version;
            }
        }

        static string ReadDmi(string name)
        {
            var path = Path.Combine("/sys/class/dmi/id", name);
            var text = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            return string.IsNullOrEmpty(text) ? null : text;
        }
    }
}
