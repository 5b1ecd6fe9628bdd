/*
 * Lets the user pick a notification point on a Google map and a radius of 10, 15, 20 or 25 meters,
 * then posts that point and radius to the server. The constructor starts the location-permission
 * check, loads the stored sign-up data and profile, wires the handlers, picks the starting radius
 * from App.UserLocation and calls LoadMaps to center the camera and add the circle. One shared
 * circle is the page's working state: camera idle events move its center, the distance switch
 * changes its radius, and the set button sends its center with the distance field to
 * SaveUserLocation. The response arrives in UserLocationService_OnDataReceive, which stores the
 * result in App.UserLocation and key-value storage and closes the loading dialog.
 */
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using DrariRix.Extensions;
using DrariRix.Helpers;
using DrariRix.Models;
using DrariRix.Services;
using DrariRix.Statics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Map = Xamarin.Forms.GoogleMaps.Map;

namespace DrariRix.Pages.Maps
{
     [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectLocationPage : ContentPage
    {
        /// <summary>
        /// Comma-separated "latitude,longitude" text that LoadMaps splits and parses.
        /// </summary>
        string Location;
        Models.SignUp UserData;
        Models.Profile ParentProfile;
        /// <summary>
        /// Starting position parsed from Location, used for the first camera update and the
        /// circle's first center.
        /// </summary>
        double Latitude;
        double Longitude;

        /// <summary>
        /// Selected radius in meters, kept equal to the circle radius and sent as the fence value
        /// on save.
        /// </summary>
        int distance;
        /// <summary>
        /// The single circle added to the map in LoadMaps; every later handler changes this same
        /// instance, so its center and radius are what gets saved.
        /// </summary>
        Xamarin.Forms.GoogleMaps.Circle circle = new Xamarin.Forms.GoogleMaps.Circle();
        
          public SelectLocationPage()
        {
            InitializeComponent();

            // Init is async void and not awaited, so the permission prompt can still be pending
            // while the rest of the constructor and LoadMaps run.
            Init();

            UserData = JsonConvert.DeserializeObject<Models.SignUp>(IKVStorage.Load("user"));
            ParentProfile = Helpers.Helpers.GetProfile();
            
            ZoomIn.Clicked += ZoomIn_Clicked;
            ZoomOut.Clicked += ZoomOut_Clicked;
            GMap.CameraIdled += GMap_CameraIdled;
            SetLocationBtn.Clicked += SetLocationBtn_Clicked;
            Analytics.TrackEvent("Load Map to see child's pick/drop/company location.");

            var tap = new TapGestureRecognizer();
            tap.Tapped += PinImage_Tapped;
            PinImage.GestureRecognizers.Add(tap);

            MapViewSwitch.ValueChanged += MapViewSwitch_ValueChanged;
            DistanceSwitch.ValueChanged += DistanceSwitch_ValueChanged;

            if (App.UserLocation != null)
            {
                // A missing DistanceInMeters counts as "10"; only a positive stored value replaces
                // the default radius.
                if (int.Parse(App.UserLocation?.Details?.DistanceInMeters ?? "10") > 0)
                {
                    distance = Convert.ToInt32(App.UserLocation?.Details?.DistanceInMeters ?? "10");
                    Location = App.UserLocation?.Details?.GeoPoints ?? string.Empty;
                }
                else
                {
                    distance = 10;
                }
            }
            else
            {
                distance = 10;
            }
            // Only 10, 15, 20 and 25 select a segment; any other stored distance leaves the switch
            // as it was, while the circle still uses that distance.
            if (distance == 10)
            {
                DistanceSwitch.SelectedSegment = 0;
            }
            if (distance == 15)
            {
                DistanceSwitch.SelectedSegment = 1;
            }
            if (distance == 20)
            {
                DistanceSwitch.SelectedSegment = 2;
            }
            if (distance == 25)
            {
                DistanceSwitch.SelectedSegment = 3;
            }
            LoadMaps();
        }

        public async void Init()
        {
            try
            {
                // Asks for location only when not already granted; the rationale alert appears
                // only when the platform says one should be shown first.
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                if (status != PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                    {
                        await DisplayAlert("Need location access", "App requires to access your current location.", "OK");
                    }

                    var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Location });
                    status = results[Permission.Location];
                }

                if (status == PermissionStatus.Granted)
                {
                    // The map's own-location layer is turned on only after permission is granted;
                    // any failure here shows an alert instead.
                    GMap.MyLocationEnabled = true;
                }
            }
            catch
            {
                await DisplayAlert("Alert", "Unable to access device location.", "OK");
            }
        }

