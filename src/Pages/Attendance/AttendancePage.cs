/*
 * Shows a parent's selected child with bus attendance, both as morning and afternoon totals with
 * pie charts and as a day-by-day history grouped by date. The constructor reads the stored profile
 * and child index, and LoadChild fills two matching sets of student header controls before
 * starting GetAttendance. GetAttendance posts the student id, and the result comes back through
 * AttendanceDataService_OnDataReceive, which deserializes it into AttendanceData and calls
 * ShowAttendance. Handle_ItemTapped later reads the same AttendanceData to open a map for a tapped
 * leg, and a toolbar button switches between the overview and history views.
 */
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using DrariRix.Helpers;
using DrariRix.Models;
using DrariRix.Pages.Maps;
using DrariRix.Pages.Profile;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.Statics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;

namespace DrariRix.Pages.Attendance
{
    public partial class AttendancePage : ContentPage
    {
        /// <summary>
        /// Read once in the constructor; both the stored index and the switcher's selected index
        /// are positions in its Child list.
        /// </summary>
        private readonly Models.Profile ParentProfile;
        /// <summary>
        /// Stays null until a response deserializes; ShowAttendance and Handle_ItemTapped both read
        /// the last value stored here.
        /// </summary>
        private Models.Attendance AttendanceData;
        /// <summary>
        /// The child whose data is on screen; CSV_ChildSelected compares against it by reference to
        /// skip reloading.
        /// </summary>
        private Child ActiveChild;

        /// <summary>
        /// Rebuilt from scratch on every ShowAttendance call rather than updated in place.
        /// </summary>
        private ObservableCollection<GroupedAttendanceHistoryModel> GroupedAttendance { get; set; }

        public AttendancePage()
        {
            InitializeComponent();
            Analytics.TrackEvent("Attendance Page Loaded.");
            AttendanceData = null;
            // The day is padded to two digits, so the 5th shows as "05".
            Date.Text = string.Format("{0} {1}, {2}", Helpers.Helpers.GetShortMonth(DateTime.Now.Month), DateTime.Now.Day.ToString("00"), DateTime.Now.Year);
            ParentProfile = Helpers.Helpers.GetProfile();
            // Only the first space-separated word of the parent's name is shown; if any part of
            // the chain is null, the text is just "Welcome, ".
            Welcome.Text = "Welcome, " + ParentProfile?.Parent?.Name?.Split(' ')?.ElementAt(0);
            // The child switcher is shown only when there is more than one child to choose from.
            CSMV.IsVisible = ParentProfile.Child.Count > 1;
            // int.Parse throws if the stored value under "child" is not an integer, before any
            // child is shown.
            int storedChildIndex = int.Parse(IKVStorage.Load("child"));
            // The stored index must be within the current child list, or ElementAt throws.
            if (ParentProfile.Child.Count > 0)
            {
                ActiveChild = ParentProfile.Child.ElementAt(storedChildIndex);
                LoadChild();
            }
            // Subscribed after the first load, so the initial child is loaded directly and not
            // through the handler.
            CSV.ChildSelected += CSV_ChildSelected;
        }

        /// <summary>
        /// Runs when the switcher reports a new index; it saves the choice and reloads the page for
        /// that child.
        /// </summary>
        private void CSV_ChildSelected(int selectedIndex)
        {
            Analytics.TrackEvent("Change Active Child.");
            // Picking the child already shown does nothing: no save and no new request.
            if (ActiveChild == ParentProfile.Child.ElementAt(selectedIndex))
                return;

            // Saved before loading, so the next AttendancePage constructor starts on this child.
            IKVStorage.Save("child", selectedIndex.ToString());
            ActiveChild = ParentProfile.Child.ElementAt(selectedIndex);
            LoadChild();
        }

