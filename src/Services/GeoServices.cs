/*
 * Reads the device location once through Xamarin.Essentials and formats it as text. No location,
 * or any exception, gives an empty string, and the exception is reported to Crashes, so callers
 * only need to check for empty.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;

namespace DrariRix.Services
{
    public static class GeoServices
    {
        //The device's location as "lat,lng", empty when there is none.
        public static async Task<string> GetCurrentLocation()
        {
            try
            {
                var location = await Geolocation.GetLocationAsync();
                if (location == null)
                    return string.Empty;

                // The invariant culture keeps '.' as the decimal mark, so the comma separates only
                // latitude and longitude: "25.2,55.3".
                return string.Format(CultureInfo.InvariantCulture, "{0},{1}", location.Latitude, location.Longitude);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("GetCurrentLocation()", "Unable to get the device's location.", ex.Message, "GeoServices"));
                return string.Empty;
            }
        }
    }
}
