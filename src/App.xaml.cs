/*
 * Starts the application and holds state shared across its pages. The constructor registers icon
 * fonts and the component license, and moves login data from older storage into current storage
 * once. It then picks the first page from the stored login state, applies culture and text
 * direction to that page, and only then assigns MainPage. MessagingCenter subscriptions take push
 * tokens and incoming notifications, and connectivity events bring up a modal no-internet view. A
 * one-second timer counts sessions toward a store-review prompt, and OnStart starts analytics and
 * checks for updates. The review prompt, notification alerts, busy flag and modal all go through
 * MainPage, so they depend on it having been assigned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using Acr.UserDialogs;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Plugin.DeviceInfo;
using Plugin.Iconize;
using Plugin.Iconize.Fonts;
using Plugin.LatestVersion;
using Plugin.Multilingual;
using Plugin.SimpleAudioPlayer;
using Plugin.StoreReview;
using Plugin.StoreReview.Abstractions;
using Syncfusion.Licensing;
using Xamarin.Essentials;
using Xamarin.Forms;
using DrariRix.Helpers;
using DrariRix.Models;
using DrariRix.Pages.MainMenu;
using DrariRix.Pages.SignUp;
using DrariRix.Pages.Welcome;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.Statics;
using DrariRix.Views;

namespace DrariRix
{
    public partial class App : Application
    {
        public static string AppVersion { get; set; }
        /// <summary>
        /// Set when the no-internet modal is pushed, after which ManageNetworkAvailability stops
        /// checking until something else clears the flag.
        /// </summary>
        public static bool IsNoInternetViewPresented = false;
        /// <summary>
        /// Guard that keeps connectivity checks from overlapping, since one network change can
        /// raise both the connectivity and the connectivity-type events.
        /// </summary>
        public static bool IsAlreadyChecking = false;
        public static bool IsAutoLogin { get; set; }
        public static bool IsUserLocationUpdated { get; set; }
        public static bool IsUserLocationCheckDone { get; set; }
        public static bool IsProfileUpdateCheckDone { get; set; }
        public static UserLocation UserLocation { get; set; }
        /// <summary>
        /// Seconds counted by CheckPoint since launch; instance state, so it starts at zero on
        /// every launch.
        /// </summary>
        int TimeInSeconds;
        /// <summary>
        /// Last non-empty push token received through the PushToken message, kept in memory
        /// alongside the stored copy.
        /// </summary>
        public static string DeviceToken = string.Empty;
        /// <summary>
        /// Timer callback: returning true keeps the one-second timer running and false stops it, so
        /// this fires its review logic once per launch, about 46 seconds in.
        /// </summary>
        bool CheckPoint()
        {
            // Ticks 1 through 45 only count, since TimeInSeconds goes from 0 to 45; the 46th tick
            // reaches the else branch.
            if (TimeInSeconds < 45)
            {
                TimeInSeconds++;
            }
            else
            {
                // The stored counter records how many sessions lasted past 45 seconds; it starts
                // at "0" when nothing has been saved.
                int review = int.Parse(IKVStorage.Load("review", "0"));
                // With the counter starting at 0, sessions one to five save 1 to 5, and the sixth
                // long session reads 5, prompts, and resets the counter to 0.
                if(review == 5)
                {
                    AskForReview();
                    IKVStorage.Save("review", "0");
                    return false;
                            
                }
                else
                {
                    review++;
                    IKVStorage.Save("review", review.ToString());
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public App()
        {
            // Icon font modules are registered before any page is built, so icon controls in the
            // XAML can resolve their glyphs.
            Iconize.With(new EntypoPlusModule())
                .With(new FontAwesomeRegularModule())
                .With(new FontAwesomeSolidModule())
                .With(new FontAwesomeBrandsModule())
                .With(new MaterialModule())
                ;
            Device.StartTimer(TimeSpan.FromSeconds(1), CheckPoint);

            // One-time migration: runs only while "version" is not "1" and the older storage holds
            // login "yes" with a non-empty user. It copies those two keys, wipes stored files and
            // old profile and notification keys, then marks version "1" so it never runs again.
            if (!IKVStorage.Load("version").Equals("1") && IKVStorage.LoadOld("login").ToLower().Equals("yes") && !string.IsNullOrEmpty(IKVStorage.LoadOld("user")))
            {
                IKVStorage.Save("login", IKVStorage.LoadOld("login"));
                IKVStorage.Save("user", IKVStorage.LoadOld("user"));
                DependencyService.Get<IFileManager>(DependencyFetchTarget.GlobalInstance).DeleteAllFiles();
                //Remove Old Storage
                IKVStorage.RemoveOld("login");
                IKVStorage.RemoveOld("user");

                //Remove Profile
                IKVStorage.RemoveOld("profile");
                IKVStorage.RemoveOld("child");
                IKVStorage.RemoveOld("about");
                IKVStorage.RemoveOld("ImageUpdate");
                IKVStorage.RemoveOld("about");

                //Remove Noifications
                IKVStorage.RemoveOld("notifications");
                IKVStorage.Save("version", "1");
            }

            // Reset here and set again by Redirection, which reads the stored state.
            IsAutoLogin = false;
            AppVersion = CrossDeviceInfo.Current.AppVersion;
            // Written on every launch, before InitializeLocalization reads the same key.
            IKVStorage.Save("language", "en");

            SyncfusionLicenseProvider.RegisterLicense(Constant.SFLicenseKey);
            // Empty tokens are ignored, so an earlier valid token stays in storage and in
            // DeviceToken.
            MessagingCenter.Subscribe<string>(this, "PushToken", (token) =>
            {
                if (!string.IsNullOrEmpty(token))
                {
                    IKVStorage.Save("token", token);
                    DeviceToken = token;
                }
            });
            MessagingCenter.Subscribe<Pair>(this, "NotificationData", (data) =>
            {
                // The sound, vibration and alert all touch the UI, so they are moved to the main
                // thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    ISimpleAudioPlayer player = CrossSimpleAudioPlayer.Current;
                    // Normalizes the notification title before matching it to a sound, e.g. "Bus
                    // Is-Arriving" becomes "busisarriving" and plays horn.mp3; any unmatched title
                    // plays general.mp3.
                    string titleKey = data.Key.Replace(" ", "").Replace("-", "").ToLower();
                    if (titleKey.Equals("notpicked"))
                        player.Load("notpick.mp3");
                    else if (titleKey.Equals("busisarriving"))
                        player.Load("horn.mp3");
                    else if (titleKey.Equals("stoppickup") || titleKey.Equals("schooldropoff") || titleKey.Equals("schoolpickup") || titleKey.Equals("stopdropoff"))
                        player.Load("pickdrop.mp3");
                    else
                        player.Load("general.mp3");
                    player.Play();
                    Vibration.Vibrate(1000);
                    // The notification key is the alert title and its value is the message.
                    await MainPage.DisplayAlert(data.Key, data.Value, AppResources.OK);
                });
            }, null);
            if (Device.Idiom == TargetIdiom.Phone || Device.Idiom == TargetIdiom.Tablet)
            {
                DependencyService.Get<IUserInterface>(DependencyFetchTarget.GlobalInstance).SetStatusBar(Color.Transparent, true);
            }
            // Both handlers lead to the same ManageNetworkAvailability call.
            CrossConnectivity.Current.ConnectivityChanged += Current_ConnectivityChanged;
            CrossConnectivity.Current.ConnectivityTypeChanged += Current_ConnectivityTypeChanged;
            InitializeComponent();
            // The first page is built and localized before it becomes MainPage, so its flow
            // direction is already set when it first appears.
            Page firstPage = Redirection();
            InitializeLocalization(firstPage);
            // Clears any check flag left behind before the first page is shown.
            IsAlreadyChecking = false;
            MainPage = firstPage;
        }
        /// <summary>
        /// Chooses the start page from stored state and sets IsAutoLogin as a side effect.
        /// Auto-login (SignUpPage) needs the migration marker, login "yes", a user and no stored
        /// profile. Otherwise login "yes" goes to MainMenuPage and anything else to WelcomePage.
        /// </summary>
        private Page Redirection()
        {
            if (IKVStorage.Load("version").Equals("1") && IKVStorage.Load("login").ToLower().Equals("yes") && !string.IsNullOrEmpty(IKVStorage.Load("user")) && string.IsNullOrEmpty(IKVStorage.Load("profile")))
            {
                //Auto Login
                IsAutoLogin = true;
                return new SignUpPage();
            }

            IsAutoLogin = false;
            return IKVStorage.Load("login").ToLower().Equals("yes")
                                ? new MainMenuPage()
                                : (Page)new WelcomePage();

        }
        /// <summary>
        /// Maps the stored language to a culture: empty gives "en", "default" gives the device
        /// culture, and any other value is used as a culture name. The flow direction follows it,
        /// e.g. "ar" gives RightToLeft. Only the page passed in is given the direction.
        /// </summary>
        private void InitializeLocalization(Page page)
        {
            if (string.IsNullOrEmpty(IKVStorage.Load("language")))
            {
                AppResources.Culture = new CultureInfo("en");
            }
            else if (IKVStorage.Load("language").Equals("default"))
            {
                AppResources.Culture = CrossMultilingual.Current.DeviceCultureInfo;
            }
            else
            {
                AppResources.Culture = new CultureInfo(IKVStorage.Load("language"));
            }
            page.FlowDirection = AppResources.Culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }
        private void Current_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            ManageNetworkAvailability();
            Analytics.TrackEvent(string.Format("Connection Status Changed to {0}", e.IsConnected), null);
        }
        private void Current_ConnectivityTypeChanged(object sender, ConnectivityTypeChangedEventArgs e)
        {
            ManageNetworkAvailability();
            Analytics.TrackEvent("Connection Type Changed", null);
        }
        /// <summary>
        /// Checks reachability and pushes the no-internet modal when offline. It returns at once if
        /// a check is already running or the modal is already up. Both flags are cleared on every
        /// path before the modal is awaited.
        /// </summary>
        private async void ManageNetworkAvailability()
        {
            if (IsAlreadyChecking)
            {
                return;
            }
            IsAlreadyChecking = true;
            MainPage.IsBusy = true;
            if (IsNoInternetViewPresented)
            {
                IsAlreadyChecking = false;
                MainPage.IsBusy = false;
                return;
            }
            bool isNotConnected = !CrossConnectivity.Current.IsConnected;
            // A connected interface is not enough: the remote host must also answer on port 443
            // within 5000 ms, or the device counts as offline.
            if (!isNotConnected)
            {
                isNotConnected = !await CrossConnectivity.Current.IsRemoteReachable(Constant.RemoteHost, 443, 5000);
            }
            if (isNotConnected)
            {
                MainPage.IsBusy = false;
                IsAlreadyChecking = false;
                IsNoInternetViewPresented = true;
                await MainPage.Navigation.PushModalAsync(new NoInternetView());
            }
            else
            {
                IsAlreadyChecking = false;
                MainPage.IsBusy = false;
            }
        }
        /// <summary>
        /// Removes the stored session, profile, notification and preference keys and deletes all
        /// stored files. The "version", "language", "token" and "review" keys are kept, so the
        /// migration does not run again and the review counter carries on.
        /// </summary>
        internal static void ClearMemory()
        {
            IsAutoLogin = false;

            DependencyService.Get<IFileManager>(DependencyFetchTarget.GlobalInstance).DeleteAllFiles();
            IKVStorage.Remove("login");
            IKVStorage.Remove("user");
            IKVStorage.Remove("profile");
            IKVStorage.Remove("child");
            IKVStorage.Remove("about");
            IKVStorage.Remove("ImageUpdate");
            IKVStorage.Remove("about");
            IKVStorage.Remove("user_notify_location");
            IKVStorage.Remove("privacy_content");
            IKVStorage.Remove("countrycode");
            IKVStorage.Remove("notifications");
            IKVStorage.Remove("generalPref");
            IKVStorage.Remove("hpickupPref");
            IKVStorage.Remove("sdropoffPref");
            IKVStorage.Remove("spickupPref");
            IKVStorage.Remove("hdropoffPref");
            IKVStorage.Remove("arrivingPref");
        }

        /// <summary>
        /// On App Start up
        /// </summary>
        protected override void OnStart()
        {
            // Handle when your app starts
            AppCenter.Start("ios=YOUR_IOS_APP_SECRET;android=YOUR_ANDROID_APP_SECRET;",
                 typeof(Analytics), typeof(Crashes));
            // Analytics is started on the line above, so start-up events are tracked from here on.
            Analytics.TrackEvent("App Session Started", null);
            // Not awaited; the update prompt appears over whatever page is MainPage at that
            // moment.
            CheckUpdates();
        }
        /// <summary>
        /// Only logs the transition; no state is saved here.
        /// </summary>
        protected override void OnSleep()
        {
            Analytics.TrackEvent("App is running in Background. Or device is on standby.", null);
            // Handle when your app sleeps
        }

        /// <summary>
        /// Only logs the transition; the connectivity state is not checked again here.
        /// </summary>
        protected override void OnResume()
        {
            Analytics.TrackEvent("App resumed from background.", null);
            // Handle when your app resumes
        }

        /// <summary>
        /// Ask user for app store review.
        /// </summary>
        private async void AskForReview()
        {
            // Any failure is reported to Crashes rather than thrown, because this async void
            // method is started from the timer callback with nothing awaiting it.
            try
            {
                IStoreReview storeReview = CrossStoreReview.Current;
                // Android always asks first and opens the Play Store page only on "Rate Now";
                // platforms other than Android and iOS get no prompt.
                if (Device.RuntimePlatform == Device.Android)
                {
                    if (await MainPage.DisplayAlert(AppResources.ApplicationTitle, "Enjoying BRITERA Parent App?", "Rate Now", "Later"))
                    {
                        // Make it easier to rate your app
                        storeReview.OpenStoreReviewPage(Constant.PlayStoreId);
                    }
                }
                else if (Device.RuntimePlatform == Device.iOS)
                {
                    var version = CrossDeviceInfo.Current.VersionNumber;

                    // The native review sheet is used from iOS 10.3 up: 11.0 passes on Major, 10.3
                    // passes on Minor, and 10.2 falls back to the alert. A null version makes both
                    // lifted comparisons false, so it also falls back.
                    if (version?.Major > 10
                        || (version?.Major == 10 && version?.Minor >= 3))
                    {
                        storeReview.RequestReview();
                    }
                    else
                    {
                        if (await MainPage.DisplayAlert(AppResources.ApplicationTitle, "Enjoying BRITERA Parent App?", "Rate Now", "Later"))
                        {
                            // Make it easier to rate your app
                            storeReview.OpenStoreReviewPage(Constant.AppleStoreId);
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("AskForReview()", "Error occurred while prompting for store review.", ex.Message, "App"));
            }
        }

        /// <summary>
        /// Check for new app update.
        /// </summary>
        private async void CheckUpdates()
        {
            // Failures, such as a store lookup error, are sent to Crashes so they do not escape
            // this async void method.
            try
            {
                Analytics.TrackEvent("Checking for App Updates", null);

                // Platforms without version-check support skip the check silently.
                if (!CrossLatestVersion.IsSupported)
                {
                    return;
                }

                // Compares the installed version against the store listing; the store opens only
                // if the user chooses "Update Now".
                bool isUpdated = await CrossLatestVersion.Current.IsUsingLatestVersion();
                if (!isUpdated)
                {
                    Analytics.TrackEvent("Show App Update Available Dialog", null);
                    if (await MainPage.DisplayAlert("Update Available!", "New version of BRITERA Parent App is available on the store. Update it to get latest features.", "Update Now", "Update Later"))
                    {
                        Analytics.TrackEvent("User Clicked to Update App", null);
                        await CrossLatestVersion.Current.OpenAppInStore();
                    }
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("CheckUpdates()", "Error occurred while checking update.", ex.Message, "App"));
            }
        }
    }
}
