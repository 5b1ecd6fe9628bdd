/*
 * Runs the app's side-menu shell. The master list decides which page fills the detail area, and on
 * Android the status bar color follows whether the menu is open. Selecting an item maps its
 * numeric Id to a new page inside a themed NavigationPage; the sign-out entry instead asks for
 * confirmation and starts logout. Logout posts the parent id and device identifier to the server,
 * and the HTTP service hands the reply to the response handler. On a success status, that handler
 * clears app memory and replaces the whole main page with the sign-up page.
 */
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using DrariRix.Models;
using DrariRix.Pages.About;
using DrariRix.Pages.Attendance;
using DrariRix.Pages.Dashboard;
using DrariRix.Pages.Faqs;
using DrariRix.Pages.Noticeboard;
using DrariRix.Pages.Notifications;
using DrariRix.Pages.Profile;
using DrariRix.Pages.Settings;
using DrariRix.Pages.SignUp;
using DrariRix.Pages.Transport;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.Statics;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static DrariRix.Helpers.Helpers;

namespace DrariRix.Pages.MainMenu
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainMenuPage : MasterDetailPage
	{
		public MainMenuPage()
		{
			InitializeComponent();
			// Routes every tap in the menu list to ListView_ItemSelected for the page's lifetime.
			MasterPage.ListView.ItemSelected += ListView_ItemSelected;
		}

		protected override void OnAppearing()
		{
			if (Device.RuntimePlatform == Device.Android)
			{
				DependencyService.Get<IUserInterface>().SetStatusBar(Palette.MainTheme, true);
			}
			base.OnAppearing();
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
		}

		private void Handle_IsPresentedChanged(object sender, EventArgs e)
		{
			// Only Android changes the status bar or tracks open and close. A closed menu restores
			// the theme color, and an open menu makes the bar transparent.
			if (Device.RuntimePlatform == Device.Android && IsPresented == false)
			{
				DependencyService.Get<IUserInterface>().SetStatusBar(Palette.MainTheme, true);
				Analytics.TrackEvent("Main Menu Closed");
			}
			if (Device.RuntimePlatform == Device.Android && IsPresented == true)
			{
				DependencyService.Get<IUserInterface>().SetStatusBar(Color.Transparent, true);
				Analytics.TrackEvent("Main Menu Opened");
			}
		}

		private async void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			if (e.SelectedItem is MainMenuItem item)
			{
				Analytics.TrackEvent("Opened Page from Main Menu");
				Page page = null;
				// An Id not listed here leaves page null, so the current detail stays while the
				// menu still closes. Case 8 never sets page either.
				switch (item.Id)
				{
					case 0:
						page = new DashboardPage();
						page.Title = "Dashboard";
						page.Visual = VisualMarker.Material;
						break;
					case 1:
						page = new ParentProfilePage();
						page.Title = "User Profile";
						break;
					case 2:
						page = new TransportInfoPage();
						page.Title = "Transport Info";
						break;
					case 3:
						page = new AttendancePage();
						page.Title = "Bus Attendance";
						break;
					case 4:
						page = new NotificationPage();
						page.Title = "Notifications";
						break;
					case 5:
						page = new AboutPage();
						page.Title = "About Us";
						break;
					case 6:
						page = new HelpPage();
						page.Title = "Need Help?";
						break;
					case 7:
						page = new SettingsPage();
						page.Title = "My Preferences";
						break;
                    case 8:
						Analytics.TrackEvent("Request User Logged Out.");
						// The menu closes only after this dialog is answered, because the code
						// below runs after the await.
						var answer = await DisplayAlert(AppResources.ApplicationTitle, "Are you sure want to sign out?", "Sign Out", "No");
						if (answer)
						{
							Analytics.TrackEvent("Confirm Logout.");
							// Logout is async void and is not awaited, so the menu closes and the
							// selection clears while the request is still running.
							Logout();
						}
						break;
                    case 9:
						page = new NoticeboardPage();
						page.Title = "Noticeboard";
						break;
				}
				if (page != null)
				{
					// A new NavigationPage is built for each selection, so the previous detail
					// page and its navigation stack are dropped.
					Detail = new NavigationPage(page)
					{
						BarTextColor = Color.Black,
						BarBackgroundColor = Palette.MainTheme
					};
				}
				DependencyService.Get<IUserInterface>().SetStatusBar(Color.Transparent, true);
				IsPresented = false;
				// Clearing the selection lets a second tap on the same item raise ItemSelected
				// again.
				MasterPage.ListView.SelectedItem = null;
			}
		}

		private async void Logout()
		{
			try
			{
				Analytics.TrackEvent("Logging Out from the Server.");
				// A missing profile or parent leaves parent_id null in the posted values instead
				// of stopping the request.
				var profile = Helpers.Helpers.GetProfile();
				IsBusy = true;
				UserDialogs.Instance.ShowLoading("Logging Out ... ");
				HttpServices httpServices = new HttpServices();
				// The handler must be attached before GetData so the server reply reaches
				// LogoutService_OnDataReceive.
				httpServices.OnDataReceive += LogoutService_OnDataReceive;
				await httpServices.GetData(Constant.ServiceURL + "logout", new Dictionary<string, string>
				{
					{ "parent_id", profile?.Parent?.ParentId },
					{ "uuid", DependencyService.Get<IDevice>().GetIdentifier() }
				}, HttpMethod.Post);
			}
			catch (Exception ex)
			{
				Crashes.TrackError(ex, GetCrashInfoDictionary("Logout()", "Logging out got failed on Service Request.", ex.Message, "MainMenuPage"));
				await DisplayAlert(AppResources.AlertHeadingText, "Unable to Logout. Please check your internet connection.", AppResources.OK);
			}
			finally
			{
				IsBusy = false; UserDialogs.Instance.HideLoading();
			}
		}

		private async void LogoutService_OnDataReceive(HttpServices sender, HttpResponseMessage response, string message)
		{
			try
			{
				// Every failure path shows the same connectivity message, even when the server
				// answered but reported failure.
				if (response == null || !response.IsSuccessStatusCode)
				{
					await DisplayAlert(AppResources.AlertHeadingText, "Unable to Logout. Please check your internet connection.", AppResources.OK);
					return;
				}
				var data = await response.Content.ReadAsStringAsync();
				if (data == null)
				{
					await DisplayAlert(AppResources.AlertHeadingText, "Unable to Logout. Please check your internet connection.", AppResources.OK);
					return;

				}
				var resp = JsonConvert.DeserializeObject<Response>(data);
				if (resp == null)
				{
					await DisplayAlert(AppResources.AlertHeadingText, "Unable to Logout. Please check your internet connection.", AppResources.OK);
					return;
				}
				else
				{
					// Status is compared case-insensitively, so "Success" passes. A null Status
					// throws here and only lands in crash tracking, with no alert shown.
					if (!resp.Status.ToLower().Equals("success"))
					{
						Analytics.TrackEvent("Request to user logout failed.");
						await DisplayAlert(AppResources.AlertHeadingText, "Unable to Logout. Please check your internet connection.", AppResources.OK);
						return;
					}
					else
					{
						Analytics.TrackEvent("Request to user logout completed successfully");
						App.ClearMemory();
						// Setting a new MainPage discards this menu page along with its detail
						// stack.
						Xamarin.Forms.Application.Current.MainPage = new SignUpPage();
					}
				}
			}
			catch (Exception ex)
			{
				Crashes.TrackError(ex, GetCrashInfoDictionary("LogoutService_OnDataReceive()", "Logging out got failed on Service Response.", ex.Message, "MainMenuPage"));
			}
			finally
			{
				IsBusy = false;
				UserDialogs.Instance.HideLoading();
			}
		}
	}
}
