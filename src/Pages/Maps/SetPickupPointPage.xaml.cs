/*
 * Lets the user pan a map under a fixed pin to choose a pickup point, then hands the chosen
 * coordinates back to the parent profile page. The constructor wires the zoom, confirm, map-type
 * and pin events, asks for location permission, and centres the map on the incoming "lat,lng"
 * string or, if that string is unusable, on the device's current position. Each time the camera
 * stops moving, its centre is stored as an invariant-culture "lat,lng" string. Confirming writes
 * that string to ParentProfilePage.Location and pops the page.
 */
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System;
using System.Linq;
using Xamarin.Forms.GoogleMaps;
using DrariRix.Extensions;
using DrariRix.Helpers;
using Microsoft.AppCenter.Analytics;
using static DrariRix.Statics.Palette;

namespace DrariRix.Pages.Maps
{
    public partial class SetPickupPointPage
    {
        /// <summary>
        /// NewLocation holds the last idle camera centre and stays null until the first CameraIdled
        /// event.
        /// </summary>
        private string Location, NewLocation;
        private double Latitude, Longitude;

        public SetPickupPointPage(string location)
        {
            Location = location;
            InitializeComponent();
            // Init and LoadMaps are async void, so the constructor does not wait for them: the
            // permission prompt and map loading run on after construction returns.
            Init();
            ZoomIn.Clicked += ZoomIn_Clicked;
            ZoomOut.Clicked += ZoomOut_Clicked;
            GMap.CameraIdled += GMap_CameraIdled;
            SetLocationBtn.Clicked += SetLocationBtn_Clicked;
            Analytics.TrackEvent("Load Map to see child's pick/drop/company location.");
            var pinTapGesture = new Xamarin.Forms.TapGestureRecognizer();
            pinTapGesture.Tapped += PinImage_Tapped;
            PinImage.GestureRecognizers.Add(pinTapGesture);
            MapViewSwitch.ValueChanged += MapViewSwitch_ValueChanged;
            LoadMaps();
        }

        public async void Init()
        {
            try
            {
                var status = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location);
                if (status != PermissionStatus.Granted)
                {
                    if (await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.Location))
                    {
                        await DisplayAlert("Need location access", "App requires to access your current location.",
                                           "OK");
                    }
                    // The status from the request result replaces the checked status, so only a
                    // grant from this prompt or an earlier one turns the my-location layer on.
                    var results = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Location);
                    status = results[Permission.Location];
                }

                if (status == PermissionStatus.Granted)
                {
                    GMap.MyLocationEnabled = true;
                }
            }
            catch
            {
                // Any exception from the permission calls ends up here, and MyLocationEnabled
                // stays off.
                await DisplayAlert("Alert", "Unable to access device location.", "OK");
            }
        }

        private async void SetLocationBtn_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("Alert", "Please confirm that you want to update selected location as pick up point?",
                                   "Yes I confirm", "Let me change"))
            {
                // The result is passed back through a static property that the profile page reads
                // after this page is popped.
                Pages.Profile.ParentProfilePage.Location = NewLocation;
                await Navigation.PopAsync(true);
            }
        }

        private void ZoomOut_Clicked(object sender, EventArgs e)
        {
            if (GMap != null)
            {
                var currentZoomLevel = GMap.CameraPosition.Zoom;
                // Zoom drops by one only while it is above 10, so 10.5 becomes 9.5 but 10 stays
                // 10. The camera is animated either way and keeps its current target.
                if (currentZoomLevel > 10)
                {
                    currentZoomLevel--;
                }
                GMap.AnimateCamera(CameraUpdateFactory.NewPositionZoom(GMap.CameraPosition.Target, currentZoomLevel));
            }
        }

        private void ZoomIn_Clicked(object sender, EventArgs e)
        {
            if (GMap != null)
            {
                var currentZoomLevel = GMap.CameraPosition.Zoom;
                // This mirrors zoom out with a ceiling of 20: 19.5 becomes 20.5, while 20 stays
                // 20.
                if (currentZoomLevel < 20)
                {
                    currentZoomLevel++;
                }
                GMap.AnimateCamera(CameraUpdateFactory.NewPositionZoom(GMap.CameraPosition.Target, currentZoomLevel));
            }
        }

        private void MapViewSwitch_ValueChanged(object sender, SegmentedControl.FormsPlugin.Abstractions.ValueChangedEventArgs e)
        {
            Analytics.TrackEvent("Map Type Changed.");
            // Segments 0 to 3 map to Street, Terrain, Satellite and Hybrid. Satellite and Hybrid
            // take MainTheme as the tint, the other two take AltTheme, and any other index leaves
            // the map unchanged.
            switch (e.NewValue)
            {
                case 0:
                    GMap.MapType = MapType.Street;
                    MapViewSwitch.TintColor = AltTheme;
                    break;
                case 1:
                    GMap.MapType = MapType.Terrain;
                    MapViewSwitch.TintColor = AltTheme;
                    break;
                case 2:
                    GMap.MapType = MapType.Satellite;
                    MapViewSwitch.TintColor = MainTheme;
                    break;
                case 3:
                    GMap.MapType = MapType.Hybrid;
                    MapViewSwitch.TintColor = MainTheme;
                    break;
            }
        }

        private void PinImage_Tapped(object sender, EventArgs e)
        {
            Helpers.Helpers.ShowToast("Current location.", AltTheme, Xamarin.Forms.Color.White, 2);
        }

        private void GMap_CameraIdled(object sender, CameraIdledEventArgs e)
        {
            if (e.Position != null)
            {
                // Invariant formatting keeps the dot as the decimal separator, so the comma only
                // separates the two coordinates, for example "33.5,-7.6".
                NewLocation = FormattableString.Invariant($"{e.Position.Target.Latitude},{e.Position.Target.Longitude}");
            }
        }

        private async void LoadMaps()
        {
            // The device position is used when the given string fails either helper check.
            if (!Helpers.Helpers.IsLocationParseable(Location) || !Helpers.Helpers.IsLocationAvailable(Location))
            {
                Location = await Services.GeoServices.GetCurrentLocation();
            }
            if (string.IsNullOrEmpty(Location))
            {
                await DisplayAlert("Alert", "Unable to get location.", "OK");
                return;
            }
            // The string is split on the comma: index 0 is the latitude and index 1 the longitude,
            // and both are parsed invariantly. For example, "33.57,-7.59" gives 33.57 and -7.59.
            Latitude = double.Parse(Location?.Split(',').ElementAt(0), System.Globalization.CultureInfo.InvariantCulture);
            Longitude = double.Parse(Location?.Split(',').ElementAt(1), System.Globalization.CultureInfo.InvariantCulture);
            // Zoom 17 is applied both as the initial camera and as an animated move to the same
            // position.
            GMap.InitialCameraUpdate = CameraUpdateFactory.NewPositionZoom(new Position(Latitude, Longitude), 17);
            await GMap.AnimateCamera(CameraUpdateFactory.NewPositionZoom(new Position(Latitude, Longitude), 17));
        }
    }
}