        public void LoadChild()
        {
            // Looks for a locally saved photo under "s" plus the child's image name; null bytes
            // fall back to the bundled student image.
            var ImageData = DependencyService.Get<IFileManager>().LoadBytesFromFile("s" + ActiveChild.Image);
            // The lambda creates a new MemoryStream on each call, so the source can be read again;
            // both photo controls share the one byte array.
            StudentPhoto.Source = ImageData != null ? ImageSource.FromStream(() => { return new MemoryStream(ImageData); }) : Helpers.Helpers.GetImageFromResource("Assets/student.png");
            StudentName.Text = ActiveChild.Name.GetValidString();
            StudentId.Text = ActiveChild.SchoolId.GetValidString();
            StudentClass.Text = ActiveChild.Class + " " + ActiveChild.Section;
            StudentSchool.Text = ActiveChild.UnitName;

            // This second set of header controls mirrors the first, so both show the same child.
            StudentPhoto1.Source = ImageData != null ? ImageSource.FromStream(() => { return new MemoryStream(ImageData); }) : Helpers.Helpers.GetImageFromResource("Assets/student.png");
            StudentName1.Text = ActiveChild.Name.GetValidString();
            StudentId1.Text = ActiveChild.SchoolId.GetValidString();
            StudentClass1.Text = ActiveChild.Class + " " + ActiveChild.Section;
            StudentSchool1.Text = ActiveChild.UnitName;
            // GetAttendance is async void and is not awaited, so LoadChild returns before any
            // attendance data arrives.
            GetAttendance();
        }

