/*
 * Shows the signed-in parent's greeting, the selected child's profile card and that child's school
 * noticeboard as all-day events in a calendar. The constructor reads the stored profile and the
 * stored child index, then LoadChild fills the card and calls GetNoticeboard. GetNoticeboard posts
 * the child's unit id, and the reply comes back through the OnDataReceive event handler.
 * OnDataReceive turns each notice into a calendar event. Choosing another child in the switcher
 * saves its index and runs the same load chain again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Acr.UserDialogs;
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
using Syncfusion.SfCalendar.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Pages.Noticeboard
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NoticeboardPage : ContentPage
    {
        /// <summary>
        /// The child whose card and noticeboard are on screen. It stays null if the profile has no
        /// children, and it is replaced when the switcher raises ChildSelected.
        /// </summary>
        private Child ActiveChild;
        private readonly Models.Profile ParentProfile;

        /// <summary>
        /// A single collection that is reused: each successful response clears and refills it, and
        /// it is then handed to CalendarView as its data source.
        /// </summary>
        public CalendarEventCollection CalendarInlineEvents
        {
            get; set;
        } = new CalendarEventCollection();

        public NoticeboardPage()
        {
            InitializeComponent();

            // The day is formatted with two digits, so the 5th shows as "05", between the short
            // month name and the year.
            Date.Text = $"{Helpers.Helpers.GetShortMonth(DateTime.Now.Month)} {DateTime.Now.Day:00}, {DateTime.Now.Year}";
            ParentProfile = Helpers.Helpers.GetProfile();

            // Only the first space-separated word of the parent's name is shown. If any link in
            // the null-conditional chain is null, the greeting ends after "Welcome, ".
            Welcome.Text = $"Welcome, {ParentProfile?.Parent?.Name?.Split(' ')?.ElementAt(0)}";

            // The child switcher is only shown when there is more than one child to pick from.
            CSMV.IsVisible = ParentProfile.Child.Count > 1;

            // Reads the index that CSV_ChildSelected saves under the "child" key, so the last
            // chosen child is restored when the page is built again.
            int activeChildIndex = int.Parse(IKVStorage.Load("child"));

            // With no children, ActiveChild stays null and nothing is loaded.
            if (ParentProfile.Child.Count > 0)
            {
                ActiveChild = ParentProfile.Child.ElementAt(activeChildIndex);

                LoadChild();
            }

            CSV.ChildSelected += CSV_ChildSelected;
        }

        private async void ImageButton_Clicked(object sender, EventArgs e)
        {
            Analytics.TrackEvent("Clicked Child Profile Button");
            var studentInfo = new StudentProfilePage(ActiveChild);
            await Navigation.PushAsync(studentInfo);
        }

        /// <summary>
        /// Picking the child that is already active returns early, so the data is not loaded twice.
        /// Any other pick saves the new index before the reload.
        /// </summary>
        private void CSV_ChildSelected(int selectedIndex)
        {
            Analytics.TrackEvent("Change Active Child.");
            if (ActiveChild == ParentProfile.Child.ElementAt(selectedIndex))
            {
                return;
            }

            IKVStorage.Save("child", selectedIndex.ToString());
            ActiveChild = ParentProfile.Child.ElementAt(selectedIndex);

            LoadChild();
        }

        public void LoadChild()
        {
            // The photo file name is "s" followed by the child's Image value. If no bytes come
            // back, the bundled student.png is used instead. The stream factory builds a new
            // MemoryStream each time the image source reads it.
            byte[] ImageData = DependencyService.Get<IFileManager>().LoadBytesFromFile("s" + ActiveChild.Image);
            StudentPhoto.Source = ImageData != null ? ImageSource.FromStream(() => new MemoryStream(ImageData)) : Helpers.Helpers.GetImageFromResource("Assets/student.png");

            StudentName.Text = ActiveChild.Name.GetValidString();
            StudentId.Text = ActiveChild.SchoolId.GetValidString();
            StudentClass.Text = ActiveChild.Class + " " + ActiveChild.Section;
            StudentSchool.Text = ActiveChild.UnitName;

            // Every child change ends here, so the calendar is refreshed for the new child's unit.
            GetNoticeboard();
        }


        /// <summary>
        /// The result is not returned from the awaited call; it arrives in OnDataReceive, which is
        /// attached to a new HttpServices instance on each call. Exceptions thrown while sending
        /// are logged and shown as an alert.
        /// </summary>
        private async void GetNoticeboard()
        {
            try
            {
                Analytics.TrackEvent("Viewing Noticeboard.");
                IsBusy = true;
                UserDialogs.Instance.ShowLoading("Loading ...", MaskType.Black);

                // Creating the object to call your service,
                HttpServices service = new HttpServices();

                //Attach the event handler on service Recieve
                service.OnDataReceive += OnDataReceive;

                var data = new Dictionary<string, string>
                {
                    { "unit_id", ActiveChild.UnitId }
                };

                await service.GetData(Constant.ServiceURL + "school_noticeboard", data, HttpMethod.Post);

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("GetNoticeboard()", "Saving settings got failed on Service Request", ex.Message, "NoticeboardPage"));

                await DisplayAlert(AppResources.AlertHeadingText, "Unable to get noticeboard data. Please try again later.", AppResources.OK);
            }
            finally
            {
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Checks are made in order: the response, the body, the deserialized object, and a
        /// "success" status compared case-insensitively. The first check that fails shows the
        /// shared alert and returns before the existing events are cleared.
        /// </summary>
        private async void OnDataReceive(HttpServices sender, System.Net.Http.HttpResponseMessage response, string message)
        {
            try
            {
                if (response == null || !response.IsSuccessStatusCode)
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to get noticeboard data. Please try again later.", AppResources.OK);
                    return;
                }

                var stringServerResponse = await response.Content.ReadAsStringAsync();

                if (stringServerResponse == null)
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to get noticeboard data. Please try again later.", AppResources.OK);
                    return;
                }

                Models.Noticeboard noticeboard = JsonConvert.DeserializeObject<Models.Noticeboard>(stringServerResponse);

                if (noticeboard == null)
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to get noticeboard data. Please try again later.", AppResources.OK);
                    return;
                }

                if (!noticeboard.Status.ToLower().Equals("success"))
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to get noticeboard data. Please try again later.", AppResources.OK);
                    return;
                }

                // Clearing first keeps the previous child's notices out of the calendar.
                CalendarInlineEvents.Clear();

                foreach (Notice notice in noticeboard.Notices)
                {
                    // Dates must match yyyy-MM-dd exactly; any other format throws, which sends
                    // control to the catch block and skips the DataSource assignment. A lowercased
                    // type of "holidays" is shown in green, and every other type uses
                    // Palette.AltTheme.
                    CalendarInlineEvent calendarEvent = new CalendarInlineEvent
                    {
                        StartTime = DateTime.ParseExact(notice.StartDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        EndTime = DateTime.ParseExact(notice.EndDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        Subject = notice.Title,
                        IsAllDay = true,
                        Color = notice.Type.ToLower() == "holidays" ? Color.Green : Palette.AltTheme
                    };

                    CalendarInlineEvents.Add(calendarEvent);
                }

                CalendarView.DataSource = CalendarInlineEvents;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("NoticeboardService.OnDataReceive()", "Loading noticeboard got failed on service Response", ex.Message, "NoticeboardPage"));

                await DisplayAlert(AppResources.AlertHeadingText, "Unable to get noticeboard data. Please try again later.", AppResources.OK);
            }
            finally
            {
                // Runs on every path, including the early returns, so the busy flag and the
                // loading overlay are always cleared.
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }
    }
}
