/*
 * Handles three server exchanges for the dashboard: loading the user's saved arrival-notification
 * location, registering the device's push token, and fetching fleet data to place and rotate a bus
 * pin on the Google map. Each request builds a new HttpServices, subscribes a handler to
 * OnDataReceive, then posts form values. The handlers read the body, deserialize the JSON, and
 * send exceptions to Crashes.TrackError instead of rethrowing. LoadMap creates BusPin and clears
 * Location before StartTracking runs. ShowMap relies on both, and keeps
 * PreviousLatitude/PreviousLongitude between calls so the heading is measured from the last drawn
 * point.
 */
#region Namespaces

using FFImageLoading.Svg.Forms;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using OliveTree.Transitions;
using Plugin.DeviceInfo;
using DrariRix.Helpers;
using DrariRix.Models;
using DrariRix.Pages.Settings;
using DrariRix.Services;
using DrariRix.Statics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Xaml;

#endregion

namespace DrariRix.Pages.Dashboard
{
    public partial class DashboardPage
    {
        #region Dashboard User Location
        /// <summary>
        /// Runs as an async void event handler, so everything is wrapped in try/catch; an exception
        /// escaping here would not reach any caller.
        /// </summary>
        async private void UserLocationService_OnDataReceive(HttpServices sender, HttpResponseMessage response, string message)
        {
            try
            {
                // A missing or failed response returns without touching the App flags, so
                // IsUserLocationCheckDone keeps its earlier value.
                if (response is null || !response.IsSuccessStatusCode)
                    return;

                string data = await response.Content.ReadAsStringAsync();
                if (data is null)
                    return;

                App.UserLocation = JsonConvert.DeserializeObject<UserLocation>(data);
                if (App.UserLocation is null)
                    return;

                // The raw JSON is stored only after it deserialized to a non-null object.
                IKVStorage.Save("user_notify_location", data);
                App.IsUserLocationCheckDone = true;
                // The location counts as set when Details.Status is non-empty or GeoPoints is
                // usable; for example, an empty status with valid points still gives true. A null
                // Details throws here and lands in the catch.
                App.IsUserLocationUpdated = !string.IsNullOrEmpty(App.UserLocation.Details.Status) || Helpers.Helpers.IsLocationAvailable(App.UserLocation.Details.GeoPoints);
                if (App.IsUserLocationUpdated is false)
                {
                    // Only "Set Now" navigates to the settings page; "Set Later" just closes the
                    // alert.
                    bool IsSelect = await DisplayAlert("Alert", "Bus Arrival Notification point is not set. You are required to update it to get features like ETA (Estimated Time of Arrival) and advance notification for bus arrival.", "Set Now", "Set Later");
                    if (IsSelect)
                        await Navigation.PushAsync(new NotificationSettingsPage());
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("UserLocationService_OnDataReceive()", "Loading User Location got failed on Service Response.", ex.Message, "DashboardPage"));
            }
        }
        #endregion

        #region Request to register user for receiving notifications
        async private void RegisterDeviceToReceiveNotifications()
        {
            try
            {
                Analytics.TrackEvent("Request to register user for receiving notifications.");

                // The device identifier comes from the platform-specific IDevice implementation
                // resolved through DependencyService.
                var uuid = DependencyService.Get<IDevice>().GetIdentifier();
                HttpServices httpService = new HttpServices();
                httpService.OnDataReceive += NotifyDataService_OnDataReceive;

                // Any runtime platform other than Android is reported as "Apple".
                await httpService.GetData(Constant.FCMURL, new Dictionary<string, string>
                {
                    { "token", App.DeviceToken },
                    { "uuid", uuid },
                    { "appversion", CrossDeviceInfo.Current.AppVersion },
                    { "userid", UserData.ParentId },
                    { "platform", Device.RuntimePlatform == Device.Android ? "Android" : "Apple" }
                }, HttpMethod.Post);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("RegisterDeviceToReceiveNotifications()", "Request to register user for receiving notifications got failed on Service Request.", ex.Message, "DashboardPage"));
            }
        }

