using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using DrariRix.Host;
using DrariRix.Pages.Dashboard;
using DrariRix.Pages.Maps;
using DrariRix.Pages.Profile;
using DrariRix.Pages.Settings;
using DrariRix.Services;
using DrariRix.Views;
using Microsoft.AppCenter.Analytics;
using Plugin.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xunit;

namespace DrariRix.Tests
{
    public class DashboardTests : AppTest
    {
        /// <summary>
        /// Start takes the first three digits as the country code, so this phone number stores
        /// "+971".
        /// </summary>
        const string Father = "971501234567";

        /// <summary>
        /// All labels are read in one UI-thread call, so the values come from the same moment; the
        /// result keeps the order of the names.
        /// </summary>
        internal static Task<string[]> Texts(params string[] names) => Ui(() => names.Select(name => Screen.Find<Label>(name).Text).ToArray());

        internal static Task Tap(string name) => Ui(() => Screen.Tap(name));

        static Map Map => Screen.Find<Map>("Map");

        /// <summary>
        /// Until polls the condition until it holds, because the dashboard fills in after the app
        /// starts; the default name is the first child of the Father account.
        /// </summary>
        static Task StartOnDashboard(string name = "Omar Al Mansoori") => Until(() => Page is DashboardPage && Screen.Find<Label>("StudentName").Text == name);

        /// <summary>
        /// Sends the four fields as form data; the location is optional and, when given, is written
        /// as "latitude,longitude", as in the drop test below.
        /// </summary>
        Task Mark(string student, string mark, string status, string location = "") =>
            Post("mark_attendance", new Dictionary<string, string> { { "student_id", student }, { "mark", mark }, { "status", status }, { "location", location } });

        [Fact]
        public async Task DashboardShowsActiveChildAndTodaysBusStatuses()
        {
            await Start(Father);
            await StartOnDashboard();

            Assert.Equal(new[] { "ANS-2231", "Grade 4 B", "Al Noor International School", "6:45 AM", "7:35 AM", "Rashid", "Mariam", "DXB 4521", "R-07 Jumeirah", "Two Way" },
                await Texts("StudentId", "StudentClass", "StudentSchool", "STime", "ETA", "DriverName", "AttendantName", "BusNo", "RouteNo", "TransportMode"));
            Assert.Equal(new[] { "06:52:00", "In Bus", "Not Marked", "Not Marked", "N/A" }, await Texts("HPT", "SDT", "SPT", "HDT", "GateIn"));
            Assert.Equal(new[] { true, true, true, false }, await Ui(() => new[] { "CSMV", "CampusAttendanceView", "HPL", "SDL" }.Select(name => Screen.Find<View>(name).IsVisible).ToArray()));
            NoCrashReport();
        }

        //A child without the campus field, as the store had it: the dashboard reports what failed.
        [Fact]
        public async Task ChildWithMissingFieldIsReported()
        {
            // The prepare step runs after Start has stored the profile and before Phone.Start
            // reads it, so the app loads the edited profile text.
            await Start(Father, folder => Preferences.Set("profile", Preferences.Get("profile", "").Replace("\"iceec\"", "\"-\"")));
            // The test passes once a crash report whose "method" property is "LoadChild()"
            // appears, which times out after ten seconds otherwise.
            await Until(() => Microsoft.AppCenter.Crashes.Crashes.Errors.Any(e => e.Properties["method"] == "LoadChild()"));
        }

        //The choice is stored, the other child's day and campus gates show, and the dashboard's map follows that child's bus.
        [Fact]
        public async Task SwitchingChildStoresItAndShowsThatChild()
        {
            await Start(Father);
            await StartOnDashboard();

            // ElementAt(1) is zero-based, so this clicks the second button in the child selector,
            // which picks the second child; this is why the stored "child" value becomes "1".
            await Ui(() => Screen.Find<ChildSelectView>("CSV").Descendants().OfType<Button>().ElementAt(1).SendClicked());
            await StartOnDashboard("Layla Al Mansoori");

            Assert.Equal("1", IKVStorage.Load("child"));
            Assert.Equal(new[] { "13:41:00", "In Bus", "07:42:00 (Gate 1)", "13:36:00 (Gate 1)", "One Way" }, await Texts("SPT", "HDT", "GateIn", "GateOut", "TransportMode"));
            // This uses Until rather than Assert because the pin moves only after the app's next
            // bus answer for the newly chosen child.
            await Until(() => Map.Pins.Single().Position.Equals(new Position(25.2059, 55.2612)));
            NoCrashReport();
        }

