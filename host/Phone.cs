using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using DrariRix.Models;
using DrariRix.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DrariRix.Host
{
    //The phone the app runs on: its platform services, its start, and what its push service sends.
    public static class Phone
    {
        public static string DataFolder { get; private set; }
        public static App App { get; private set; }

        //Registers the platform services, starts the UI thread, creates the app, shows its first page and starts it.
        public static async Task<App> Start(string dataFolder)
        {
            DataFolder = Directory.CreateDirectory(dataFolder).FullName;
            FileSystem.AppDataDirectory = DataFolder;
            Geolocation.DeviceLocation = ReadLocation(Environment.GetEnvironmentVariable("DRARIRIX_LOCATION"));

            DependencyService.Register<IFileManager, HostFileManager>();
            DependencyService.Register<IDevice, HostDevice>();
            DependencyService.Register<IUserInterface, HostUserInterface>();
            DependencyService.Register<IDismissKeyboard, HostKeyboard>();

            Platform.Start();
            App = await Platform.RunAsync(() => new App());
            await Platform.RunAsync(() =>
            {
                Platform.Show(App);
                typeof(Application).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(App, null);
            });
            return App;
        }

        //The push service hands the app its token.
        public static Task SendPushToken()
        {
            var token = "token-" + new HostDevice().GetIdentifier();
            return Platform.RunAsync(() => MessagingCenter.Send(token, "PushToken"));
        }

        //The push service delivers a notification.
        public static Task Notify(string title, string text)
        {
            return Platform.RunAsync(() => MessagingCenter.Send(new Pair { Key = title, Value = text }, "NotificationData"));
        }

        //"lat,lng" from the setting DRARIRIX_LOCATION; none set: no location.
        static Location ReadLocation(string setting)
        {
            var parts = (setting ?? string.Empty).Split(',');
            if (parts.Length != 2)
                return null;

            return new Location(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }
}
