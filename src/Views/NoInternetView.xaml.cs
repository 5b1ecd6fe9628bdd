/*
 * Keeps the user on a blocking page while there is no internet, rechecking whenever connectivity
 * changes or Retry is tapped. The constructor sets the app-wide App.IsNoInternetViewPresented flag
 * and subscribes to the connectivity events, and OnDisappearing unsubscribes and clears it, so the
 * two stay paired. Each check runs through DisplayInfo, which turns the indicator orange and
 * probes Constant.RemoteHost on port 443. It then shows red with Retry enabled, or green, popping
 * the page if it is on the modal stack. The back button asks before killing the process.
 */
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using DrariRix.Helpers;
using DrariRix.Resources.Languages;
using DrariRix.Statics;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace DrariRix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NoInternetView : ContentPage
    {
        /// <summary>
        /// Stays true until the user confirms quitting, and while it is true back presses are
        /// consumed.
        /// </summary>
        private bool _cannotExit = true;
        /// <summary>
        /// Stops overlapping triggers from events and Retry from running concurrent probes, so
        /// every path out of a started check resets it.
        /// </summary>
        private bool _isAlreadyChecking;
        public NoInternetView()
        {
            InitializeComponent();
            App.IsNoInternetViewPresented = true;
            CrossConnectivity.Current.ConnectivityChanged += Current_ConnectivityChanged;
            CrossConnectivity.Current.ConnectivityTypeChanged += Current_ConnectivityTypeChanged;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Analytics.TrackEvent("NO Internet View Opened");
        }
        protected override void OnDisappearing()
        {
            CrossConnectivity.Current.ConnectivityChanged -= Current_ConnectivityChanged;
            CrossConnectivity.Current.ConnectivityTypeChanged -= Current_ConnectivityTypeChanged;
            App.IsNoInternetViewPresented = false;
            Analytics.TrackEvent("NO Internet View Closed");
            base.OnDisappearing();
        }
        protected override bool OnBackButtonPressed()
        {
            if (_cannotExit)
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await DisplayAlert(AppResources.AlertHeadingText, AppResources.QuitAlertMessageText, AppResources.Quit, AppResources.No))
                    {
                        _cannotExit = false;
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    }
                });
            // This is read before the alert is answered, so while _cannotExit is true the back
            // press is always swallowed and the only way out is the confirmed Kill.
            return _cannotExit;
        }

        private void Current_ConnectivityTypeChanged(object sender, ConnectivityTypeChangedEventArgs e)
        {
            // Connectivity events probe with a 5000 ms timeout, shorter than the 8000 ms a manual
            // retry allows.
            DisplayInfo(5000);
        }

        private void Current_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            DisplayInfo(5000);
        }

        private async void DisplayInfo(int timeout)
        {
            try
            {
                // A second call during a probe returns at once without touching the UI.
                if (_isAlreadyChecking) return;
                _isAlreadyChecking = true;
                pgb.IsRunning = true;
                IsBusy = true;
                Retry.IsEnabled = false;
                Indicator.BackgroundColor = Color.DarkOrange;
                Status.Text = AppResources.RetryingMessage;
                // Because of the short-circuit, the remote probe on port 443 runs only when the
                // device reports a connection, with timeout in milliseconds.
                if (!CrossConnectivity.Current.IsConnected || !await CrossConnectivity.Current.IsRemoteReachable(Constant.RemoteHost, 443, timeout))
                {
                    Indicator.BackgroundColor = Color.Red;
                    Status.Text = AppResources.LostInternetMessage;
                    _isAlreadyChecking = false;
                    IsBusy = false;
                    pgb.IsRunning = false;
                    Retry.IsEnabled = true;
                }
                else
                {
                    Indicator.BackgroundColor = Color.Green;
                    Status.Text = AppResources.ConnectedMessage;
                    _isAlreadyChecking = false;
                    IsBusy = false;
                    App.IsNoInternetViewPresented = false;
                    pgb.IsRunning = false;
                    Retry.IsEnabled = true;
                    // Pops only when this page was presented modally, and otherwise stays open
                    // showing the connected state.
                    if (Navigation.ModalStack.Contains(this))
                        await Navigation.PopModalAsync();
                }
            }
            catch (Exception e)
            {
                // The failure is reported and the busy state reset, so a later event or Retry can
                // check again.
                Crashes.TrackError(e, Helpers.Helpers.GetCrashInfoDictionary("DisplayInfo()", "Error Occurred on No Internet View.", e.Message, "NoInternetView"));
                _isAlreadyChecking = false;
                IsBusy = false;
                pgb.IsRunning = false;
                Retry.IsEnabled = true;
            }
        }
        private void Retry_Clicked(object sender, EventArgs e)
        {
            // DisplayInfo is async void, so the analytics event is logged as soon as the probe
            // starts, not after it finishes.
            DisplayInfo(8000);
            Analytics.TrackEvent("Clicked Retry on NO Internet View");
        }
    }
}