        [Fact]
        public async Task PointOpensMapPageAndMissingPointGivesAlert()
        {
            // The mark is posted before Start, so the dashboard's first load already shows the
            // drop with no location; SDL then opens an alert instead of the map.
            await Mark("501", "s_drop", "2");
            await Start(Father);
            await StartOnDashboard();

            await Tap("HPL");
            await Until(() => Page is MapPage);
            Assert.Equal(("Omar's Location", new Position(25.2164, 55.2614), new Position(25.2164, 55.2614), "Picked from Home at 06:52:00"),
                await Ui(() => (Page.Title, Map.Circles.Single().Center, Map.Pins.Single().Position, Map.Pins.Single().Address)));

            // The back button returns to the dashboard, and the test waits for SDL to become
            // visible before tapping it.
            await Ui(() => Platform.BackButton());
            await Until(() => Page is DashboardPage && Screen.Find<View>("SDL").IsVisible);
            await Tap("SDL");
            // Answer waits for the alert and closes it with its Accept or Cancel text; the check
            // that follows confirms that no page was opened.
            await Answer("No location is available");
            Assert.IsType<DashboardPage>(Page);
        }

        [Fact]
        public async Task CallsDriverAndAttendantThroughDialer()
        {
            await Start(Father);
            await StartOnDashboard();

            await Tap("DC");
            // The dialer stub records the last number dialled, so each tap is checked right after
            // it happens.
            Assert.Equal("+971551112233", CrossMessaging.Current.PhoneDialer.LastNumber);
            await Tap("AC");
            Assert.Equal("+971552223344", CrossMessaging.Current.PhoneDialer.LastNumber);
        }

        //MapPage follows the bus until the child is dropped, says so once and returns; the Dashboard then refuses to track.
        [Fact]
        public async Task TrackBusFollowsBusUntilChildIsDropped()
        {
            await Start(Father);
            await StartOnDashboard();

            await Until(() => Map.Pins.Single().Position.Equals(new Position(25.2011, 55.2728)));
            await Tap("Track Bus");
            await Until(() => Page is MapPage && Map.Pins.Single().Position.Equals(new Position(25.2011, 55.2728)));
            Assert.Equal("Omar's Bus", Page.Title);
            Assert.StartsWith("Last Updated: ", await Ui(() => Map.Pins.Single().Address));

            // A single position gives no direction, so rotation starts at 0; the second position,
            // south of the first, gives a heading and so a nonzero rotation.
            Assert.Equal(0, await Ui(() => Map.Pins.Single().Rotation)); //no heading from a first position
            await Post("bus_location", new Dictionary<string, string> { { "bus_id", "B1" }, { "latitude", "25.1990" }, { "longitude", "55.2738" } });
            await Until(() => Map.Pins.Single().Position.Equals(new Position(25.199, 55.2738)));
            Assert.NotEqual(0, await Ui(() => Map.Pins.Single().Rotation));

            // A drop mark with a location makes MapPage show "already dropped" and return to the
            // dashboard.
            await Mark("501", "s_drop", "2", "25.1973,55.2745");
            await Answer("already dropped");
            await Until(() => Page is DashboardPage && Screen.Find<Label>("SDT").Text != "In Bus");
            // This check runs after Answer and after the return to the dashboard, so it confirms
            // the drop alert was not raised a second time.
            Assert.Empty(Platform.Alerts);

            await Tap("Track Bus");
            await Answer("already dropped off by the bus");

            //Tapped as the Dashboard shows, before the bus's first answer.
            await Ui(() => { OpenMenu(0); Screen.Tap("Track Bus"); });
            await Answer("already dropped off by the bus");
            NoCrashReport();
        }