        async private void NotifyDataService_OnDataReceive(HttpServices sender, HttpResponseMessage response, string message)
        {
            try
            {
                if (response is null || !response.IsSuccessStatusCode)
                    return;

                string data = await response.Content.ReadAsStringAsync();
                if (data is null)
                    return;

                Response responseData = JsonConvert.DeserializeObject<Response>(data);
                if (responseData is null)
                    return;

                // Status is lowercased before comparison, so "Success" and "SUCCESS" both pass. A
                // null Status throws and is handled by the catch.
                if (responseData.Status.ToLower().Equals("success") is false)
                {
                    Analytics.TrackEvent("Request to register user for receiving notifications failed on Service Response.");
                    return;
                }

                Analytics.TrackEvent("Request to register user for receiving notifications completed successfully.");
                // The token is stored only after the server confirms success, so a failed
                // registration leaves the earlier stored value in place.
                IKVStorage.Save("token", App.DeviceToken);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("NotifyDataService_OnDataReceive()", "Request to register user for receiving notifications got failed on Service Response.", ex.Message, "DashboardPage"));
            }
        }
        #endregion

        #region Bus Tracking
        public void LoadMap()
        {
            Analytics.TrackEvent("Load Map to see live bus tracking.");

            #region Show Unit Address
            // The unit is shown only when Mode is empty and UnitLocation holds usable "lat,lng"
            // text. Invariant culture makes "12.97,77.59" parse the same under any device locale.
            // Zoom 10 gives a wide view.
            if (string.IsNullOrEmpty(ActiveChild.Mode) && Helpers.Helpers.IsLocationAvailable(ActiveChild.UnitLocation))
            {
                string[] Coordinates = ActiveChild.UnitLocation.Split(',');
                Map.MoveCamera(CameraUpdateFactory.NewPositionZoom(new Position(double.Parse(Coordinates.ElementAt(0), System.Globalization.CultureInfo.InvariantCulture), double.Parse(Coordinates.ElementAt(1), System.Globalization.CultureInfo.InvariantCulture)), 10));
                Analytics.TrackEvent("Showing Unit Location because bus is not logged in.");
            }
            #endregion

            // Clearing Location ensures ShowMap's same-position check cannot skip the first fix
            // after the map is reloaded.
            IsInitialized = false;
            Location = string.Empty;
            // The pin is created once and reused on later loads; its centre anchor and Flat
            // setting let rotation turn the bus icon around its middle.
            if (BusPin is null)
            {
                BusPin = new Pin()
                {
                    Label = ActiveChild.Name,
                    Anchor = new Point(0.5, 0.5),
                    Icon = BitmapDescriptorFactory.FromStream(Helpers.Helpers.GetFileFromResource("Images/Assets/track-bus-mini.png")),
                    Flat = true
                };
                Map.Pins.Add(BusPin);
            }
            StartTracking();
        }

        async private void StartTracking()
        {
            try
            {
                // IsBusy is cleared in the finally below once the request finishes, and again by
                // the response handler.
                IsBusy = true;
                HttpServices httpServices = new HttpServices();
                httpServices.OnDataReceive += TrackingDataService_OnDataReceive;

                // Mode is sent as "type" even when it is empty.
                await httpServices.GetData($"{Constant.ServiceURL}fleetview_v1", new Dictionary<string, string>
                {
                    { "student_id", ActiveChild.StudentId },
                    { "type", ActiveChild.Mode }
                }, HttpMethod.Post);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("StartTracking()", "Loading Bus Tracking data got failed on on Service Request.", ex.Message, "DashboardPage"));
            }
            finally
            {
                IsBusy = false;
            }
        }

        async private void TrackingDataService_OnDataReceive(HttpServices sender, HttpResponseMessage response, string message)
        {
            try
            {
                if (response is null || !response.IsSuccessStatusCode)
                    return;

                string data = await response.Content.ReadAsStringAsync();
                if (data is null)
                    return;

                busData = JsonConvert.DeserializeObject<TrackBus>(data);
                if (busData is null)
                    return;

                // An "error" status or a StudentStatus of "2", "3" or "5" leaves the map
                // untouched.
                if (busData.Status.ToLower().Equals("error") || busData.StudentStatus.Equals("2") || busData.StudentStatus.Equals("3") || busData.StudentStatus.Equals("5"))
                    return;

                // Only a non-empty fleet list reaches ShowMap, which reads just the first entry.
                if (busData.FleetInfo.Count > 0)
                    ShowMap(busData);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("TrackingDataService_OnDataReceive()", "Loading Bus Tracking data got failed on on Service Response.", ex.Message, "DashboardPage"));
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ShowMap(TrackBus data)
        {
            // Returns when there are no fleet entries or when the first entry's coordinates are
            // not a usable location.
            if (data?.FleetInfo?.Count == 0 || Helpers.Helpers.IsLocationAvailable($"{data?.FleetInfo?.ElementAt(0)?.Latitude},{data?.FleetInfo?.ElementAt(0)?.Longitude}") is false)
                return;

            Latitude = double.Parse(data?.FleetInfo?.ElementAt(0)?.Latitude, System.Globalization.CultureInfo.InvariantCulture);
            Longitude = double.Parse(data?.FleetInfo?.ElementAt(0)?.Longitude, System.Globalization.CultureInfo.InvariantCulture);

            // When the new fix matches the last drawn one, for example Location "12.5,77.1" and
            // the same values again, the camera animation and pin updates are skipped.
            if ($"{Latitude},{Longitude}".Equals(Location))
                return;

            // The camera animation is posted to the UI thread because this can run from the HTTP
            // callback.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Map.AnimateCamera(CameraUpdateFactory.NewPositionZoom(new Position(Latitude, Longitude), 16), TimeSpan.FromSeconds(1));
            });

            // The bearing runs from the previously drawn point to the new one.
            float Heading = (float)Helpers.Helpers.GetHeadingBetweenTwoGeoPoints(PreviousLatitude, PreviousLongitude, Latitude, Longitude);
            // Rotation changes only for a non-zero heading that differs from the current one, so a
            // zero result keeps the last direction shown.
            if (Math.Abs(BusPin.Rotation - Heading) > float.Epsilon && Math.Abs(Heading) > float.Epsilon)
                BusPin.Rotation = Heading;
            
            BusPin.Position = new Position(Latitude, Longitude);
            // The label is replaced with the page Title, overriding the child name set when the
            // pin was created.
            BusPin.Label = Title;
            BusPin.Address = $"Last Updated: {data?.FleetInfo?.ElementAt(0)?.Time}";

            // Saving the current point feeds the next heading calculation and the same-position
            // check.
            PreviousLatitude = Latitude;
            PreviousLongitude = Longitude;
            Location = $"{Latitude},{Longitude}";
        }
        #endregion
    }
}
