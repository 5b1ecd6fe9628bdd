/*
 * Checks the parent and student profile pages: filling and validating fields, the completeness
 * bar, choosing a pickup point on a map, and saving. The mother's profile is entered from the
 * Dashboard's incomplete-profile prompt, the father's from the menu. Tests act through named views
 * and alerts, then query the profile endpoint to see what the server kept. Cultures with a comma
 * decimal separator or a non-Gregorian calendar are set in some tests, so saved coordinates and
 * dates are checked in their server form. A separate class checks the coordinate rule on its own,
 * without starting the app.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DrariRix.Host;
using DrariRix.Pages.Dashboard;
using DrariRix.Pages.Maps;
using DrariRix.Pages.Profile;
using DrariRix.Views;
using Newtonsoft.Json.Linq;
using Syncfusion.XForms.ProgressBar;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xunit;
using static DrariRix.Tests.DashboardTests;

namespace DrariRix.Tests
{
    public class ProfileTests : AppTest
    {
        /// <summary>
        /// Reads a parent's profile straight from the server, keyed by parent id and relation, to
        /// check what a save stored.
        /// </summary>
        async Task<JToken> Profile(string parent, string relation) =>
            await Post("profile", new Dictionary<string, string> { { "parent_id", parent }, { "relation", relation } });

        /// <summary>
        /// Current value of the completeness bar, read inside Ui.
        /// </summary>
        static Task<double> Completeness() => Ui(() => Screen.Find<SfLinearProgressBar>("ProgressBar").Progress);

        //The mother's incomplete profile, opened from the Dashboard's warning.
        async Task StartOnMothersProfile()
        {
            // Marking the location check done before start keeps the Dashboard's point prompt
            // away, so only the profile prompt has to be answered.
            await Start("971559876543", folder => App.IsUserLocationCheckDone = true);
            await Answer("profile information is not complete", "Update Now");
            await Until(() => Page is ParentProfilePage);
        }

        //The father's profile, from menu item 1.
        async Task StartOnFathersProfile()
        {
            await Start("971501234567");
            await Until(() => Page is DashboardPage);
            await Menu(1);
            await Until(() => Page is ParentProfilePage);
        }

        //Save is refused without a pickup point (the device has no location: the map is moved by hand) and without the verify switch, then saved.
        [Fact]
        public async Task ParentProfileSavedOnceItHasPickupPointAndVerify()
        {
            await StartOnMothersProfile();
            await Ui(() =>
            {
                Screen.Type("Email", "priya.sharma@mail.example");
                Screen.Type("Address", "Villa 3, Street 8, Mirdif");
            });
            // Email and address bring the mother's profile to 55 while the pickup point is still
            // missing.
            Assert.Equal(55, await Completeness());

            // Proceeding without a point gives the pickup-point alert.
            await Tap("ProceedBtn");
            await Answer("pick up point");
            await Tap("SetLocationBtn");
            // With no device location the button only alerts; moving the camera by hand gives the
            // map a position.
            await Answer("Unable to get location");
            await Ui(() => Screen.Find<Map>("GMap").MoveCameraByUser(new Position(25.2191, 55.4236), 17));
            await Tap("SetLocationBtn");
            await Answer("confirm that you want", "Yes I confirm");
            // Back on the profile, the point's status reads Done and the bar reaches 100.
            await Until(() => Page is ParentProfilePage && Screen.Find<Label>("LocationStatus").Text == "Done");
            Assert.Equal(100, await Completeness());

            await Tap("ProceedBtn");
            // Even a complete profile is not saved until the verify switch is on.
            await Answer("verify that the provided information");
            await Ui(() => Screen.Find<Switch>("VerifyOption").IsToggled = true);
            await Tap("ProceedBtn");
            await Answer("saved successfully");
            await Ui(() => Platform.BackButton());
            await Until(() => Page is DashboardPage);
            Assert.Empty(Platform.Alerts);

            // The server now holds the typed fields, the point as two strings with dots, and the
            // phone.
            var parent = (await Profile("102", "mother"))["parent"];
            Assert.Equal(new[] { "priya.sharma@mail.example", "Villa 3, Street 8, Mirdif", "25.2191", "55.4236", "971559876543" },
                new[] { "email", "address", "lat", "lng", "phone" }.Select(key => (string)parent[key]));
        }

        [Fact]
        public async Task InvalidFieldShowsAsTypedAndRefusesSave()
        {
            await StartOnFathersProfile();
            // The father's profile is complete at the start.
            Assert.Equal(100, await Completeness());

            await Ui(() => Screen.Type("Email", "ahmed.mansoori@"));
            // An invalid email is flagged in pink as it is typed and lowers completeness by 30.
            Assert.Equal(Color.Pink, await Ui(() => Screen.Find<View>("Email").BackgroundColor));
            Assert.Equal(70, await Completeness());

            await Ui(() => Screen.Find<Switch>("VerifyOption").IsToggled = true);
            await Tap("ProceedBtn");
            await Answer("fill the required information");
            // The refused save leaves the server's email unchanged.
            Assert.Equal("ahmed.mansoori@mail.example", (string)(await Profile("101", "father"))["parent"]["email"]);
        }

        [Fact]
        public async Task LeavingWithUnsavedChangesAsksFirst()
        {
            await StartOnMothersProfile();
            await Ui(() => Screen.Type("Address", "Villa 3, Street 8, Mirdif"));

            await Ui(() => Platform.BackButton());
            // No keeps the page open; Proceed leaves without saving.
            await Answer("unsaved changes", "No");
            Assert.IsType<ParentProfilePage>(Page);

            await Ui(() => Platform.BackButton());
            await Answer("unsaved changes", "Proceed");
            await Until(() => Page is DashboardPage);
        }

        //Opens at the stored point; zoom buttons and map types; moving the map and confirming sets the profile's new point, also where decimals are written with a comma.
        [Fact]
        public async Task PickupPointChosenOnMap()
        {
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
            await StartOnFathersProfile();
            // A stored point shows as Done, and the button reads View.
            Assert.Equal(new[] { "Done", "View" }, await Ui(() => new[] { Screen.Find<Label>("LocationStatus").Text, Screen.Find<Button>("SetLocationBtn").Text }));

            await Tap("SetLocationBtn");
            await Until(() => Page is SetPickupPointPage);
            var map = await Ui(() => Screen.Find<Map>("GMap"));
            // The map opens on the stored point at zoom 17. Until polls the condition because the
            // camera may move after the page appears.
            await Until(() => map.CameraPosition.Target.Equals(new Position(25.2163, 55.2613)) && map.CameraPosition.Zoom == 17);
            await Tap("ZoomIn");
            // ZoomIn raises the zoom by one level.
            Assert.Equal(18, map.CameraPosition.Zoom);
            await Ui(() => Screen.Find<global::SegmentedControl.FormsPlugin.Abstractions.SegmentedControl>("MapViewSwitch").SelectedSegment = 2);
            // Segment 2 switches the map type to satellite.
            Assert.Equal(MapType.Satellite, map.MapType);

            await Ui(() => map.MoveCameraByUser(new Position(25.217, 55.2622), 18));
            await Tap("SetLocationBtn");
            // Let me change keeps the point page open for another move.
            await Answer("confirm that you want", "Let me change");
            Assert.IsType<SetPickupPointPage>(Page);
            await Tap("SetLocationBtn");
            await Answer("confirm that you want", "Yes I confirm");

            await Until(() => Page is ParentProfilePage);
            // The chosen point is kept in ParentProfilePage.Location as latitude,longitude with
            // dots, even under fr-FR.
            Assert.Equal("25.217,55.2622", ParentProfilePage.Location);
            // The Proceed button shows because the new point still has to be saved.
            Assert.True(await Ui(() => Screen.Find<Button>("ProceedBtn").IsVisible));
            NoCrashReport();
        }

        //Outside edit mode an item gives the alert; in edit mode date of birth, blood group, religion and nationality are chosen and saved (the date as the server writes it, also on a phone whose calendar is not the Gregorian one).
        [Fact]
        public async Task StudentProfileEditSaved()
        {
            // ar-SA uses a non-Gregorian calendar by default, and the saved date must not follow
            // it.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("ar-SA");
            await Start("971501234567");
            await Until(() => Page is DashboardPage && Screen.Find<Label>("StudentName").Text == "Omar Al Mansoori");
            await Tap("InfoBtn");
            await Until(() => Page is StudentProfilePage);

            await Ui(() => Screen.Pick("InfoView", 3));
            // Outside edit mode an item gives only an alert.
            await Answer("editing mode only");
            await Tap("Edit");
            await Ui(() =>
            {
                Screen.Pick("InfoView", 3);
                Screen.Type("DobPicker", "2015-04-20");
                foreach (var item in new[] { 4, 5 })
                {
                    Screen.Pick("InfoView", item);
                    // Items 4 and 5 each open the shared data picker and take its entry 2.
                    Screen.Pick("DataPicker", 2);
                }
                // Reopening item 4 and closing the picker with no choice must keep the choice
                // already made.
                Screen.Pick("InfoView", 4);
                Screen.Pick("DataPicker", -1); //closed with no choice
                // Item 6 opens the country list on its own page.
                Screen.Pick("InfoView", 6);
            });
            await Until(() => Page is CountryView);
            await Ui(() => Screen.Pick("CountriesListView", 2));
            await Until(() => Page is StudentProfilePage);
            await Tap("Save");
            await Answer("saved successfully");

            var child = (await Profile("101", "father"))["child"][0];
            // The server keeps the date in yyyy-MM-dd form and the three picked values, with the
            // country as a code.
            Assert.Equal(new[] { "2015-04-20", "B+", "Hindu", "IND" }, new[] { "dob", "blood_group", "religion", "nationlity" }.Select(key => (string)child[key]));
            NoCrashReport();
        }
    }

    //A coordinate with "0.0" in it is a place; only zeros are none.
    public class LocationRuleTests
    {
        /// <summary>
        /// Calls the helper directly, without starting the app.
        /// </summary>
        [Fact]
        public void OnlyZeroCoordinatesAreNoLocation()
        {
            Assert.True(DrariRix.Helpers.Helpers.IsLocationAvailable("10.0512,76.2673"));
            Assert.False(DrariRix.Helpers.Helpers.IsLocationAvailable("0.000000,0.000000"));
        }
    }
}
