/*
 * Drives the signed-in app through its menu pages and checks what each page shows, what it stores
 * and which phone services it calls. Most tests start the app with the shared parent number and
 * open a menu entry. They then wait until the page's lists or labels are filled, read views by
 * name inside Ui calls, and compare them with fixed values or with a direct server query. The
 * small helpers turn list views into row and item lists, so grouped lists can be checked and
 * picked by position. Several tests end with NoCrashReport after their checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DrariRix.Host;
using DrariRix.Models;
using DrariRix.Pages.About;
using DrariRix.Pages.Attendance;
using DrariRix.Pages.Faqs;
using DrariRix.Pages.Maps;
using DrariRix.Pages.Noticeboard;
using DrariRix.Pages.Notifications;
using DrariRix.Pages.SignUp;
using DrariRix.Pages.Transport;
using DrariRix.Services;
using Newtonsoft.Json.Linq;
using Plugin.Messaging;
using Syncfusion.SfCalendar.XForms;
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;
using Xunit;

namespace DrariRix.Tests
{
    //Transport info, bus attendance, noticeboard, notifications, about us and help, each opened from the main menu.
    public class PagesTests : AppTest
    {
        /// <summary>
        /// Phone number the tests sign in with; the preferences tests send the same number as the
        /// login phone.
        /// </summary>
        const string Parent = "971501234567";

        static T View<T>(string name) => Screen.Find<T>(name);

        /// <summary>
        /// Top-level entries of a list's ItemsSource as a new list. A list with no ItemsSource yet
        /// gives an empty list, so Until conditions that compare Count can be polled before the
        /// page has loaded its data instead of throwing.
        /// </summary>
        static List<object> Rows(string list) => View<ListView>(list).ItemsSource?.Cast<object>().ToList() ?? new List<object>();

        /// <summary>
        /// Flattens a grouped list: each row is cast to IEnumerable and its entries to
        /// ListViewItem. The result holds every item of group one, then group two, and so on; a
        /// list whose rows are not groups of ListViewItem throws here.
        /// </summary>
        static List<ListViewItem> Items(string list) => Rows(list).SelectMany(g => ((IEnumerable)g).Cast<ListViewItem>()).ToList();

        /// <summary>
        /// Selects entry n of the named list or picker through Screen.Pick, run inside Ui like the
        /// other view changes in these tests.
        /// </summary>
        static Task Pick(string name, int n) => Ui(() => Screen.Pick(name, n));

        [Fact]
        public async Task TransportInfoShowsTripsAndCallsStaff()
        {
            await Start(Parent);
            await Menu(2);
            // Two rows means the first child's two trip groups have arrived; checking the page
            // type alone could read the list before it is filled.
            await Until(() => Page is TransportInfoPage && Rows("TransportInfoView").Count == 2);

            var items = await Ui(() => Items("TransportInfoView"));
            // In flattened order, the first group holds a time, a route, a vehicle and two staff
            // names (items 0 to 4), and the second holds a route, a vehicle and two names (items 5
            // to 8). The picks below at 3, 4, 7 and 8 therefore hit exactly the four names.
            Assert.Equal(new[] { "6:45 AM", "R-07 Jumeirah", "DXB 4521", "Mariam", "Rashid", "R-12 Al Wasl", "DXB 7783", "Fatima", "Suresh" }, items.Select(i => i.Value));
            // The dialer keeps only the last number it was given, so each pick is checked right
            // after it happens.
            var dialer = CrossMessaging.Current.PhoneDialer;
            foreach (var (row, number) in new[] { (3, "+971552223344"), (4, "+971551112233"), (7, "+971554445566"), (8, "+971553334455") })
            {
                await Pick("TransportInfoView", row);
                Assert.Equal(number, dialer.LastNumber);
            }

            // Entry 1 of the child selector is the second child, whose record has a single trip
            // group.
            await Pick("CSV", 1);
            await Until(() => View<Label>("StudentName").Text == "Layla Al Mansoori" && Rows("TransportInfoView").Count == 1);
            Assert.Equal("School to Home", await Ui(() => ((GroupedTransportModel)Rows("TransportInfoView")[0]).Heading));
            // The selected child's index is kept in storage as a string, here the index picked
            // above.
            Assert.Equal("1", IKVStorage.Load("child"));
            NoCrashReport();
        }

        [Fact]
        public async Task TransportInfoRefusesChildWithoutTransport()
        {
            await Start(Parent);
            await Ui(() =>
            {
                //Layla's record without school transport, as the page reads it when it opens.
                var profile = JObject.Parse(IKVStorage.Load("profile"));
                // Index 1 is the child picked below. Saving the change and only then calling
                // OpenMenu, in one Ui call, keeps the page from opening on the unchanged record.
                profile["child"][1]["transport"] = "no";
                IKVStorage.Save("profile", profile.ToString());
                OpenMenu(2);
            });
            await Until(() => Page is TransportInfoPage && Rows("TransportInfoView").Count == 2);

            await Pick("CSV", 1);
            // Picking that child is refused with an alert. The page keeps the first child's name
            // and both trip groups, and the stored index stays 0.
            await Answer("not registered to use school Transport");
            Assert.Equal("Omar Al Mansoori", await Ui(() => View<Label>("StudentName").Text));
            Assert.Equal(2, await Ui(() => Rows("TransportInfoView").Count));
            Assert.Equal("0", IKVStorage.Load("child"));
        }

        [Fact]
        public async Task AttendanceShowsCountsHistoryAndPointOnMap()
        {
            await Start(Parent);
            // Expected counts come from the server's own attendance answer for student 501, so the
            // page is checked against the data it receives rather than against fixed numbers.
            var totals = (JObject)(await Post("student_attendance", new Dictionary<string, string> { { "student_id", "501" } }))["total_attendance"];
            await Menu(3);
            // Waiting on the used-bus label, not only on the page type, ensures the counts are
            // written before the other labels are read.
            await Until(() => Page is AttendancePage && View<Label>("HTSUsedBus").Text == (string)totals["h_pick"]);

            Assert.Equal((string)totals["h_not_pick"], await Ui(() => View<Label>("HTSMissedBus").Text));
            Assert.Equal((string)totals["s_pick"], await Ui(() => View<Label>("STHUsedBus").Text));
            var pie = await Ui(() => View<DoughnutSeries>("HTSPie").ItemsSource.Cast<Pair>().Select(p => p.Key + "=" + p.Value).ToArray());
            // The doughnut's slices come in the order Missed then Used, each holding the matching
            // server count.
            Assert.Equal(new[] { "Missed=" + totals["h_not_pick"], "Used=" + totals["h_pick"] }, pie);

            await Ui(() => Screen.Tap("History"));
            // The History tap swaps the overview scroll view for the history list; both
            // visibilities are checked, so a page showing both fails.
            Assert.True(await Ui(() => View<ListView>("AttendanceHistoryView").IsVisible && !View<ScrollView>("AttendanceOverviewView").IsVisible));
            var days = await Ui(() => Rows("AttendanceHistoryView").Cast<GroupedAttendanceHistoryModel>().Select(g => g.UnformattedDate).ToList());
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), days[0]);
            // Dates are yyyy-MM-dd strings, whose text order equals date order. Ordering them
            // descending must leave the list unchanged: newest day first, starting today.
            Assert.Equal(days.OrderByDescending(d => d), days);

            // History entry 4 has a stored point, so picking it opens the map with a pin whose
            // address names the pickup and its time.
            await Pick("AttendanceHistoryView", 4);
            await Until(() => Page is MapPage);
            Assert.Contains("Picked from Home at 06:49:00", await Ui(() => View<Xamarin.Forms.GoogleMaps.Map>("Map").Pins[0].Address));
            NoCrashReport();
        }

        [Fact]
        public async Task AttendanceWithoutLocationAlertsAndSwitchingChildReloads()
        {
            await Start(Parent);
            await Menu(3);
            await Until(() => Page is AttendancePage && View<Label>("HTSUsedBus").Text != null);
            await Ui(() => Screen.Tap("History"));

            // Entry 3 has no coordinates, so instead of opening the map the page shows an alert
            // and stays on attendance.
            await Pick("AttendanceHistoryView", 3);
            await Answer("No location is available");
            Assert.IsType<AttendancePage>(Page);

            await Pick("CSV", 1);
            // For the second child the morning block is hidden and only the afternoon block shows.
            // Waiting on both the name and the visibility keeps the checks from reading the first
            // child's views.
            await Until(() => View<Label>("StudentName1").Text == "Layla Al Mansoori" && !View<StackLayout>("MorningView").IsVisible);
            Assert.True(await Ui(() => View<StackLayout>("AfternoonView").IsVisible));
            Assert.Equal(new[] { "3", "1" }, await Ui(() => new[] { View<Label>("STHUsedBus").Text, View<Label>("STHMissedBus").Text }));
            // This child's first history item is a day with no mark.
            Assert.Equal("Not Marked", await Ui(() => Items("AttendanceHistoryView")[0].Value));
        }

        //Also on a phone whose calendar is not the Gregorian one: the server's dates are Gregorian.
        [Fact]
        public async Task NoticeboardShowsSchoolNoticesOnCalendar()
        {
            // ar-SA formats dates with the Umm al-Qura calendar by default, so dates read or
            // written with the current culture would not match the Gregorian DateTime.Today
            // offsets checked below.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("ar-SA");
            await Start(Parent);
            await Menu(4);
            // Three entries in the calendar's data source means the notices have been loaded.
            await Until(() => Page is NoticeboardPage && View<SfCalendar>("CalendarView").DataSource?.Count == 3);

            var events = await Ui(() => View<SfCalendar>("CalendarView").DataSource.ToList());
            Assert.Equal(new[] { "Route R-07 diversion", "Parent-teacher meeting", "Mid-term break" }, events.Select(e => e.Subject));
            var holiday = events[2];
            // The holiday spans several days, from six to ten days after today, compared as full
            // DateTime values.
            Assert.Equal((DateTime.Today.AddDays(6), DateTime.Today.AddDays(10)), (holiday.StartTime, holiday.EndTime));
            // Colour tells notice kinds apart: the holiday is green and the meeting is not.
            Assert.Equal(Color.Green, holiday.Color);
            Assert.NotEqual(Color.Green, events[1].Color);
            NoCrashReport();
        }

        [Fact]
        public async Task NotificationsGroupedByDateAndStored()
        {
            await Start(Parent);
            await Menu(5);
            // Three rows are three date groups.
            await Until(() => Page is NotificationPage && Rows("NotificationView").Count == 3);

            var groups = await Ui(() => Rows("NotificationView").Cast<GroupedNotificationModel>().ToList());
            // Group sizes 2, 2 and 1 add up to the five titles below, read group by group in
            // display order.
            Assert.Equal(new[] { 2, 2, 1 }, groups.Select(g => g.Count));
            Assert.Equal(new[] { "Home Pick-up", "School Pick-up", "School Drop-off", "General Notification", "Not Picked" }, groups.SelectMany(g => g).Select(n => n.Title));
            Assert.True(await Ui(() => View<ListView>("NotificationView").IsVisible && !View<StackLayout>("NoNotificationView").IsVisible));
            // The server's answer is also written to storage under notifications, and the next
            // test shows the page reading that key.
            Assert.Contains("Layla has been picked up", IKVStorage.Load("notifications"));
        }

        [Fact]
        public async Task NotificationsNoneStoredShowEmptyView()
        {
            await Start(Parent);

            var views = await Ui(() =>
            {
                // An empty notifications array, in the stored shape the page reads.
                IKVStorage.Save("notifications", "{\"status\":\"success\",\"notifications\":[]}");
                var page = new NotificationPage(); //as the menu makes it, showing the store before the server answers
                // Visibility is read right after the constructor, in the same Ui call, so only
                // what the constructor set from storage is seen.
                return (page.FindByName<StackLayout>("NoNotificationView").IsVisible, page.FindByName<ListView>("NotificationView").IsVisible);
            });
            Assert.Equal((true, false), views);
        }

        [Fact]
        public async Task AboutUsShowsCompanyAndContacts()
        {
            // Every URI the platform is asked to open is collected here, in order.
            var opened = new List<Uri>();
            Action<Uri> open = opened.Add;
            // The handler is detached in finally so later tests do not keep adding to this list.
            Platform.UriOpened += open;
            try
            {
                await Start(Parent);
                //Social picked before the company's answer: nothing to show yet.
                Assert.True(await Ui(() => { OpenMenu(6); Screen.Pick("PageSelector", 2); return View<View>("NoInfoView").IsVisible; }));
                // Three sections and a visible banner show once the company's answer has been
                // handled.
                await Until(() => Page is AboutPage && Rows("AboutView").Count == 3 && View<AbsoluteLayout>("BannerView").IsVisible);

                // While the banner shows, the header layout stays hidden.
                Assert.False(await Ui(() => View<AbsoluteLayout>("HeaderView").IsVisible));
                Assert.Equal("Who we are", await Ui(() => ((GroupedAboutModel)Rows("AboutView")[0]).Heading));
                var files = DependencyService.Get<IFileManager>();
                // Two images from the answer are saved as files through the file manager service.
                Assert.True(files.IsFileExists("bfleet.png") && files.IsFileExists("battendant.png"));
                Assert.Contains("Who we are", IKVStorage.Load("about"));

                // Selector entry 1 shows the contact list in place of the sections.
                await Pick("PageSelector", 1);
                Assert.True(await Ui(() => View<ListView>("LocateView").IsVisible && !View<ListView>("AboutView").IsVisible));
                // Contact entries: 0 starts an e-mail, 1 dials, and 3 opens a web address, which
                // becomes the first URI recorded.
                await Pick("LocateView", 0);
                Assert.Equal("support@britera.example", CrossMessaging.Current.EmailMessenger.LastEmail.Recipients.Single());
                await Pick("LocateView", 1);
                Assert.Equal("97142345678", CrossMessaging.Current.PhoneDialer.LastNumber);
                await Pick("LocateView", 3);

                await Pick("PageSelector", 2);
                // Reading the row count only when the social list is visible folds both checks
                // into one, because a hidden list gives 0.
                Assert.Equal(3, await Ui(() => View<ListView>("SocialView").IsVisible ? Rows("SocialView").Count : 0));
                await Pick("SocialView", 1);
                // Exactly two URIs were opened: the contact entry's site and the second social
                // link.
                Assert.Equal(new[] { "https://www.britera.example/", "https://twitter.example/britera" }, opened.Select(u => u.ToString()));

                await Ui(() => Screen.Tap("Map"));
                await Until(() => Page is MapPage);
                var pin = await Ui(() => View<Xamarin.Forms.GoogleMaps.Map>("Map").Pins[0].Position);
                // The map pin sits at the coordinates from the company's answer.
                Assert.Equal((25.2285, 55.3273), (pin.Latitude, pin.Longitude));
                NoCrashReport();
            }
            finally
            {
                Platform.UriOpened -= open;
            }
        }

        [Fact]
        public async Task AboutUsFromStoreShowsBannerPhoto()
        {
            await Start(Parent);
            await Menu(6);
            var files = DependencyService.Get<IFileManager>();
            // The first opening is complete once three sections show and the banner photo has been
            // saved.
            await Until(() => Page is AboutPage && Rows("AboutView").Count == 3 && files.IsFileExists("bfleet.png"));

            // Byte length of the stored photo, compared with the banner's stream on the second
            // opening.
            var photo = files.LoadBytesFromFile("bfleet.png").Length;

            //Opened again, it shows what it stored before the server answers, then the answer: one circle on the map.
            var banner = await Ui(() =>
            {
                OpenMenu(6);
                // The banner's stream is read synchronously in the same Ui call that opens the
                // page, so it is what the page shows before the server answers.
                return ((StreamImageSource)View<Image>("Banner").Source).Stream(default).Result;
            });
            Assert.Equal(photo, banner.Length);
            // The count covers both openings together. Waiting for it ensures the second opening
            // has also handled the server's answer before the map is checked.
            await Until(() => Microsoft.AppCenter.Analytics.Analytics.Events.Count(e => e.Name == "Displaying About Us Data.") == 3);
            // Showing the data twice on this page still leaves a single circle on the map.
            Assert.Single(await Ui(() => View<Xamarin.Forms.GoogleMaps.Map>("Map").Circles.ToList()));
        }

        [Fact]
        public async Task HelpShowsFaqsAndSendsSupportForm()
        {
            await Start(Parent);
            await Menu(7);
            // Four FAQ rows mean the answer has been shown.
            await Until(() => Page is HelpPage && Rows("FAQsList").Count == 4);
            // Each row is a Pair whose key is the question, prefixed with "Q: ".
            Assert.Equal("Q: How do I sign in?", await Ui(() => ((Pair)Rows("FAQsList")[0]).Key));
            Assert.Contains("How do I sign in?", IKVStorage.Load("faqs"));

            await Pick("PageSelector", 1);
            Assert.True(await Ui(() => View<ScrollView>("ContactView").IsVisible && !View<StackLayout>("FAQsView").IsVisible));
            await Ui(() => Screen.Tap("SubmitBtn"));
            // Submitting the empty form is refused with an alert.
            await Answer("invalid or missing data");

            await Ui(() =>
            {
                Screen.Type("EmailField", "parent@example.com");
                // Type entry 1; the other help tests pick entries 0 and 2.
                Screen.Pick("TypePicker", 1);
                Screen.Type("TitleField", "Late bus");
                Screen.Type("Details", "The bus was late today.");
                Screen.Tap("SubmitBtn");
            });
            await Answer("submitted successfully");
            // After a successful send all three text fields are emptied and the type picker has no
            // selection.
            Assert.Equal(new[] { "", "", "" }, await Ui(() => new[] { "EmailField", "TitleField", "Details" }.Select(f => View<InputView>(f).Text).ToArray()));
            Assert.Equal(-1, await Ui(() => View<Picker>("TypePicker").SelectedIndex));
            NoCrashReport();
        }

        [Fact]
        public async Task HelpFormChecksEachFieldOnCompletion()
        {
            await Start(Parent);
            await Menu(7);
            await Until(() => Page is HelpPage);

            // SendCompleted raises the field's Completed event, as pressing return would, and each
            // field is checked on its own when completed.
            await Ui(() => { Screen.Type("EmailField", "not-an-email"); View<Entry>("EmailField").SendCompleted(); });
            await Answer("e-mail address is not valid");
            // Completing the empty title, then the empty details, gives each field's own alert in
            // turn.
            await Ui(() => View<Entry>("TitleField").SendCompleted());
            await Answer("Title cannot be left empty");
            await Ui(() => View<Editor>("Details").SendCompleted());
            await Answer("Details cannot be left empty");

            await Ui(() =>
            {
                Screen.Type("EmailField", "parent@example.com");
                Screen.Pick("TypePicker", 0);
                Screen.Type("TitleField", "Thanks");
                Screen.Type("Details", "All good.");
                // With every field valid, completing the details field sends the form without a
                // tap on the submit button.
                View<Editor>("Details").SendCompleted();
            });
            await Answer("submitted successfully");
        }

        [Fact]
        public async Task HelpBeforeSignInOpensFromSignUpAndGoesBack()
        {
            // Started with no phone, so the app opens on the welcome screen and no parent is
            // signed in.
            await Start();
            // Buttons are found by their text among the page's descendants.
            await Ui(() => Page.Descendants().OfType<Button>().First(b => b.Text == "Agree and Continue").SendClicked());
            await Until(() => Page is SignUpPage);
            await Ui(() => Page.Descendants().OfType<Button>().First(b => b.Text == "Need Help?").SendClicked());
            await Until(() => Page is HelpPage && Rows("FAQsList").Count == 4);
            // The page title follows the selector: FAQs on the list, Contact Support on the form.
            Assert.Equal("FAQs", Page.Title);

            await Pick("PageSelector", 1);
            Assert.Equal("Contact Support", Page.Title);
            await Ui(() =>
            {
                Screen.Type("EmailField", "visitor@example.com");
                Screen.Pick("TypePicker", 2);
                Screen.Type("TitleField", "Register");
                Screen.Type("Details", "How do I register?");
                Screen.Tap("SubmitBtn");
            });
            // The support form also sends with no parent signed in.
            await Answer("submitted successfully");

            await Ui(() => Screen.Tap("Back"));
            await Until(() => Page is SignUpPage);

            // Rows are counted in the same Ui call that opens help again, so the four FAQs must
            // show at once, without waiting for the server.
            Assert.Equal(4, await Ui(() =>
            {
                Page.Descendants().OfType<Button>().First(b => b.Text == "Need Help?").SendClicked();
                return Rows("FAQsList").Count;
            }));
            NoCrashReport();
        }
    }
}
