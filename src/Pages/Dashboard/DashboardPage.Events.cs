/*
 * Runs the dashboard page: it shows the stored profile for one selected child and keeps that data
 * fresh while the page is visible. On each appearance it reads the stored user record and calls
 * RegisterDeviceToReceiveNotifications when a device token is known. It then draws the dashboard
 * from the stored profile, requests a fresh profile, and starts two repeating timers. Each profile
 * response is cached, redrawn through LoadDashboard, and triggers image downloads on a new day.
 * ActiveChild, with its list index stored under "child", drives the attendance labels, the
 * location buttons that open MapPage and the track-bus checks. The flags IsHideLoader,
 * IsKeepPollingData and PollingRound are shared between the page events, the timer callbacks and
 * the async response handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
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
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Forms.Xaml;
using static DrariRix.Views.ChildSelectView;

namespace DrariRix.Pages.Dashboard
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DashboardPage : ContentPage
    {
        /******************************************************
         * Initializing Variables
         ******************************************************/
        Child ActiveChild;
        /// <summary>
        /// Read from storage key "user" on each appearance; its ParentId and Login are the body of
        /// every profile request, so it must be set before LoadUserProfile runs.
        /// </summary>
        Models.SignUp UserData;
        /// <summary>
        /// Replaced by Helpers.GetProfile on every LoadDashboard call; its Child list is indexed by
        /// the stored "child" index and by the selector's index.
        /// </summary>
        Models.Profile ParentProfile;

        /// <summary>
        /// Both timer callbacks check and return this flag, so setting it to false stops them at
        /// their next tick rather than at once.
        /// </summary>
        bool IsKeepPollingData = true;
        /// <summary>
        /// Each StartPolling call raises this counter, and the callbacks compare it with the value
        /// they captured. For example, appear (round 1), disappear and appear again (round 2)
        /// before a tick: the flag is true again, but the round-1 timers see 1 != 2 and stop, so
        /// only one pair of timers stays alive.
        /// </summary>
        int PollingRound;
        /// <summary>
        /// Both are reset to false on each appearance, and IsImageLoaded is also reset when the
        /// child changes.
        /// </summary>
        bool IsInitialized = false;
        bool IsImageLoaded = false;
        /// <summary>
        /// Starts true, so the first appearance shows the loader. Whichever request finally block
        /// runs first hides it and sets the flag to false. Each later appearance sets it back to
        /// true after the check, so the loader is shown again only when the previous hide never
        /// happened.
        /// </summary>
        bool IsHideLoader = true;

        Pin BusPin;
        double PreviousLatitude;
        double PreviousLongitude;
        double Latitude;
        double Longitude;
        string Location;
        /// <summary>
        /// A StudentStatus of "error" (in any case) here stops the track button from opening the
        /// live map.
        /// </summary>
        TrackBus busData;

        /******************************************************
         * Constructor and Page Events
         ******************************************************/
        public DashboardPage()
        {
            InitializeComponent();

            // All six controls share one handler, which branches on the sender's StyleId, so each
            // control's StyleId must match one of the strings checked there.
            HPL.Clicked += ImageButton_Clicked;
            SDL.Clicked += ImageButton_Clicked;
            SPL.Clicked += ImageButton_Clicked;
            HDL.Clicked += ImageButton_Clicked;
            AC.Clicked += ImageButton_Clicked;
            DC.Clicked += ImageButton_Clicked;

            // Runs first so that App.UserLocation is assigned on every path, with an empty Details
            // object when the cache is missing or can't be read.
            GetUserLocationFromCache();

            NavigationPage.SetBackButtonTitle(this, "Back");
            // Not awaited, so the constructor continues while MainView's opacity animates to 1
            // over 750 ms.
            MainView.FadeTo(1, 750);

            // The selector reports a list index into ParentProfile.Child.
            CSV.ChildSelected += CSV_ChildSelected;
        }

        //Polls while the page is shown; each appearing starts a new round, and the rounds before it stop.
        private void StartPolling()
        {
            // The pre-increment gives this round a value that differs from every earlier round's
            // captured value.
            int round = ++PollingRound;

            // Device.StartTimer repeats the callback on the UI thread for as long as it returns
            // true. This 10-second timer refreshes the profile and requests the user's location.
            Device.StartTimer(TimeSpan.FromSeconds(10), () =>
            {
                if (round != PollingRound || !IsKeepPollingData)
                    return false;

                LoadUserProfile();

                // The location request repeats every tick until the profile check has run, and
                // stops once App.IsUserLocationCheckDone is true.
                if (App.IsProfileUpdateCheckDone && !App.IsUserLocationCheckDone)
                {
                    LoadUserLocation();
                }

                return IsKeepPollingData;
            });

            // A faster 3-second loop that only calls StartTracking, under the same round and flag
            // checks.
            Device.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                if (round != PollingRound || !IsKeepPollingData)
                    return false;

                StartTracking();
                return IsKeepPollingData;
            });
        }

        private void GetUserLocationFromCache()
        {
            try
            {
                // Empty or missing cache data falls back to a fresh object with an empty Details,
                // so callers can read Details without a null check.
                if (!string.IsNullOrEmpty(IKVStorage.Load("user_notify_location")))
                {
                    App.UserLocation = JsonConvert.DeserializeObject<UserLocation>(IKVStorage.Load("user_notify_location"));
                }
                else
                {
                    App.UserLocation = new UserLocation { Details = new Data() };
                }
            }
            catch
            {
                // A parse failure is treated the same as missing data.
                App.UserLocation = new UserLocation { Details = new Data() };
            }
        }

        private async void CSV_ChildSelected(int selectedIndex)
        {
            Analytics.TrackEvent("Change Active Child.");

            // Picking the child that is already active returns before anything is saved, dimmed or
            // reloaded.
            if (ActiveChild == ParentProfile.Child.ElementAt(selectedIndex))
            {
                return;
            }

            // LoadDashboard reads the active child from this key, so saving it keeps the choice
            // after every profile refresh.
            IKVStorage.Save("child", selectedIndex.ToString());

            IsImageLoaded = false;

            // Awaited so the dimming finishes before the new child's data is loaded.
            await InformationView.FadeTo(0.2, 150);

            ActiveChild = ParentProfile.Child.ElementAt(selectedIndex);
            LoadChild();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            Analytics.TrackEvent("Dashboard Page Loaded.");

            // The flag is set before StartPolling so that the new timers don't quit on their first
            // tick after an earlier OnDisappearing.
            IsKeepPollingData = true;
            StartPolling();
            IsInitialized = false;
            IsImageLoaded = false;

            // Must come before LoadUserProfile below, which reads UserData.ParentId and
            // UserData.Login.
            UserData = JsonConvert.DeserializeObject<Models.SignUp>(IKVStorage.Load("user"));

            if (string.IsNullOrEmpty(App.DeviceToken))
            {
                // Falls back to the stored token when App holds none in memory.
                App.DeviceToken = IKVStorage.Load("token");
            }
            
            if (!string.IsNullOrEmpty(App.DeviceToken))
            {
                RegisterDeviceToReceiveNotifications();
            }

            if (IsHideLoader)
            {
                UserDialogs.Instance.ShowLoading("Updating Data ...");
            }

            IsHideLoader = true;

            // The stored profile is drawn at once, and LoadUserProfile then fetches a fresh one
            // that redraws the page when it arrives.
            LoadDashboard();
            LoadUserProfile();
        }

        protected override void OnDisappearing()
        {
            Analytics.TrackEvent("Dashboard Page Unloaded");

            // Only stops the timers; a request already in flight still completes, and its handler
            // can still redraw the page.
            IsKeepPollingData = false;
            base.OnDisappearing();
        }

        /******************************************************
         * Events Handler
         ******************************************************/
        private void LoadDashboard()
        {
            Analytics.TrackEvent("Displaying Dashboard");

            Title = Helpers.Helpers.GreetUser();
            ParentProfile = Helpers.Helpers.GetProfile();

            // The child selector is shown only for more than one child.
            CSMV.IsVisible = ParentProfile.Child.Count > 1;
            // Uses the first space-separated word of the parent's name, so the name "A B" gives
            // "Welcome, A".
            Welcome.Text = "Welcome, " + ParentProfile?.Parent?.Name?.Split(' ').ElementAt(0) ?? string.Empty;

            if (ParentProfile.Child.Count > 0)
            {
                // The stored index must parse and lie inside the Child list; with two children,
                // the stored value "1" selects the second one.
                int activeChildIndex = int.Parse(IKVStorage.Load("child"));
                ActiveChild = ParentProfile.Child.ElementAt(activeChildIndex);
                LoadChild();
            }
        }

        private void SetCampusAttendance()
        {
            // Shows "time (gate)" only when both values are present and the time isn't "00:00:00".
            // For example, a check-in of "07:45:10" at gate "G1" gives "07:45:10 (G1)"; anything
            // else gives "N/A".
            if (string.IsNullOrEmpty(ActiveChild.CampusCheckIn) || string.IsNullOrEmpty(ActiveChild.CheckInGate) || ActiveChild.CampusCheckIn.Equals("00:00:00"))
            {
                GateIn.Text = "N/A";
            }
            else
            {
                GateIn.Text = ActiveChild.CampusCheckIn + " (" + ActiveChild.CheckInGate + ")";
            } 

            if (string.IsNullOrEmpty(ActiveChild.CampusCheckOut) || string.IsNullOrEmpty(ActiveChild.CheckOutGate) || ActiveChild.CampusCheckOut.Equals("00:00:00"))
            {
                GateOut.Text = "N/A";
            }
            else
            {
                GateOut.Text = ActiveChild.CampusCheckOut + " (" + ActiveChild.CheckOutGate + ")";
            }
        }

        private void SetBusAttendance()
        {
            // The morning and afternoon blocks follow the same rules. An empty status or "0" gives
            // "Not Marked" on both labels, and "3" gives the not-picked and not-dropped texts.
            // Status "1" shows the pick time, with the drop text set by the drop status. Any other
            // pick status leaves both labels untouched.
            if (string.IsNullOrEmpty(ActiveChild.MorningPickStatus) || ActiveChild.MorningPickStatus.Equals("0"))
            {
                HPT.Text = "Not Marked";
                SDT.Text = "Not Marked";
            }
            else if (ActiveChild.MorningPickStatus.Equals("3"))
            {
                HPT.Text = "Not Picked";
                SDT.Text = "Not Dropped";
                HPL.IsVisible = true;
            }
            else if (ActiveChild.MorningPickStatus.Equals("1"))
            {
                HPL.IsVisible = true;
                HPT.Text = ActiveChild.MorningPickTime;

                if (string.IsNullOrEmpty(ActiveChild.MorningDropStatus) || ActiveChild.MorningDropStatus.Equals("0"))
                {
                    SDT.Text = "In Bus";
                }
                else
                {
                    // A drop status of "2" shows the drop time and its location button. Any other
                    // non-zero value shows "Dropped" and hides the button.
                    SDL.IsVisible = ActiveChild.MorningDropStatus.Equals("2");
                    SDT.Text = ActiveChild.MorningDropStatus.Equals("2") ? ActiveChild.MorningDropTime : "Dropped";
                }
            }

            if (string.IsNullOrEmpty(ActiveChild.AfternoonPickStatus) || ActiveChild.AfternoonPickStatus.Equals("0"))
            {
                SPT.Text = "Not Marked";
                HDT.Text = "Not Marked";
            }
            else if (ActiveChild.AfternoonPickStatus.Equals("3"))
            {
                SPT.Text = "Not Picked";
                HDT.Text = "Not Dropped";
                SPL.IsVisible = true;
            }
            else if (ActiveChild.AfternoonPickStatus.Equals("1"))
            {
                SPT.Text = ActiveChild.AfternoonPickTime;
                SPL.IsVisible = true;

                if (string.IsNullOrEmpty(ActiveChild.AfternoonDropStatus) || ActiveChild.AfternoonDropStatus.Equals("0"))
                {
                    HDT.Text = "In Bus";
                }
                else
                {
                    // Same drop rules as the morning block, applied to HDL and HDT.
                    HDL.IsVisible = ActiveChild.AfternoonDropStatus.Equals("2");
                    HDT.Text = ActiveChild.AfternoonDropStatus.Equals("2") ? ActiveChild.AfternoonDropTime : "Dropped";
                }
            }
        }

        private async void ImageButton_Clicked(object sender, EventArgs e)
        {
            // The dispatch relies on StyleId; each branch returns, so at most one action runs per
            // click.
            ImageButton button = sender as ImageButton;

            if (button.StyleId.Equals("AC"))
            {
                if (string.IsNullOrEmpty(ActiveChild.AttendantContact))
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "No contact number is available for this bus attendant.", AppResources.OK);
                    return;
                }

                // A "+" is put in front of the stored number, so contacts are expected to be
                // stored without it.
                Helpers.Helpers.MakeCall("+" + ActiveChild.AttendantContact);
                return;
            }

            if (button.StyleId.Equals("DC"))
            {
                if (string.IsNullOrEmpty(ActiveChild.DriverContact))
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "No contact number is available for this bus driver.", AppResources.OK);
                    return;
                }

                Helpers.Helpers.MakeCall("+" + ActiveChild.DriverContact);
                return;
            }

            if (button.StyleId.Equals("HPL"))
            {
                Analytics.TrackEvent("Clicked Home Pick Location Button");

                if (!Helpers.Helpers.IsLocationAvailable(ActiveChild.HomePickLocation))
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "No location is available at this moment. Please contact transport manager.", AppResources.OK);
                    return;
                }

                // A pick status of "3" makes the caption read "Marked NOT Picked from Home at
                // <time>". Otherwise the caption is the plain pick text.
                var status = ActiveChild.MorningPickStatus.Equals("3") ? "Marked NOT " : string.Empty;

                MapPage mapPage = new MapPage(ActiveChild.HomePickLocation, ActiveChild.Name, status + "Picked from Home at " + ActiveChild.MorningPickTime, ActiveChild.MorningPickStatus);
                await Navigation.PushAsync(mapPage);

                return;
            }

            if (button.StyleId.Equals("SDL"))
            {
                Analytics.TrackEvent("Clicked School Dropped Location Button");

                if (!Helpers.Helpers.IsLocationAvailable(ActiveChild.SchoolDropLocation))
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "No location is available at this moment. Please contact transport manager.", AppResources.OK);
                    return;
                }

                // This overload takes the location, the child's name, a caption and the status,
                // and shows one stored point.
                MapPage mapPage = new MapPage(ActiveChild.SchoolDropLocation, ActiveChild.Name, "Dropped in School at " + ActiveChild.MorningDropTime, ActiveChild.MorningDropStatus);
                await Navigation.PushAsync(mapPage);
                return;
            }

            if (button.StyleId.Equals("SPL"))
            {
                Analytics.TrackEvent("Clicked School Picked Location Button");

                if (!Helpers.Helpers.IsLocationAvailable(ActiveChild.SchoolPickLocation))
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "No location is available at this moment. Please contact transport manager.", AppResources.OK);
                    return;
                }

                var status = ActiveChild.AfternoonPickStatus.Equals("3") ? "Marked NOT " : string.Empty;

                MapPage mapPage = new MapPage(ActiveChild.SchoolPickLocation, ActiveChild.Name, status + "Picked from School at " + ActiveChild.AfternoonPickTime, ActiveChild.AfternoonPickStatus);
                await Navigation.PushAsync(mapPage);
                return;
            }

            if (button.StyleId.Equals("HDL"))
            {
                Analytics.TrackEvent("Clicked Home Dropped Location Button");

                if (!Helpers.Helpers.IsLocationAvailable(ActiveChild.HomeDropLocation))
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "No location is available at this moment. Please contact transport manager.", AppResources.OK);
                    return;
                }

                MapPage mapPage = new MapPage(ActiveChild.HomeDropLocation, ActiveChild.Name, "Dropped to Home at " + ActiveChild.AfternoonDropTime, ActiveChild.AfternoonDropStatus);
                await Navigation.PushAsync(mapPage);
                return;
            }

            // Opens the profile page for the active child.
            if (button.StyleId.Equals("InfoBtn"))
            {
                Analytics.TrackEvent("Clicked Child Profile Button");

                StudentProfilePage studentProfile = new StudentProfilePage(ActiveChild);
                await Navigation.PushAsync(studentProfile);
                return;
            }
        }

        private async void TrackChildBtn_Clicked(object sender, EventArgs e)
        {
            Analytics.TrackEvent("Track Bus Button Clicked.");

            // Transport must equal "yes", ignoring case; an empty value also blocks tracking.
            if (string.IsNullOrEmpty(ActiveChild.Transport) || !ActiveChild.Transport.ToLower().Equals("yes"))
            {
                await DisplayAlert(AppResources.AlertHeadingText, "This child is not registered to use school Transport.", AppResources.OK);
                return;
            }

            if (string.IsNullOrEmpty(ActiveChild.Mode))
            {
                await DisplayAlert("Tracking not available", "Either this child is not registered for the particular trip or bus is not live at the moment.", AppResources.OK);
                return;
            }

            // Only "hometoschool" and "schooltohome" (ignoring case) are checked against the
            // statuses. For example, Mode "HomeToSchool" with MorningDropStatus "2" is blocked,
            // and any other Mode value goes straight to the map.
            if (ActiveChild.Mode.ToLower().Equals("hometoschool"))
            {
                if (busData?.StudentStatus?.ToLower() == "error" || ActiveChild.MorningDropStatus == "2" || ActiveChild.MorningPickStatus == "3" || ActiveChild.MorningDropStatus == "5")
                {
                    await DisplayAlert("Tracking not available", "This child is either not picked up or already dropped off by the bus.", AppResources.OK);
                    return;
                }
            }

            if (ActiveChild.Mode.ToLower().Equals("schooltohome"))
            {
                if (busData?.StudentStatus?.ToLower() == "error" || ActiveChild.AfternoonDropStatus == "2" || ActiveChild.AfternoonPickStatus == "3" || ActiveChild.AfternoonDropStatus == "5")
                {
                    await DisplayAlert("Tracking not available", "This child is either not picked up or already dropped off by the bus.", AppResources.OK);
                    return;
                }
            }

            // This three-argument overload opens the live map by student id and trip mode, unlike
            // the single-point overload used above.
            MapPage mapPage = new MapPage(ActiveChild.Name, ActiveChild.StudentId, ActiveChild.Mode);
            await Navigation.PushAsync(mapPage);
        }

        /******************************************************
         * Loading User Location
         ******************************************************/
        private async void LoadUserProfile()
        {
            try
            {
                IsBusy = true;
                // A new HttpServices instance and a new handler subscription are created on every
                // call, including every timer tick, so each response reaches exactly the handler
                // of its own request.
                HttpServices httpServices = new HttpServices();
                httpServices.OnDataReceive += UserDataService_OnDataReceive;
                // Posts parent_id and relation; the result arrives through OnDataReceive, not as a
                // return value.
                await httpServices.GetData(Constant.ServiceURL + "profile", new Dictionary<string, string> { { "parent_id", UserData.ParentId }, { "relation", UserData.Login } }, HttpMethod.Post);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e, Helpers.Helpers.GetCrashInfoDictionary("LoadUserProfile()", "Loading User Profile got failed on Service Request.", e.Message, nameof(DashboardPage)));
            }
            finally
            {
                IsBusy = false;

                // Runs even when the request throws, so a failed first load still removes the
                // loader.
                if (IsHideLoader)
                {
                    UserDialogs.Instance.HideLoading();
                    IsHideLoader = false;
                }
            }
        }

        private async void UserDataService_OnDataReceive(HttpServices sender, HttpResponseMessage response, string message)
        {
            try
            {
                // Only successful responses are processed; failures fall through to the finally
                // block, which hides the loader.
                if (response != null && response.IsSuccessStatusCode)
                {
                    var profileData = await response.Content.ReadAsStringAsync();

                    if (profileData != null)
                    {
                        // The raw body is cached before it is parsed. LoadDashboard then rebuilds
                        // the page from Helpers.GetProfile rather than from the object parsed
                        // here.
                        IKVStorage.Save("profile", profileData);
                        Models.Profile profile = JsonConvert.DeserializeObject<Models.Profile>(profileData);

                        if (profile != null)
                        {
                            CheckParentProfile(profile.Parent);
                            LoadDashboard();

                            // Compares only the stored day-of-month number with today's. For
                            // example, a stored "14" skips the downloads on any 14th, and the next
                            // day triggers them again.
                            if (!IKVStorage.Load("ImageUpdate").Equals(DateTime.Now.Day.ToString()))
                            {
                                // Runs the downloads off the UI thread and awaits them: the
                                // company image first, then each child's image under its unit id.
                                // The local names are prefixed with "c" and "s".
                                await Task.Run(async () =>
                                {
                                    await Helpers.Helpers.DownloadImage("c" + profile.Parent.CompanyImage, "company_image/" + profile.Parent.CompanyImage);

                                    foreach (var child in profile.Child)
                                    {
                                        await Helpers.Helpers.DownloadImage("s" + child.Image, "student_image/" + child.UnitId + "/" + child.Image);
                                    }
                                });

                                // The day is recorded only after every download has finished. If
                                // one throws, the catch skips this save and the next response
                                // tries again, and the redraw shows the new images.
                                IKVStorage.Save("ImageUpdate", DateTime.Now.Day.ToString());
                                LoadDashboard();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Crashes.TrackError(e, Helpers.Helpers.GetCrashInfoDictionary("UserDataService_OnDataReceive()", "Loading User Profile got failed on Service Response.", e.Message, nameof(DashboardPage)));
            }
            finally
            {
                IsBusy = false;

                if (IsHideLoader)
                {
                    UserDialogs.Instance.HideLoading();
                    IsHideLoader = false;
                }
            }
        }

        private async void CheckParentProfile(Parent parent)
        {
            if (!App.IsProfileUpdateCheckDone)
            {
                // The flag is set before the dialog is awaited, so poll responses arriving while
                // the prompt is open return at once instead of stacking a second warning.
                App.IsProfileUpdateCheckDone = true;

                if (Helpers.Helpers.IsHavingWrongOrMissingInfo(parent))
                {
                    // "Update Now" returns true and opens the parent profile page; "Skip" leaves
                    // the dashboard as it is.
                    var retVal = await DisplayAlert("Warning", "You profile information is not complete. You may miss some important automatic alerts and reports.", "Update Now", "Skip");

                    if (retVal)
                    {
                        await Navigation.PushAsync(new ParentProfilePage());
                    }
                }
            }
        }

        private async void LoadUserLocation()
        {
            try
            {
                HttpServices httpServices = new HttpServices();
                httpServices.OnDataReceive += UserLocationService_OnDataReceive;
                // Needs ParentProfile and ActiveChild, which the appearing LoadDashboard sets
                // before the first 10-second tick. With no children, ActiveChild can be null; the
                // error is then only reported through Crashes.TrackError and the request is
                // retried on later ticks.
                await httpServices.GetData(Constant.ServiceURL + "parent_location", new Dictionary<string, string> { { "parent_id", UserData.ParentId }, { "company_id", ParentProfile.Parent.CompanyId }, { "unit_id", ActiveChild.UnitId }, { "q", "r" } }, HttpMethod.Post);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e, Helpers.Helpers.GetCrashInfoDictionary("LoadUserLocation()", "Loading User Location got failed on Service Request.", e.Message, nameof(DashboardPage)));
            }
        }
    }
}