        //On a phone that writes decimals with a comma, the server's coordinates read alike: the bus on the Dashboard and MapPage, a point.
        [Fact]
        public async Task CoordinatesReadAlikeInCommaCulture()
        {
            // The default culture is set before Start so that threads the app creates use fr-FR,
            // where decimals are written with a comma.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
            await Start(Father);
            await StartOnDashboard();
            await Until(() => Map.Pins.Single().Position.Equals(new Position(25.2011, 55.2728)));
            await Tap("Track Bus");
            await Until(() => Page is MapPage && Map.Pins.Single().Position.Equals(new Position(25.2011, 55.2728)));
            await Ui(() => Platform.BackButton());
            await Until(() => Page is DashboardPage);
            await Tap("HPL");
            await Until(() => Page is MapPage);
            Assert.Equal(new Position(25.2164, 55.2614), await Ui(() => Map.Pins.Single().Position));
            NoCrashReport();
        }

        //After the page was away past a poll, the polling goes on: a server change shows; a stored push token registers the device.
        [Fact]
        public async Task ProfileRefreshShowsServerChangesAndStoredTokenRegistersDevice()
        {
            int seen;
            // Events already logged are counted under the list's lock, so that Skip(seen) below
            // looks only at events raised by this start.
            lock (Analytics.Events)
                seen = Analytics.Events.Count;
            await Start(Father, folder =>
            {
                Preferences.Set("token", "token-stored");
                // With App.DeviceToken blanked, the only token available is the one stored under
                // "token".
                App.DeviceToken = string.Empty;
            });
            await StartOnDashboard();
            await Until(() => Analytics.Events.Skip(seen).Any(e => e.Name == "Request to register user for receiving notifications completed successfully."));

            await Tap("HPL");
            await Until(() => Page is MapPage);
            // The test stays on MapPage long enough for a poll to fall due while the dashboard is
            // hidden, then checks that polling resumes after it returns.
            await Task.Delay(TimeSpan.FromSeconds(10.5));
            await Ui(() => Platform.BackButton());
            await Until(() => Page is DashboardPage);
            await Task.Delay(1000);

            await Post("student_profile_update", new Dictionary<string, string>
            {
                { "student_id", "501" }, { "name", "Omar Khalid Al Mansoori" }, { "religion", "Muslim" }, { "nationality", "ARE" }, { "sex", "male" }, { "dob", "2015-03-12" }, { "blood_group", "O+" }
            });
            // The longer 15-second timeout covers waiting for the next poll to fetch the updated
            // name.
            await Until(() => Screen.Find<Label>("StudentName").Text == "Omar Khalid Al Mansoori", 15);
        }

        //Incomplete profile: the warning leads to ParentProfilePage; no trip now: the school on the map (also where decimals are written with a comma), no tracking; no notification point: the prompt leads to its settings.
        [Fact]
        public async Task IncompleteProfileWarnsAndMissingNotificationPointPrompts()
        {
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
            // This parent's stored profile is incomplete and their child has no trip now, which
            // leads to the prompts checked below.
            await Start("971559876543");

            // "Update Now" is chosen explicitly, because Answer would otherwise pick the alert's
            // Accept text, which may differ.
            await Answer("profile information is not complete", "Update Now");
            await Until(() => Page is ParentProfilePage);
            await Ui(() => Platform.BackButton());
            await StartOnDashboard("Arjun Sharma");
            // With no trip, the camera centres on the school; comparing exact numbers also checks
            // that they are parsed alike under fr-FR.
            Assert.Equal(new Position(25.2138, 55.4152), await Ui(() => Map.CameraPosition.Target));

            await Tap("Track Bus");
            await Answer("not registered for the particular trip");

            // The notification prompt appears later than the other alerts, so this waits up to 15
            // seconds before answering it with "Set Now".
            await Until(() => Platform.Alerts.Any(a => a.Message.Contains("Notification point is not set")), 15);
            await Answer("Notification point is not set", "Set Now");
            await Until(() => Page is NotificationSettingsPage);
        }
    }
}
