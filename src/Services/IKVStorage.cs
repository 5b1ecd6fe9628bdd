/*
 * A thin wrapper over Xamarin.Essentials Preferences. A missing key loads as an empty string
 * unless a default is given. The Old methods read and remove keys in the separate named store
 * "DrariRix.Settings" instead of the default one.
 */
using Xamarin.Essentials;

namespace DrariRix.Services
{
    //Key-value storage of the app, kept in the device's preferences.
    public static class IKVStorage
    {
        //The store of the earlier app version.
        const string OldStore = "DrariRix.Settings";

        public static string Load(string key)
        {
            return Preferences.Get(key, string.Empty);
        }

        public static string Load(string key, string defaultValue)
        {
            return Preferences.Get(key, defaultValue);
        }

        public static void Save(string key, string value)
        {
            Preferences.Set(key, value);
        }

        public static void Remove(string key)
        {
            Preferences.Remove(key);
        }

        public static string LoadOld(string key)
        {
            return Preferences.Get(key, string.Empty, OldStore);
        }

        public static void RemoveOld(string key)
        {
            Preferences.Remove(key, OldStore);
        }
    }
}
