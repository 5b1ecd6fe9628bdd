/*
 * Shows school-transport details for one child of the stored parent profile. The constructor reads
 * the profile and the saved child index, picks the active child and calls LoadChild. LoadChild
 * fills the student header and starts GetTransportInfo, which posts the child's student id to the
 * transport_info endpoint. TransportDataService_OnDataReceive turns the reply into TransportData
 * and calls ShowData, which builds up to two grouped lists from the child's TripWay and TripType.
 * Tapping an attendant or driver row dials the matching number, found through the fixed Id values
 * set in Morning and Afternoon.
 */
using FFImageLoading.Forms;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using DrariRix.Helpers;
using DrariRix.Models;
using DrariRix.Pages.Profile;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.Statics;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Pages.Transport
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TransportInfoPage : ContentPage
    {
        /// <summary>
        /// Read once in the constructor. Its Child list is indexed by the same positions the child
        /// selector reports and the "child" storage key holds.
        /// </summary>
        readonly Models.Profile ParentProfile;
        /// <summary>
        /// Holds the latest deserialized server reply and is overwritten even when deserialization
        /// yields null. Morning, Afternoon and Handle_ItemTapped all read its TransportInfo.
        /// </summary>
        Models.Transport TransportData;
        /// <summary>
        /// The child whose data is on screen. Only the constructor and CSV_ChildSelected replace
        /// it.
        /// </summary>
        Child ActiveChild;
        /// <summary>
        /// ShowData assigns a new collection on every call instead of clearing the old one.
        /// </summary>
        ObservableCollection<GroupedTransportModel> GroupedInfo { get; set; }

        public TransportInfoPage()
        {
            Analytics.TrackEvent("Trasport Info Page Loaded.");
            InitializeComponent();

            TransportData = null;

            // The day is zero-padded to two digits, so the 5th of a month prints as "05" after the
            // short month name from GetShortMonth.
            Date.Text = $"{Helpers.Helpers.GetShortMonth(DateTime.Now.Month)} {DateTime.Now.Day.ToString("00")}, {DateTime.Now.Year}";
            ParentProfile = Helpers.Helpers.GetProfile();
            // Only the first space-separated word of the parent's name is shown. If any part of
            // the chain is null, the interpolation prints just "Welcome, ".
            Welcome.Text = $"Welcome, {ParentProfile?.Parent?.Name?.Split(' ')?.ElementAt(0)}";
            // The child selector is shown only when the profile has more than one child.
            CSMV.IsVisible = ParentProfile.Child.Count > 1;
            // The "child" key holds the index of the last chosen child, which CSV_ChildSelected
            // writes.
            int index = int.Parse(IKVStorage.Load("child"));

            // With no children, no child is loaded and no transport request is sent.
            if (ParentProfile.Child.Count > 0)
            {
                ActiveChild = ParentProfile.Child.ElementAt(index);
                LoadChild();
            }

            // Subscribed after the first load, so selection changes are handled only from here on.
            CSV.ChildSelected += CSV_ChildSelected;
        }

        /// <summary>
        /// Switches the shown child. It stops early if the same child is picked again, or if the
        /// child is not registered for transport. In both cases ActiveChild and the stored index
        /// stay unchanged.
        /// </summary>
        async void CSV_ChildSelected(int selectedIndex)
        {
            Analytics.TrackEvent("Change Active Child.");
            // This is a reference comparison against the object already held as ActiveChild.
            if (ActiveChild == ParentProfile.Child.ElementAt(selectedIndex))
                return;

            // Transport must equal "yes" ignoring case: "Yes" or "YES" pass, while null, empty or
            // "no" show the alert.
            if (string.IsNullOrEmpty(ParentProfile.Child.ElementAt(selectedIndex).Transport) || !ParentProfile.Child.ElementAt(selectedIndex).Transport.ToLower().Equals("yes"))
            {
                await DisplayAlert(AppResources.AlertHeadingText, "Transport info is available only for student using school transport. This child is not registered to use school Transport.", AppResources.OK);
                return;
            }

            // The index is saved before loading, so the page reopens on this child next time.
            IKVStorage.Save("child", selectedIndex.ToString());
            ActiveChild = ParentProfile.Child.ElementAt(selectedIndex);

            LoadChild();
        }
        /// <summary>
        /// Refreshes the header from ActiveChild, then fires a new server request on every call.
        /// </summary>
        public void LoadChild()
        {
            // The photo file name is "s" followed by the child's Image value. If no bytes come
            // back, the bundled placeholder image is used.
            byte[] ImageData = DependencyService.Get<IFileManager>().LoadBytesFromFile($"s{ActiveChild.Image}");
            StudentPhoto.Source = ImageData != null ? ImageSource.FromStream(() => new MemoryStream(ImageData)) : Helpers.Helpers.GetImageFromResource("Assets/student.png");
            StudentName.Text = DataValidators.GetValidString(ActiveChild.Name);
            StudentId.Text = DataValidators.GetValidString(ActiveChild.SchoolId);
            StudentClass.Text = ActiveChild.Class + " " + ActiveChild.Section;
            StudentSchool.Text = ActiveChild.UnitName;
            GetTransportInfo();
        }

        
        /// <summary>
        /// Declared async void, so failures are caught here and not passed to the caller. The reply
        /// is handled in the OnDataReceive handler, not in this method.
        /// </summary>
        private async void GetTransportInfo()
        {
            Analytics.TrackEvent("Getting Transport Info from server.");
            IsBusy = true;
            try
            {
                Acr.UserDialogs.UserDialogs.Instance.ShowLoading("Loading ... ");
                // A new HttpServices is created per request, so the handler is attached only to
                // this instance.
                HttpServices HttpService = new HttpServices();
                HttpService.OnDataReceive += TransportDataService_OnDataReceive;
                // The student id goes in a dictionary under the key student_id, sent with POST.
                await HttpService.GetData($"{Constant.ServiceURL}transport_info", new Dictionary<string, string>() { { "student_id", ActiveChild.StudentId } }, System.Net.Http.HttpMethod.Post);
            }
            catch (Exception x)
            {
                await DisplayAlert(AppResources.AlertHeadingText, "Unable to get transport info data. Try again later.", AppResources.OK);
                Crashes.TrackError(x, Helpers.Helpers.GetCrashInfoDictionary("GetTransportInfo()", "Transport Info download got failed on Service Request.", x.Message, "TransportInfoPage"));
            }
            finally
            {
                // Both this finally block and the response handler clear IsBusy and hide the
                // loading dialog, so the overlay is removed on either path.
                IsBusy = false;
                Acr.UserDialogs.UserDialogs.Instance.HideLoading();
            }
        }
        /// <summary>
        /// Checks the reply in three steps: null or failed status, then a null body, then a null
        /// deserialized result. Each failure shows the same alert and returns before ShowData runs.
        /// </summary>
        private async void TransportDataService_OnDataReceive(HttpServices sender, System.Net.Http.HttpResponseMessage response, string message)
        {
            try
            {
                if (response == null || !response.IsSuccessStatusCode)
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to get transport info data. Try again later.", AppResources.OK);
                    return;
                }

                var DataReceived = await response.Content.ReadAsStringAsync();

                if (DataReceived == null)
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to get transport info data. Try again later.", AppResources.OK);
                    return;
                }

                // Stored before the null check, so a null result also replaces earlier data.
                TransportData = JsonConvert.DeserializeObject<Models.Transport>(DataReceived);

                if (TransportData == null)
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to get transport info data. Try again later.", AppResources.OK);
                    return;
                }

                ShowData();
            }
            catch (Exception x)
            {
                Crashes.TrackError(x, Helpers.Helpers.GetCrashInfoDictionary("TransportDataService_OnDataReceive()", "Transport Info Download got failed on Service Response.", x.Message, "TransportInfoPage"));
                await DisplayAlert(AppResources.AlertHeadingText, "Unable to get transport info data. Try again later.", AppResources.OK);
            }
            finally
            {
                IsBusy = false;
                Acr.UserDialogs.UserDialogs.Instance.HideLoading();
            }
        }
        /// <summary>
        /// Picks the groups to show. TripWay 1 with "hometoschool" shows only Morning, TripWay 1
        /// with "schooltohome" shows only Afternoon, and TripWay 2 shows both. Any other
        /// combination binds an empty list. For example, TripWay 2 yields two groups: five morning
        /// rows and four afternoon rows.
        /// </summary>
        private void ShowData()
        {
            Analytics.TrackEvent("Displaying Transport Info.");

            GroupedInfo = new ObservableCollection<GroupedTransportModel>();

            // TripType is lowercased first, so "HomeToSchool" also matches.
            if (ActiveChild.TripWay == 1 && ActiveChild.TripType.ToLower().Equals("hometoschool"))
            {
                GroupedInfo.Add(Morning());
                Analytics.TrackEvent("Showing Home to School Transport Info Only");
            }

            if (ActiveChild.TripWay == 1 && ActiveChild.TripType.ToLower().Equals("schooltohome"))
            {
                GroupedInfo.Add(Afternoon());
                Analytics.TrackEvent("Showing School to Home Transport Info Only");
            }

            if (ActiveChild.TripWay == 2)
            {
                GroupedInfo.Add(Morning());
                GroupedInfo.Add(Afternoon());
                Analytics.TrackEvent("Showing both ways Transport Info");
            }

            TransportInfoView.ItemsSource = GroupedInfo;
        }


        /// <summary>
        /// Builds the morning group with rows Id 0 to 4. Handle_ItemTapped relies on Id 3 for the
        /// attendant and Id 4 for the driver. Only those two rows have Visibility set to true.
        /// </summary>
        GroupedTransportModel Morning()
        {
            GroupedTransportModel morningInfo = new GroupedTransportModel
            {
                Heading = "Home to School",
                Image = Helpers.Helpers.GetImageFromResource("Assets/to_school_way.png")
            };

            morningInfo.Add(new ListViewItem { Id = 0, Icon = Helpers.Helpers.GetImageFromResource("Assets/stime-icon.png"), Key = "Schedule Pickup Time:", Value = Helpers.Helpers.GetFormattedTime(ActiveChild.ScheduledTime), Visibility = false });
            morningInfo.Add(new ListViewItem { Id = 1, Icon = Helpers.Helpers.GetImageFromResource("Assets/track-icon.png"), Key = "Route #:", Value = DataValidators.GetValidString(TransportData.TransportInfo.MorningRouteNumber), Visibility = false });
            morningInfo.Add(new ListViewItem { Id = 2, Icon = Helpers.Helpers.GetImageFromResource("Assets/bus-icon.png"), Key = "Bus #:", Value = DataValidators.GetValidString(TransportData.TransportInfo.MorningVehicleNumber), Visibility = false });
            // Only the first word of the name is kept, so "Ann Lee" becomes "Ann". A null name is
            // passed on to GetValidString as null.
            morningInfo.Add(new ListViewItem { Id = 3, Icon = Helpers.Helpers.GetImageFromResource("Assets/attendant-icon.png"), Key = "Attenant:", Value = DataValidators.GetValidString(TransportData.TransportInfo.MorningAttendantName?.Split(' ')?.ElementAt(0)), Visibility = true });
            morningInfo.Add(new ListViewItem { Id = 4, Icon = Helpers.Helpers.GetImageFromResource("Assets/driver-icon.png"), Key = "Driver:", Value = DataValidators.GetValidString(TransportData.TransportInfo.MorningDriverName?.Split(' ')?.ElementAt(0)), Visibility = true });

            return morningInfo;
        }
        /// <summary>
        /// Builds the afternoon group with rows Id 5 to 8 and has no schedule row.
        /// Handle_ItemTapped uses Id 7 and Id 8.
        /// </summary>
        GroupedTransportModel Afternoon()
        {
            GroupedTransportModel afternoonInfo = new GroupedTransportModel
            {
                Heading = "School to Home",
                Image = Helpers.Helpers.GetImageFromResource("Assets/to_home_way.png")
            };

            afternoonInfo.Add(new ListViewItem { Id = 5, Icon = Helpers.Helpers.GetImageFromResource("Assets/track-icon.png"), Key = "Route #:", Value = DataValidators.GetValidString(TransportData.TransportInfo.AfternoonRouteNumber), Visibility = false });
            afternoonInfo.Add(new ListViewItem { Id = 6, Icon = Helpers.Helpers.GetImageFromResource("Assets/bus-icon.png"), Key = "Bus #:", Value = DataValidators.GetValidString(TransportData.TransportInfo.AfternoonVehicleNumber), Visibility = false });
            afternoonInfo.Add(new ListViewItem { Id = 7, Icon = Helpers.Helpers.GetImageFromResource("Assets/attendant-icon.png"), Key = "Attenant:", Value = DataValidators.GetValidString(TransportData.TransportInfo.AfternoonAttendantName?.Split(' ')?.ElementAt(0)), Visibility = true });
            afternoonInfo.Add(new ListViewItem { Id = 8, Icon = Helpers.Helpers.GetImageFromResource("Assets/driver-icon.png"), Key = "Driver:", Value = DataValidators.GetValidString(TransportData.TransportInfo.AfternoonDriverName?.Split(' ')?.ElementAt(0)), Visibility = true });

            return afternoonInfo;
        }

        /// <summary>
        /// Dials by row Id: 3 and 4 use the morning attendant and driver numbers, 7 and 8 the
        /// afternoon ones. Every other Id does nothing. Each number is prefixed with "+" before
        /// MakeCall.
        /// </summary>
        void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var item = e.Item as ListViewItem;
            Analytics.TrackEvent("Trasport Info Tapped.");
            if (item.Id.Equals(3))
            {
                Helpers.Helpers.MakeCall($"+{TransportData.TransportInfo.MorningAttendantNumber}");
                return;
            }
            if (item.Id.Equals(4))
            {
                Helpers.Helpers.MakeCall($"+{TransportData.TransportInfo.MorningDriverNumber}");
                return;
            }
            if (item.Id.Equals(7))
            {
                Helpers.Helpers.MakeCall($"+{TransportData.TransportInfo.AfternoonAttendantNumber}");
                return;
            }
            if (item.Id.Equals(8))
            {
                Helpers.Helpers.MakeCall($"+{TransportData.TransportInfo.AfternoonDriverNumber}");
                return;
            }
        }

        /// <summary>
        /// Pushes the profile page for the child currently shown onto the navigation stack.
        /// </summary>
        async void Handle_Clicked(object sender, EventArgs e)
        {
            Analytics.TrackEvent("Clicked Child Profile Button");
            StudentProfilePage studentProfilePage = new StudentProfilePage(ActiveChild);
            await Navigation.PushAsync(studentProfilePage);
        }
    }
}