        async void SetLocationBtn_Clicked(object sender, EventArgs e)
        {
            bool answer = await DisplayAlert("Alert", "Please confirm that you want to save selected location as automatic notification point?", "Yes I confirm", "Let me change");
            if (answer)
            {
                // Invariant culture keeps '.' as the decimal separator, so 12.5 is sent as "12.5"
                // and never "12,5". The center is the last camera target seen by GMap_CameraIdled.
                SaveUserLocation(circle.Center.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture), circle.Center.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture), distance.ToString());
            }
        }

        private void ZoomOut_Clicked(object sender, EventArgs e)
        {
            if (GMap != null)
            {
                var currentZoomLevel = GMap.CameraPosition.Zoom;
                // Steps down by one level only above 10, so 10.4 becomes 9.4, while 10 or below
                // animates to the same zoom.
                if (currentZoomLevel > 10)
                {
                    currentZoomLevel--;
                }
                GMap.AnimateCamera(Xamarin.Forms.GoogleMaps.CameraUpdateFactory.NewPositionZoom(GMap.CameraPosition.Target, currentZoomLevel), null);
            }
        }

        private void ZoomIn_Clicked(object sender, EventArgs e)
        {
            if (GMap != null)
            {
                var currentZoomLevel = GMap.CameraPosition.Zoom;
                // Steps up by one level only below 20, so 19.6 becomes 20.6, while 20 or above
                // animates to the same zoom.
                if (currentZoomLevel < 20)
                {
                    currentZoomLevel++;
                }
                GMap.AnimateCamera(Xamarin.Forms.GoogleMaps.CameraUpdateFactory.NewPositionZoom(GMap.CameraPosition.Target, currentZoomLevel), null);
            }
        }

        private void DistanceSwitch_ValueChanged(object sender, SegmentedControl.FormsPlugin.Abstractions.ValueChangedEventArgs e)
        {
            Analytics.TrackEvent("Map Type Changed.");
            // Each segment sets the circle radius and distance together, so the drawn circle and
            // the saved fence stay equal; unknown values change nothing.
            switch (e.NewValue)
            {
                case 0:
                    circle.Radius = Xamarin.Forms.GoogleMaps.Distance.FromMeters(10);
                    distance = 10;
                    break;
                case 1:
                    circle.Radius = Xamarin.Forms.GoogleMaps.Distance.FromMeters(15);
                    distance = 15;
                    break;
                case 2:
                    circle.Radius = Xamarin.Forms.GoogleMaps.Distance.FromMeters(20);
                    distance = 20;
                    break;
                case 3:
                    circle.Radius = Xamarin.Forms.GoogleMaps.Distance.FromMeters(25);
                    distance = 25;
                    break;
                default:
                    break;
            }
        }

        private void MapViewSwitch_ValueChanged(object sender, SegmentedControl.FormsPlugin.Abstractions.ValueChangedEventArgs e)
        {
            Analytics.TrackEvent("Map Type Changed.");
            // Street and Terrain use the AltTheme tint, Satellite and Hybrid the MainTheme tint.
            switch (e.NewValue)
            {
                case 0:
                    GMap.MapType = Xamarin.Forms.GoogleMaps.MapType.Street;
                    MapViewSwitch.TintColor = Palette.AltTheme;
                    break;
                case 1:
                    GMap.MapType = Xamarin.Forms.GoogleMaps.MapType.Terrain;
                    MapViewSwitch.TintColor = Palette.AltTheme;
                    break;
                case 2:
                    GMap.MapType = Xamarin.Forms.GoogleMaps.MapType.Satellite;
                    MapViewSwitch.TintColor = Palette.MainTheme;
                    break;
                case 3:
                    GMap.MapType = Xamarin.Forms.GoogleMaps.MapType.Hybrid;
                    MapViewSwitch.TintColor = Palette.MainTheme;
                    break;
                default:
                    break;
            }
        }

        private void PinImage_Tapped(object sender, EventArgs e)
        {
            Helpers.Helpers.ShowToast("Current location.", Palette.AltTheme, Color.White);
        }

        void GMap_CameraIdled(object sender, Xamarin.Forms.GoogleMaps.CameraIdledEventArgs e)
        {
            // The circle follows the map center each time the camera stops, which lets the user
            // place the point by panning the map.
            if (e.Position != null)
            {
                circle.Center = new Xamarin.Forms.GoogleMaps.Position(e.Position.Target.Latitude, e.Position.Target.Longitude);
            }
        }

        private async void LoadMaps()
        {
            try
            {
                // A stored notification point takes priority; the device's current location is
                // fetched only when none is available.
                if (Helpers.Helpers.IsLocationAvailable(App.UserLocation?.Details?.GeoPoints))
                {
                    Location = App.UserLocation.Details.GeoPoints;
                }
                else
                {
                    Location = await GeoServices.GetCurrentLocation();
                }

                if (string.IsNullOrEmpty(Location))
                {
                    await DisplayAlert("Alert", "Unable to get location.", "OK");
                }
                else
                {
                    // Expects at least two comma-separated numbers; "12.5,77.25" gives Latitude
                    // 12.5 and Longitude 77.25. A bad format throws and is only reported to
                    // Crashes, with no alert and no circle.
                    Latitude = double.Parse(Location.Split(',').ElementAt(0), System.Globalization.CultureInfo.InvariantCulture);
                    Longitude = double.Parse(Location.Split(',').ElementAt(1), System.Globalization.CultureInfo.InvariantCulture);
                    // The camera starts at zoom 17, within the 10 to 20 range the zoom buttons
                    // step through.
                    GMap.InitialCameraUpdate = Xamarin.Forms.GoogleMaps.CameraUpdateFactory.NewPositionZoom(new Xamarin.Forms.GoogleMaps.Position(Latitude, Longitude), 17);
                    circle.FillColor = Color.FromRgba(17, 191, 40, 100);
                    circle.StrokeColor = Color.DarkGreen;
                    circle.StrokeWidth = 3;
                    circle.Center = new Xamarin.Forms.GoogleMaps.Position(Latitude, Longitude);
                    circle.Radius = Xamarin.Forms.GoogleMaps.Distance.FromMeters(distance);
                    // Added once here; when Location is empty the circle is never added, yet the
                    // set button still saves its center.
                    GMap.Circles.Add(circle);
                }

            }

            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("LoadMaps()", "Load Maps Failed.", ex.Message, nameof(SelectLocationPage)));
            }
        }

        /// <summary>
        /// Shows the loading dialog, which the response handler hides in its finally block; this
        /// catch hides it only when sending the request throws.
        /// </summary>
        private async void SaveUserLocation(string latitude, string longitude, string fence)
        {
            try
            {
                IsBusy = true;
                UserDialogs.Instance.ShowLoading("Saving ...", MaskType.Black);
                var UserLocationService = new HttpServices();
                // The handler is attached before GetData is awaited, so the reply is caught by
                // UserLocationService_OnDataReceive. Each save builds a new HttpServices.
                UserLocationService.OnDataReceive += UserLocationService_OnDataReceive;
                // The unit id comes from the first child in the profile; fence is the radius in
                // meters as text.
                await UserLocationService.GetData(Constant.ServiceURL + "parent_location",
                new Dictionary<string, string>
                {
                    {"parent_id",UserData.ParentId },
                    {"company_id",ParentProfile.Parent.CompanyId },
                    {"unit_id",ParentProfile.Child.FirstOrDefault().UnitId },
                    {"q", "i" },
                    {"alert_time","5" },
                    {"fence",fence },
                    {"latitude",latitude },
                    { "longitude",longitude }
                }, HttpMethod.Post);

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("SaveUserLocation()", "Saving User Location got failed on Service Request.", ex.Message, "SetLocationPage"));
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }

        private async void UserLocationService_OnDataReceive(HttpServices sender, HttpResponseMessage response, string message)
        {
            try
            {
                // Success needs a non-null response, a success status code, a body that
                // deserializes to UserLocation and a Status equal to "success" in any letter case;
                // every other outcome falls through to the failure alert.
                if (response != null)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStringAsync();
                        if (content != null && JsonConvert.DeserializeObject<UserLocation>(content) is UserLocation userLocation && userLocation.Status.ToLower().Equals("success"))
                        {
                            // The saved point becomes the app-wide location, so the next time this
                            // page opens it starts from this point and radius.
                            App.UserLocation = userLocation;
                            // The raw response text is stored under "user_notify_location" as
                            // well.
                            IKVStorage.Save("user_notify_location", content);
                            await DisplayAlert("Alert", "Location saved successfully", "OK");
                            // The update flag is set only when the returned details carry a
                            // non-empty status.
                            App.IsUserLocationUpdated = !string.IsNullOrEmpty(App.UserLocation.Details.Status);
                            return;
                        }
                    }
                }
                await DisplayAlert("Alert", "Unable to save location. Please try again later.", "OK");
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("UserLocationService_OnDataReceive()", "Saving User Location got failed on Service Response.", ex.Message, "SetLocationPage"));
            }
            finally
            {
                // Runs on the early return too, so busy state and the loading dialog are cleared
                // on every path through the handler.
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }
    }
}
