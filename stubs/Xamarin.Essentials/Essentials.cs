// Stand-in for the Xamarin.Essentials package: preferences kept in a file of the app's data folder, the device's location from a setting, vibrations recorded and told to the device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The package's AppDataDirectory has no setter; here setting it also makes Preferences reload
    /// from preferences.json in the new folder on its next call.
    /// </summary>
    public static class FileSystem
    {
        //The app's data folder; the host sets it.
        public static string AppDataDirectory { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrariRix");
    }

    //Preferences by store name, kept in preferences.json of the app's data folder, read again when that folder changes.
    public static class Preferences
    {
        const string DefaultStore = "DrariRix.xamarinessentials";
        static readonly object Gate = new object();
        static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(Dictionary<string, Dictionary<string, string>>),
            new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        static Dictionary<string, Dictionary<string, string>> stores;
        static string loadedFrom;

        static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

        /// <summary>
        /// Only string values are kept here, and Set, ContainsKey and Clear act only on the default
        /// store; the package also has overloads for bool, int, long, float, double and DateTime,
        /// and a sharedName overload of each method.
        /// </summary>
        public static string Get(string key, string defaultValue)
        {
            return Get(key, defaultValue, null);
        }

        public static string Get(string key, string defaultValue, string sharedName)
        {
            lock (Gate)
            {
                return Store(sharedName).TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        public static void Set(string key, string value)
        {
            lock (Gate)
            {
                if (value == null)
                    Store(null).Remove(key);
                else
                    Store(null)[key] = value;
                Save();
            }
        }

        public static bool ContainsKey(string key)
        {
            lock (Gate)
            {
                return Store(null).ContainsKey(key);
            }
        }

        public static void Remove(string key)
        {
            Remove(key, null);
        }

        public static void Remove(string key, string sharedName)
        {
            lock (Gate)
            {
                if (Store(sharedName).Remove(key))
                    Save();
            }
        }

        public static void Clear()
        {
            lock (Gate)
            {
                Store(null).Clear();
                Save();
            }
        }

        static Dictionary<string, string> Store(string sharedName)
        {
            if (loadedFrom != FileSystem.AppDataDirectory)
                Load();

            var name = sharedName ?? DefaultStore;
            if (!stores.TryGetValue(name, out var store))
                stores[name] = store = new Dictionary<string, string>();
            return store;
        }

        static void Load()
        {
            loadedFrom = FileSystem.AppDataDirectory;
            stores = null;
            if (File.Exists(FilePath))
            {
                try
                {
                    using (var stream = File.OpenRead(FilePath))
                        stores = (Dictionary<string, Dictionary<string, string>>)Serializer.ReadObject(stream);
                }
                catch (Exception)
                {
                    stores = null;
                }
            }
            stores = stores ?? new Dictionary<string, Dictionary<string, string>>();
        }

        static void Save()
        {
            Directory.CreateDirectory(FileSystem.AppDataDirectory);
            using (var stream = File.Create(FilePath))
                Serializer.WriteObject(stream, stores);
        }
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public static class Geolocation
    {
        //The device's location, set by the host; null: the device has none.
        public static Location DeviceLocation { get; set; }

        /// <summary>
        /// Completes at once with the location the host set, with no permission request or location
        /// fix; the package asks the device instead.
        /// </summary>
        public static Task<Location> GetLocationAsync()
        {
            return Task.FromResult(DeviceLocation);
        }
    }

    public static class Vibration
    {
        //Each vibration asked for, by its duration.
        public static List<TimeSpan> Vibrations { get; } = new List<TimeSpan>();
        public static event Action<TimeSpan> Vibrated;

        public static void Vibrate(double duration)
        {
            lock (Vibrations)
                Vibrations.Add(TimeSpan.FromMilliseconds(duration));
            Vibrated?.Invoke(TimeSpan.FromMilliseconds(duration));
        }
    }
}