        /// <summary>
        /// Starts one attendance request for ActiveChild, using a new HttpServices instance each
        /// time with this page's handler attached.
        /// </summary>
        private async void GetAttendance()
        {
            IsBusy = true;
            try
            {
                Analytics.TrackEvent("Getting Active Child Attendance.");
                UserDialogs.Instance.ShowLoading("Loading ... ");
                HttpServices AttendanceDataService = new HttpServices();
                // The result is read from this event, not from GetData's return, so the handler
                // has to be attached before the call.
                AttendanceDataService.OnDataReceive += AttendanceDataService_OnDataReceive;
                Dictionary<string, string> Data = new Dictionary<string, string>
                {
                    { "student_id", ActiveChild.StudentId }
                };
                // POSTs the student_id field to ServiceURL plus "student_attendance".
                await AttendanceDataService.GetData(Constant.ServiceURL + "student_attendance", Data, HttpMethod.Post);
            }
            catch (Exception ex)
            {
                await DisplayAlert(AppResources.AlertHeadingText, "Unable to get attendance data. Try again later.", AppResources.OK);
                // Tagged as a request failure so it can be told apart from the response-side
                // failure that the handler reports.
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("GetAttendance()", "Loading Child Attendance got failed on Service Request.", ex.Message, "AttendancePage"));
            }
            finally
            {
                // Both this finally and the response handler's finally clear IsBusy and hide the
                // loading dialog, so either path clears them.
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Each guard below shows the same alert and returns early: a null or non-success response,
        /// a null body, or a body that deserializes to null.
        /// </summary>
        private async void AttendanceDataService_OnDataReceive(HttpServices sender, HttpResponseMessage response, string message)
        {
            try
            {
                if (response == null || !response.IsSuccessStatusCode)
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to get attendance data. Try again later.", AppResources.OK);
                    return;
                }
                string ResponseContent = await response.Content.ReadAsStringAsync();
                if (ResponseContent == null)
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to get attendance data. Try again later.", AppResources.OK);
                    return;
                }
                // A body that deserializes to null also leaves AttendanceData null, and the check
                // below stops before ShowAttendance.
                AttendanceData = JsonConvert.DeserializeObject<Models.Attendance>(ResponseContent);
                if (AttendanceData == null)
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to get attendance data. Try again later.", AppResources.OK);
                    return;
                }
                // Any exception thrown inside ShowAttendance is caught below and shown as the same
                // alert.
                ShowAttendance();
            }
            catch (Exception ex)
            {
                await DisplayAlert(AppResources.AlertHeadingText, "Unable to get attendance data. Try again later.", AppResources.OK);
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("GetAttendance()", "Loading Child Attendance got failed on Service Response.", ex.Message, "AttendancePage"));
            }
            finally
            {
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Which summary views appear depends on TripWay: 2 shows both, and 1 shows only the leg
        /// named by TripType, compared case-insensitively. For example, TripWay 1 with TripType
        /// "SchoolToHome" hides the morning view and shows the afternoon view; any other TripWay
        /// hides both. A null TripType with TripWay 1 throws at ToLower, and the handler's catch
        /// turns that into an alert.
        /// </summary>
        private void ShowAttendance()
        {
            Analytics.TrackEvent("Displaying Attendance.");
            if (ActiveChild.TripWay == 2 || (ActiveChild.TripWay == 1 && ActiveChild.TripType.ToLower().Equals("hometoschool")))             {
                HTSMissedBus.Text = AttendanceData.TotalAttendance.NotPickedFromHome.ToString();
                HTSUsedBus.Text = AttendanceData.TotalAttendance.PickedFromHome.ToString();
                // With both counts at zero the chart is hidden, but the labels above still show 0
                // and 0.
                if (AttendanceData.TotalAttendance.PickedFromHome == 0 && AttendanceData.TotalAttendance.NotPickedFromHome == 0)
                {
                    HTSChart.IsVisible = false;
                }
                else
                {
                    HTSChart.IsVisible = true;
                    // Counts are passed as strings; the same collection serves as both ItemsSource
                    // and BindingContext of the pie.
                    ObservableCollection<Pair> Pie = new ObservableCollection<Pair> {
                        new Pair{ Key = "Missed", Value = AttendanceData.TotalAttendance.NotPickedFromHome.ToString()},
                        new Pair{ Key = "Used", Value = AttendanceData.TotalAttendance.PickedFromHome.ToString()}
                    };
                    HTSPie.ItemsSource = Pie;
                    HTSPie.BindingContext = Pie;
                }
                MorningView.IsVisible = true;
            }
            else
            {
                MorningView.IsVisible = false;
            }

            // Afternoon counterpart of the morning block, using the school pick-up counts.
            if (ActiveChild.TripWay == 2 || (ActiveChild.TripWay == 1 && ActiveChild.TripType.ToLower().Equals("schooltohome")))             {
                STHMissedBus.Text = AttendanceData.TotalAttendance.NotPickedFromSchool.ToString();
                STHUsedBus.Text = AttendanceData.TotalAttendance.PickedFromSchool.ToString();
                if (AttendanceData.TotalAttendance.PickedFromSchool == 0 && AttendanceData.TotalAttendance.NotPickedFromSchool == 0)
                {
                    STHChart.IsVisible = false;
                }
                else
                {
                    STHChart.IsVisible = true;
                    ObservableCollection<Pair> Pie = new ObservableCollection<Pair> {
                        new Pair{ Key = "Missed", Value = AttendanceData.TotalAttendance.NotPickedFromSchool.ToString()},
                        new Pair{ Key = "Used", Value = AttendanceData.TotalAttendance.PickedFromSchool.ToString() }
                    };
                    STHPie.ItemsSource = Pie;
                    STHPie.BindingContext = Pie;
                }
                AfternoonView.IsVisible = true;
            }
            else
            {
                AfternoonView.IsVisible = false;
            }

            // One group is made per history entry, in the server's order. It keeps the raw date
            // next to the formatted one because Handle_ItemTapped matches on the raw value.
            List<AttendanceHistory> AttendanceCollection = AttendanceData.AttendanceHistory;
            GroupedAttendance = new ObservableCollection<GroupedAttendanceHistoryModel>();
            foreach (AttendanceHistory Item in AttendanceCollection)
            {
                GroupedAttendanceHistoryModel GroupModel = new GroupedAttendanceHistoryModel
                {
                    Date = Helpers.Helpers.GetFormattedDate(Item.Date),
                    UnformattedDate = Item.Date
                };
                ObservableCollection<ListViewItem> Collection = GetBusAttendance(Item);
                foreach (ListViewItem Record in Collection)
                {
                    GroupModel.Add(Record);
                }
                GroupedAttendance.Add(GroupModel);
            }
            AttendanceHistoryView.ItemsSource = GroupedAttendance;
        }

        /// <summary>
        /// Builds up to four rows for one day, with Ids 0–3 for home pickup, school drop, school
        /// pickup and home drop; these Ids drive the switch in Handle_ItemTapped. A pick status
        /// that is empty or "0" gives "Not Marked" for both legs of that trip, and "3" gives "Not
        /// Picked"/"Not Dropped". With "1" the pick time is shown, and the drop row shows "In Bus"
        /// for an empty or "0" drop status, the drop time for "2", and "Dropped" otherwise.
        /// </summary>
        private ObservableCollection<ListViewItem> GetBusAttendance(AttendanceHistory AttendanceItem)
        {
            var BusAttendance = new ObservableCollection<ListViewItem>();
            if (string.IsNullOrEmpty(AttendanceItem.HomePickStatus) || AttendanceItem.HomePickStatus.Equals("0"))
            {
                BusAttendance.Add(new ListViewItem { Id = 0, Icon = Helpers.Helpers.GetImageFromResource("Assets/home-icon.png"), Key = "Home Pickup:", Value = "Not Marked" });
                BusAttendance.Add(new ListViewItem { Id = 1, Icon = Helpers.Helpers.GetImageFromResource("Assets/school-icon.png"), Key = "School Drop Off:", Value = "Not Marked" });
            }
            else if (AttendanceItem.HomePickStatus.Equals("3"))
            {
                BusAttendance.Add(new ListViewItem { Id = 0, Icon = Helpers.Helpers.GetImageFromResource("Assets/home-icon.png"), Key = "Home Pickup:", Value = "Not Picked" });
                BusAttendance.Add(new ListViewItem { Id = 1, Icon = Helpers.Helpers.GetImageFromResource("Assets/school-icon.png"), Key = "School Drop Off:", Value = "Not Dropped" });
            }
            else if (AttendanceItem.HomePickStatus.Equals("1"))
            {
                BusAttendance.Add(new ListViewItem { Id = 0, Icon = Helpers.Helpers.GetImageFromResource("Assets/home-icon.png"), Key = "Home Pickup:", Value = AttendanceItem.HomePickTime });
                if (string.IsNullOrEmpty(AttendanceItem.SchoolDropStatus) || AttendanceItem.SchoolDropStatus.Equals("0"))
                {
                    BusAttendance.Add(new ListViewItem { Id = 1, Icon = Helpers.Helpers.GetImageFromResource("Assets/school-icon.png"), Key = "School Drop Off:", Value = "In Bus" });
                }
                else
                {
                    // For example, SchoolDropStatus "2" shows SchoolDropTime, while "1" shows the
                    // word "Dropped".
                    string SchoolDropTime = (AttendanceItem.SchoolDropStatus.Equals("2") ? AttendanceItem.SchoolDropTime : "Dropped");
                    BusAttendance.Add(new ListViewItem { Id = 1, Icon = Helpers.Helpers.GetImageFromResource("Assets/school-icon.png"), Key = "School Drop Off:", Value = SchoolDropTime });
                }
            }

            // The afternoon rows follow the same status rules, using SchoolPickStatus and
            // HomeDropStatus.
            if (string.IsNullOrEmpty(AttendanceItem.SchoolPickStatus) || AttendanceItem.SchoolPickStatus.Equals("0"))
            {
                BusAttendance.Add(new ListViewItem { Id = 2, Icon = Helpers.Helpers.GetImageFromResource("Assets/school-icon.png"), Key = "School Pickup:", Value = "Not Marked" });
                BusAttendance.Add(new ListViewItem { Id = 3, Icon = Helpers.Helpers.GetImageFromResource("Assets/home-icon.png"), Key = "Home Drop Off:", Value = "Not Marked" });
            }
            else if (AttendanceItem.SchoolPickStatus.Equals("3"))
            {
                BusAttendance.Add(new ListViewItem { Id = 2, Icon = Helpers.Helpers.GetImageFromResource("Assets/school-icon.png"), Key = "School Pickup:", Value = "Not Picked" });
                BusAttendance.Add(new ListViewItem { Id = 3, Icon = Helpers.Helpers.GetImageFromResource("Assets/home-icon.png"), Key = "Home Drop Off:", Value = "Not Dropped" });
            }
            else if (AttendanceItem.SchoolPickStatus.Equals("1"))
            {
                BusAttendance.Add(new ListViewItem { Id = 2, Icon = Helpers.Helpers.GetImageFromResource("Assets/school-icon.png"), Key = "School Pickup:", Value = AttendanceItem.SchoolPickTime });
                if (string.IsNullOrEmpty(AttendanceItem.HomeDropStatus) || AttendanceItem.HomeDropStatus.Equals("0"))
                {
                    BusAttendance.Add(new ListViewItem { Id = 3, Icon = Helpers.Helpers.GetImageFromResource("Assets/home-icon.png"), Key = "Home Drop Off:", Value = "In Bus" });
                }
                else
                {
                    string HomeDropTime = (AttendanceItem.HomeDropStatus.Equals("2") ? AttendanceItem.HomeDropTime : "Dropped");
                    BusAttendance.Add(new ListViewItem { Id = 3, Icon = Helpers.Helpers.GetImageFromResource("Assets/home-icon.png"), Key = "Home Drop Off:", Value = HomeDropTime });
                }
            }

            return BusAttendance;
        }

        /// <summary>
        /// Opens the profile page for whichever child is active at the time of the tap.
        /// </summary>
        private async void Handle_Clicked(object sender, EventArgs e)
        {
            Analytics.TrackEvent("Clicked Child Profile Button");
            StudentProfilePage StudentProfile = new StudentProfilePage(ActiveChild);
            await Navigation.PushAsync(StudentProfile, true);
        }

        /// <summary>
        /// Finds the tapped day by matching the group's raw date against the history; with
        /// duplicate dates the first match wins. The row Id picks the leg whose location is shown.
        /// When the location check fails, the case breaks out and the alert at the end is shown
        /// instead.
        /// </summary>
        private async void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            Analytics.TrackEvent("Clicked Child Attendance History Item");
            GroupedAttendanceHistoryModel Group = e.Group as GroupedAttendanceHistoryModel;
            ListViewItem Item = e.Item as ListViewItem;
            AttendanceHistory Day = AttendanceData.AttendanceHistory.FirstOrDefault(x => x.Date == Group.UnformattedDate);
            switch (Item.Id)
            {
                case 0:
                    if (Helpers.Helpers.IsLocationAvailable(Day.HomePickLocation))
                    {
                        // Only pickup legs get the "Marked NOT " prefix for status "3"; the drop
                        // legs have no prefix.
                        string StatusType = Day.HomePickStatus.Equals("3") ? "Marked NOT " : string.Empty;
                        MapPage Map = new MapPage(Day.HomePickLocation, ActiveChild.Name, StatusType + "Picked from Home at " + Day.HomePickTime + " on " + Helpers.Helpers.GetFormattedDate(Day.Date, true), Day.HomePickStatus);
                        await Navigation.PushAsync(Map, true);
                        // Returning here skips the no-location alert below.
                        return;
                    }
                    break;
                case 1:
                    if (Helpers.Helpers.IsLocationAvailable(Day.SchoolDropLocation))
                    {
                        MapPage Map = new MapPage(Day.SchoolDropLocation, ActiveChild.Name, "Dropped to School at " + Day.SchoolDropTime + " on " + Helpers.Helpers.GetFormattedDate(Day.Date, true), Day.SchoolDropStatus);
                        await Navigation.PushAsync(Map, true);
                        return;
                    }
                    break;
                case 2:
                    if (Helpers.Helpers.IsLocationAvailable(Day.SchoolPickLocation))
                    {
                        string StatusType = Day.SchoolPickStatus.Equals("3") ? "Marked NOT " : string.Empty;
                        MapPage Map = new MapPage(Day.SchoolPickLocation, ActiveChild.Name, StatusType + "Picked from School at " + Day.SchoolPickTime + " on " + Helpers.Helpers.GetFormattedDate(Day.Date, true), Day.SchoolPickStatus);
                        await Navigation.PushAsync(Map, true);
                        return;
                    }
                    break;
                case 3:
                    if (Helpers.Helpers.IsLocationAvailable(Day.HomeDropLocation))
                    {
                        MapPage Map = new MapPage(Day.HomeDropLocation, ActiveChild.Name, "Dropped to Home at " + Day.HomeDropTime + " on " + Helpers.Helpers.GetFormattedDate(Day.Date, true), Day.HomeDropStatus);
                        await Navigation.PushAsync(Map, true);
                        return;
                    }
                    break;
            }
            // Reached when the leg's location is not available or the row Id is none of 0–3.
            await DisplayAlert(AppResources.AlertHeadingText, "No location is available. Please contact transport manager.", AppResources.OK);
        }

        /// <summary>
        /// The button's text names the view it will switch to. When it reads "History", the history
        /// view is shown and the button is relabelled "Overview", and the other way round.
        /// </summary>
        private void History_Clicked(object sender, EventArgs e)
        {
            Analytics.TrackEvent("Clicked History/Overview Toggle Button");
            ToolbarItem Toggle = sender as ToolbarItem;
            if (Toggle.Text.Equals("History"))
            {
                Toggle.Text = "Overview";
                AttendanceOverviewView.IsVisible = false;
                AttendanceHistoryView.IsVisible = true;
            }
            else
            {
                Toggle.Text = "History";
                AttendanceOverviewView.IsVisible = true;
                AttendanceHistoryView.IsVisible = false;
            }
        }
    }
}
