/*
 * Checks the settings pages, push notifications, connectivity handling, and the update and review
 * prompts. Tests prepare stored values through the callback passed to Start, act on named views,
 * and then read back both local storage and the server. A fresh login answer or a parent_location
 * query shows whether a toggle or a point reached the server. WithStoredPoint builds one such
 * callback, which copies the server's notification point into preferences. One test runs the host
 * as a separate process to see that quitting ends it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using DrariRix.Host;
using DrariRix.Models;
using DrariRix.Pages.Maps;
using DrariRix.Pages.Settings;
using DrariRix.Services;
using DrariRix.Statics;
using DrariRix.Views;
using Microsoft.AppCenter.Analytics;
using Plugin.LatestVersion;
using Plugin.SimpleAudioPlayer;
using Plugin.StoreReview;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using Map = Xamarin.Forms.GoogleMaps.Map;

namespace DrariRix.Tests
{
    public class PreferencesTests : AppTest
    {
        //As a second start finds it: the notification point that the Dashboard read from the server.
        Action<string> WithStoredPoint(string parent, string unit) => folder =>
        {
            // The callback is synchronous, so the server call is waited on with .Result.
            var point = Post("parent_location", new Dictionary<string, string> { { "parent_id", parent }, { "company_id", "1" }, { "unit_id", unit }, { "q", "r" } }).Result;
            // The whole answer is kept as its JSON text under the preference key.
            Preferences.Set("user_notify_location", point.ToString());
        };

        /// <summary>
        /// Titles of the settings list. Unlike the pages tests' helper, this throws while
        /// ItemsSource is still null, so it is only called once the page exists.
        /// </summary>
        static List<string> Rows(string list) => Screen.Find<ListView>(list).ItemsSource.Cast<SettingItem>().Select(item => item.Title).ToList();

        //The privacy texts show from the store at once, then from the server, which are stored.
        [Fact]
        public async Task PreferencesShowPrivacyTexts()
        {
            // The old stored answer holds a single heading; its title in the third row tells
            // stored rows apart from the server's.
            await Start("971501234567", folder => Preferences.Set("privacy_content", "{\"status\":\"success\",\"data\":[{\"heading\":\"Old Terms\",\"description\":\"-\"}]}"));

            // Opening and reading in one Ui call sees the list before any server answer: two fixed
            // rows plus one row per stored heading.
            var rows = await Ui(() => { OpenMenu(8); return Rows("SettingsView"); });
            Assert.Equal(new[] { "Profile", "Notifications", "Old Terms" }, rows);

            // Five rows are the two fixed rows plus the server's three headings.
            await Until(() => Rows("SettingsView").Count == 5);
            // Row 3 is the first heading, which opens its text page.
            await Ui(() => Screen.Pick("SettingsView", 3));
            Assert.Equal("Terms of Use", Assert.IsType<PrivacyPage>(Page).FindByName<Label>("Header").Text);
            Assert.Contains("sign-in codes are personal", Screen.Find<Label>("Description").Text);
            Assert.Contains("Terms of Use", IKVStorage.Load("privacy_content"));
            NoCrashReport();
        }

        //The switches start from the stored preferences, else the login's settings; a toggle is saved on the server, then stored. A set point is shown and opened.
        [Fact]
        public async Task NotificationSwitchesSaveToServer()
        {
            // Parent 101's point is stored and the general switch preference is OFF before the
            // start.
            await Start("971501234567", folder => { WithStoredPoint("101", "11")(folder); Preferences.Set("generalPref", "OFF"); });
            await Menu(8);
            await Ui(() => Screen.Pick("SettingsView", 1));

            Assert.False(Screen.Find<Switch>("GeneralNotify").IsToggled);
            Assert.True(Screen.Find<Switch>("BusArrivalNotify").IsToggled);
            // The check icon shows that a point is set.
            Assert.Equal("ep-check", Screen.Find<Label>("LocationStatusIcon").Text);
            await Ui(() => Screen.Tap("BusArrivalNotify"));
            await Until(() => IKVStorage.Load("arrivingPref") == "OFF");
            Assert.Contains(UserDialogs.Instance.Toasts, toast => toast.Message == "Settings saved successfully.");
            // A new login answer carries the server's copy of the settings, so it shows the toggle
            // was saved there and not only locally.
            var login = await Post("login", new Dictionary<string, string> { { "phone", "971501234567" }, { "uuid", "test" } });
            Assert.Equal("OFF", (string)login["settings"]["arrivingpref"]);

            await Ui(() => Screen.Tap("SetNotificationLocationBtn"));
            var map = Assert.IsType<SelectLocationPage>(Page).FindByName<Map>("GMap");
            // The point page draws the stored point as a circle, here with a 15 metre radius.
            Assert.Equal((25.2166, 55.2617, 15.0), (map.Circles[0].Center.Latitude, map.Circles[0].Center.Longitude, map.Circles[0].Radius.Meters));
            NoCrashReport();
        }

        //At once after sign-in no notification point is known yet: the page opens and offers to set one.
        [Fact]
        public async Task NotificationsOpenBeforePointIsKnown()
        {
            await Start("971501234567");
            await Menu(8);
            await Until(() => Rows("SettingsView").Count == 5); //the privacy texts' answer comes within this test, not into the next one's store
            await Ui(() => Screen.Pick("SettingsView", 1));

            // With no point known yet, the button offers to set one.
            Assert.Equal("Set Now", Assert.IsType<NotificationSettingsPage>(Page).FindByName<Button>("SetNotificationLocationBtn").Text);
            NoCrashReport();
        }

        [Fact]
        public async Task NotificationSwitchSavesAfterPointPage()
        {
            await Start("971501234567", WithStoredPoint("101", "11"));
            await Menu(8);
            // The point page is opened and left with the back button before the toggle, so the
            // settings page must still save after returning.
            await Ui(() => { Screen.Pick("SettingsView", 1); Screen.Tap("SetNotificationLocationBtn"); });
            await Ui(() => Platform.BackButton());
            await Until(() => Page is NotificationSettingsPage);

            await Ui(() => Screen.Tap("StopPickNotify"));
            // The test waits for the stored value, then confirms the server's copy through a new
            // login.
            await Until(() => IKVStorage.Load("hpickupPref") == "OFF");
            var login = await Post("login", new Dictionary<string, string> { { "phone", "971501234567" }, { "uuid", "test" } });
            Assert.Equal("OFF", (string)login["settings"]["hpickuppref"]);
        }

        //Also where decimals are written with a comma.
        [Fact]
        public async Task NotificationPointSetFromDashboardPrompt()
        {
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
            // This parent, id 102 with unit 12 in the query below, starts with no point and an
            // incomplete profile.
            await Start("971559876543");
            // A device location is available, so the point page starts at it.
            Geolocation.DeviceLocation = new Location(25.23, 55.4);
            // The incomplete-profile prompt comes first and is skipped. The point prompt follows
            // later, hence the larger wait passed to Until.
            await Answer("profile information is not complete", "Skip");
            await Until(() => Platform.Alerts.Any(alert => alert.Message.Contains("point is not set")), 30);
            await Answer("point is not set", "Set Now");

            Assert.Equal("Set Now", Assert.IsType<NotificationSettingsPage>(Page).FindByName<Button>("SetNotificationLocationBtn").Text);
            await Ui(() => Screen.Tap("SetNotificationLocationBtn"));
            var circle = Screen.Find<Map>("GMap").Circles.Single();
            // The circle starts at the device location with a 10 metre radius.
            Assert.Equal((25.23, 55.4, 10.0), (circle.Center.Latitude, circle.Center.Longitude, circle.Radius.Meters));
            // Distance entry 2 widens the circle to 20 metres, and the drag moves the same circle
            // object to the new centre.
            await Ui(() => { Screen.Pick("DistanceSwitch", 2); Screen.Drag("GMap", "25.2301,55.4002"); });
            Assert.Equal((25.2301, 55.4002, 20.0), (circle.Center.Latitude, circle.Center.Longitude, circle.Radius.Meters));

            await Ui(() => Screen.Tap("SetLocationBtn"));
            await Answer("confirm", "Yes I confirm");
            await Answer("Location saved successfully");
            var point = await Post("parent_location", new Dictionary<string, string> { { "parent_id", "102" }, { "company_id", "1" }, { "unit_id", "12" }, { "q", "r" } });
            // The server keeps the point with dots as decimal separators and the distance in
            // metres, despite the comma culture.
            Assert.Equal(("25.2301,55.4002", "20"), ((string)point["data"]["location"], (string)point["data"]["distance"]));
            // The app records that the point was updated.
            Assert.True(App.IsUserLocationUpdated);
            NoCrashReport();
        }

        //The server gone when the point is saved: the page says it is not saved.
        [Fact]
        public async Task NotificationPointNotSavedSaysSo()
        {
            await Start("971501234567", WithStoredPoint("101", "11"));
            await Menu(8);
            await Ui(() => { Screen.Pick("SettingsView", 1); Screen.Tap("SetNotificationLocationBtn"); });
            // The server is stopped only after the page is open, so only the save fails.
            StopServer();
            await Ui(() => Screen.Tap("SetLocationBtn"));
            await Answer("confirm", "Yes I confirm");
            await Answer("Unable to save location");
        }

        [Fact]
        public async Task PushTokenRegisteredAndNotificationAlerts()
        {
            await Start("971501234567");
            // A push token is delivered and stored.
            await Phone.SendPushToken();
            Assert.StartsWith("token-", IKVStorage.Load("token"));
            // Events are counted first, so only those logged after opening menu entry 0 are
            // searched.
            var events = Analytics.Events.Count;
            await Menu(0);
            await Until(() => Analytics.Events.Skip(events).Any(e => e.Name.Contains("register user for receiving notifications completed")));

            // The vibration count is taken before the notification; it must grow.
            var vibrations = Vibration.Vibrations.Count;
            await Phone.Notify("Bus is Arriving", "The bus is 2 minutes away.");
            await Answer("The bus is 2 minutes away.");
            // horn.mp3 is the sound for the bus-arriving title.
            Assert.Equal("horn.mp3", CrossSimpleAudioPlayer.Current.Played.Last());
            Assert.True(Vibration.Vibrations.Count > vibrations);
        }

        //The title picks the sound.
        [Theory]
        [InlineData("Not Picked", "notpick.mp3")]
        [InlineData("School Drop-off", "pickdrop.mp3")]
        [InlineData("Holiday tomorrow", "general.mp3")]
        public async Task NotificationSoundByTitle(string title, string sound)
        {
            // No sign-in is needed: the sound is chosen from the title alone, and a title with no
            // sound of its own gets the general one.
            await Start();
            await Phone.Notify(title, "-");
            await Answer(title);
            Assert.Equal(sound, CrossSimpleAudioPlayer.Current.Played.Last());
        }

        //Lost connection: the view, a Retry that finds none, the back button asks before quitting; back: it closes.
        [Fact]
        public async Task NoInternetViewUntilConnectionIsBack()
        {
            await Start("971501234567");
            // A lost connection shows the no-internet view.
            await Ui(() => Plugin.Connectivity.CrossConnectivity.Current.RaiseConnectivityChanged(false));
            await Until(() => Page is NoInternetView);
            // A second loss while the view is up must not leave the main page marked busy.
            await Ui(() => Plugin.Connectivity.CrossConnectivity.Current.RaiseConnectivityChanged(false));
            Assert.False(await Ui(() => Phone.App.MainPage.IsBusy));

            await Ui(() => Screen.Tap("Retry"));
            // Retry with the connection still down only updates the status text.
            await Until(() => Screen.Find<Label>("Status").Text == "Still no internet connection.");
            await Ui(() => Platform.BackButton());
            // Answering No to the quit prompt keeps the view.
            await Answer("quit", "No");
            Assert.IsType<NoInternetView>(Page);

            await Ui(() => Plugin.Connectivity.CrossConnectivity.Current.RaiseConnectivityChanged(true));
            await Until(() => !(Page is NoInternetView));
            // The app's flag for the view is cleared once the view is gone.
            Assert.False(App.IsNoInternetViewPresented);
        }

        //Quit on the no-internet view ends the app (the host, as the phone starts it).
        [Fact]
        public async Task NoInternetViewQuitEndsApp()
        {
            // Runs the host build through dotnet with input and output redirected, so the test
            // reads its page log and types commands into it.
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "DrariRix.Host.dll")}\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // A fresh data folder per run keeps this host's storage apart from other tests.
            start.Environment["DRARIRIX_DATA"] = Path.Combine(Path.GetTempPath(), "draririx-tests", Guid.NewGuid().ToString());
            using var host = System.Diagnostics.Process.Start(start);
            try
            {
                // Each step waits for a line starting with the marker, then sends one command. The
                // steps go offline on the welcome page, press back on the no-internet view, and
                // answer Quit to the alert.
                foreach (var (shown, line) in new[] { ("[page] WelcomePage", "offline"), ("[page] NoInternetView", "back"), ("[alert]", "Quit") })
                {
                    while (!(await host.StandardOutput.ReadLineAsync()).StartsWith(shown)) { }
                    host.StandardInput.WriteLine(line);
                }
                // The host must exit by itself within ten seconds.
                Assert.True(host.WaitForExit(10000));
            }
            finally
            {
                // A host still running is killed so it does not outlive the test.
                if (!host.HasExited)
                    host.Kill();
            }
        }

        [Fact]
        public async Task UpdatePromptWhenStoreIsNewer()
        {
            // A store version of 99.0 is newer than the app, so the update prompt appears.
            CrossLatestVersion.Current.LatestVersionNumber = "99.0";
            CrossLatestVersion.Current.OpenedInStore = false;
            try
            {
                await Start();
                await Answer("Update Available!", "Update Now");
                Assert.True(CrossLatestVersion.Current.OpenedInStore);
            }
            finally
            {
                // Reset in finally so later starts see no newer version.
                CrossLatestVersion.Current.LatestVersionNumber = null;
            }
        }

        //At 5, 45 seconds into a start, the app asks for a review and counts again from 0.
        [Fact]
        public async Task ReviewPromptAtFifthStart()
        {
            // Cleared so the assertion sees only this test's store opening.
            CrossStoreReview.Current.OpenedAppId = null;
            // The stored counter of 5 makes this run the fifth start.
            await Start(prepare: folder => Preferences.Set("review", "5"));

            await Until(() => Platform.Alerts.Any(alert => alert.Message == "Enjoying BRITERA Parent App?"), 60);
            await Answer("Enjoying", "Rate Now");
            Assert.Equal(Constant.PlayStoreId, CrossStoreReview.Current.OpenedAppId);
            // The counter restarts at 0 after the prompt is answered.
            Assert.Equal("0", IKVStorage.Load("review"));
        }
    }
}
