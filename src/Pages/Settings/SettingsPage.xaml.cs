/*
 * Builds the settings list from two fixed rows plus one row per privacy or disclaimer entry. The
 * entries come from a JSON copy cached under "privacy_content" and from a server request that
 * refreshes that cache. Each load replaces the Privacies field and calls ShowData to rebuild the
 * list. Tapping a row opens the profile page, the notification settings page, or a PrivacyPage
 * with that entry's text.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using DrariRix.Models;
using Newtonsoft.Json;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using System.Net.Http;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using DrariRix.Pages.Profile;

namespace DrariRix.Pages.Settings
{
	[XamlCompilation(XamlCompilationOptions.Compile)]

	public partial class SettingsPage : ContentPage
	{
		/// <summary>
		/// Rebuilt by ShowData on every load, so rows are never updated in place.
		/// </summary>
		ObservableCollection<SettingItem> SettingItems;
		List<Models.About> Privacies;
		readonly Models.Profile Profile;
		public SettingsPage ()
		{
			InitializeComponent();
			Privacies = new List<Models.About>();
			SettingsView.ItemSelected += SettingsView_ItemSelected;
			// Read before any request, because the company id sent to the server comes from this
			// profile.
			Profile = Helpers.Helpers.GetProfile();
			GetPrivacyContentFromCache();
			GetDisclaimerAndTCFromServer();
		}

		/// <summary>
		/// Fixed rows use Ids 0 and 1 with Type "Static". Each privacy row gets Id 2 and carries
		/// its description text in Type, which is how the selection handler tells the rows apart.
		/// For example, two cached entries give four rows.
		/// </summary>
		private void ShowData()
		{
			SettingItems = new ObservableCollection<SettingItem>
			{
				new SettingItem{ Id = 0, Title = "Profile", Type = "Static"},
				new SettingItem{ Id = 1, Title = "Notifications", Type = "Static"}
			};

			foreach(var privacy in Privacies)
			{
				SettingItems.Add(new SettingItem { Id = 2, Title = privacy.Heading, Type = privacy.Description});
			}

			SettingsView.ItemsSource = SettingItems;
		}

		void GetPrivacyContentFromCache()
		{
			try
			{
				// Shows the two fixed rows at once, before any cached content is read.
				ShowData();
				String privacyContent = IKVStorage.Load("privacy_content");
				if (string.IsNullOrEmpty(privacyContent))
				{
					GetDisclaimerAndTCFromServer();
				} 
				else
				{
					Privacy privacy = JsonConvert.DeserializeObject<Privacy>(privacyContent);
					Privacies = privacy.Privacies;
					ShowData();
				}
			} 
			catch
			{
				// Any failure to read or parse the cache falls back to the fixed rows only.
				Privacies = new List<Models.About>();
				ShowData();
			}
		}

		void SettingsView_ItemSelected (object sender, SelectedItemChangedEventArgs e)
		{
			// Clearing the selection at the end of this handler raises the event again with a null
			// item, which this check ignores.
			if (e.SelectedItem == null) return;
			
			SettingItem settingItem = e.SelectedItem as SettingItem;
			// Any Type other than "Static" marks a privacy row, whose Type holds the text to
			// display.
			if (settingItem.Type != "Static")
			{
				Navigation.PushAsync(new PrivacyPage(settingItem.Title, settingItem.Type));
			} 
			else
			{

				switch (settingItem.Id)
				{
					case 0:
						Navigation.PushAsync(new ParentProfilePage());

						break;
					case 1:
						Navigation.PushAsync(new NotificationSettingsPage());

						break;
				}
			}

			// Clears the selection so that tapping the same row again raises the event again.
			SettingsView.SelectedItem = null;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
		}

		public async void GetDisclaimerAndTCFromServer()
		{
			try
			{
				Analytics.TrackEvent("Getting Privacy and Disclaimer.");
				IsBusy = true;
				HttpServices service = new HttpServices();
				// Handles the server response. Every failed check shows the same alert and leaves
				// the current rows unchanged.
				service.OnDataReceive += async delegate (HttpServices sender, HttpResponseMessage response, string message)
				{
					try
					{

						if (response == null || response.IsSuccessStatusCode == false)
						{
							await DisplayAlert(AppResources.AlertHeadingText, "Unable to get privacy and disclaimer due to unknown reason. Please try again later.", AppResources.OK);
							return;
						}
						string json = await response.Content.ReadAsStringAsync();
						if (json == null)
						{
							await DisplayAlert(AppResources.AlertHeadingText, "Unable to get privacy and disclaimer due to unknown reason. Please try again later.", AppResources.OK);
							return;
						}
						Privacy privacy = JsonConvert.DeserializeObject<Privacy>(json);
						if (privacy == null)
						{
							await DisplayAlert(AppResources.AlertHeadingText, "Unable to get privacy and disclaimer due to unknown reason. Please try again later.", AppResources.OK);
							return;
						}
						// A missing Status throws here and ends up in the catch below.
						if (privacy.Status.ToLower().Equals("success") == false)
						{
							await DisplayAlert(AppResources.AlertHeadingText, "Unable to get privacy and disclaimer due to unknown reason. Please try again later.", AppResources.OK);
							return;
						}
						// The raw JSON is cached only after the status check passes, so a later
						// start can show it without a request.
						IKVStorage.Save("privacy_content", json);
						// A missing list becomes an empty one, leaving only the fixed rows.
						Privacies = privacy.Privacies ?? new List<Models.About>();
						ShowData();
					}
					catch (Exception ex)
					{
						Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("PrivacyService.OnDataReceive()", "Loading Privacy and Disclaimer got failed on Service Response", ex.Message, nameof(SettingsPage)));

						await DisplayAlert(AppResources.AlertHeadingText, "Unable to get privacy and disclaimer due to unknown reason. Please try again later.", AppResources.OK);
					}
					finally
					{
						IsBusy = false;
					}
				};

				// A profile with no parent throws here, and the outer catch reports it.
				Dictionary<string, string> parameters = new Dictionary<string, string>()
				{
					{ "company_id", Profile.Parent.CompanyId }
				};

				await service.GetData(Statics.Constant.ServiceURL + "application_terms_policy", parameters, HttpMethod.Post);
			} catch (Exception ex)
			{
				Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("GetDisclaimerAndTCFromServer()", "Loading Privacy and Disclaimer got failed on Service Request", ex.Message, nameof(SettingsPage)));
				await DisplayAlert(AppResources.AlertHeadingText, "Unable to get privacy and disclaimer due to unknown reason. Please try again later.", AppResources.OK);
			}
			finally
			{
				IsBusy = false;
			}
		}
	}
}
