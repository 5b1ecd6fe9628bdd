/*
 * Fills the dashboard's child information panel from ActiveChild. It loads the map, hides four
 * labels, reads the student photo once, then fills the text fields, sets bus and campus attendance
 * and fades the panel in. Any exception is reported to crash tracking rather than thrown. Being
 * async void, callers cannot await it.
 */
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using DrariRix.Helpers;
using DrariRix.Models;
using DrariRix.Services;
using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Xaml;

namespace DrariRix.Pages.Dashboard
{
    public partial class DashboardPage : ContentPage
    {
        private async void LoadChild()
        {
            try
            {
                Analytics.TrackEvent("Loading Selected Child Info.", null);
                LoadMap();
                HPL.IsVisible = false;
                HDL.IsVisible = false;
                SPL.IsVisible = false;
                SDL.IsVisible = false;
                // IsImageLoaded keeps the photo from being re-read on later calls, which keep the
                // existing source.
                if (!IsImageLoaded)
                {
                    // The file name is "s" prefixed to ActiveChild.Image. Null data falls back to
                    // the bundled student image.
                    byte[] ImageData = DependencyService.Get<IFileManager>().LoadBytesFromFile("s" + ActiveChild.Image);
                    // The factory lambda builds a fresh MemoryStream each time the source is read.
                    StudentPhoto.Source = ImageData != null ? ImageSource.FromStream(
                                                () => new MemoryStream(ImageData)
                                                ) : Helpers.Helpers.GetImageFromResource("Assets/student.png");
                    IsImageLoaded = true;
                }
                StudentName.Text = ActiveChild.Name.GetValidString();
                StudentId.Text = ActiveChild.SchoolId.GetValidString();
                StudentClass.Text = ActiveChild.Class + " " + ActiveChild.Section;
                StudentSchool.Text = ActiveChild.UnitName;
                // The day is zero-padded, so day 5 prints as "05".
                Date.Text = $"{Helpers.Helpers.GetShortMonth(DateTime.Now.Month)} {DateTime.Now.Day:00}, {DateTime.Now.Year}";
                STime.Text = Helpers.Helpers.GetFormattedTime(ActiveChild.ScheduledTime);
                // Only the first word is kept, so "A B" shows "A". A null name reaches
                // GetValidString as null.
                DriverName.Text = (ActiveChild.DriverName?.Split(' ')?.ElementAt(0)).GetValidString();
                AttendantName.Text = (ActiveChild.AttendantName?.Split(' ')?.ElementAt(0)).GetValidString();
                BusNo.Text = ActiveChild.VehicleNumber.GetValidString();
                RouteNo.Text = ActiveChild.RouteNumber.GetValidString();
                // A TripWay of 2 gives "Two Way". Every other value gives "One Way".
                TransportMode.Text = (ActiveChild.TripWay.Equals(2) ? "Two Way" : "One Way").GetValidString();
                ETA.Text = Helpers.Helpers.GetFormattedTime(ActiveChild.ETA);
                SetBusAttendance();
                // The match is case-insensitive, so "Yes" also shows the view. A null ICEEC throws
                // and lands in the catch.
                CampusAttendanceView.IsVisible = ActiveChild.ICEEC.ToLower().Equals("yes");
                SetCampusAttendance();
                await InformationView.FadeTo(1, 150, Easing.Linear);
            }
            catch (Exception e)
            {
                // The report is tagged with the method name, a description, the exception message
                // and the page name.
                Crashes.TrackError(e, Helpers.Helpers.GetCrashInfoDictionary("LoadChild()", "Loading Selected Child Info got failed.", e.Message, nameof(DashboardPage)));
            }
        }
    }
}
