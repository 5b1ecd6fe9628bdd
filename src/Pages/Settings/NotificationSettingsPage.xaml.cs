/*
 * Shows six notification switches whose on/off state lives in key-value storage, plus a button
 * that opens a location-picking page. The constructor seeds any missing preference keys from the
 * stored user record, then reads the switches, so Init has to run before Load. Toggle handlers are
 * attached only while the page is visible. Each toggle posts the switch's StyleId and "ON"/"OFF"
 * to the save_settings endpoint, and the value is written locally only after the server replies
 * with status "success"; any other outcome shows a generic alert.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using DrariRix.Models;
using DrariRix.Pages.Maps;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.Statics;
using Xamarin.Forms;

namespace DrariRix.Pages.Settings
{
    public partial class NotificationSettingsPage : ContentPage
    {
        /// <summary>
        /// User record deserialized from the "user" key; when it is null, Init is skipped and no
        /// preference defaults are seeded.
        /// </summary>
        readonly Models.SignUp UserData;
        /// <summary>
        /// Source of the ParentId that is sent with every save request.
        /// </summary>
        readonly Models.Profile profile;

        public NotificationSettingsPage()
        {
            Analytics.TrackEvent("Settings Page Loaded.");
            InitializeComponent();
            UserData = JsonConvert.DeserializeObject<Models.SignUp>(IKVStorage.Load("user"));
            profile = Helpers.Helpers.GetProfile();
            // Init fills any empty preference keys before Load reads them into the switches.
            if(UserData != null)
            {
                Init();
            }
            Load();
        }

        void Load()
        {
            // The stored value is lowercased before comparison, so "ON" (what a save writes) and
            // "on" both turn the switch on, and any other value leaves it off.
            GeneralNotify.IsToggled = IKVStorage.Load("generalPref").ToLower().Equals("on");
            StopPickNotify.IsToggled = IKVStorage.Load("hpickupPref").ToLower().Equals("on");
            SchoolDropNotify.IsToggled = IKVStorage.Load("sdropoffPref").ToLower().Equals("on");
            SchoolPickNotify.IsToggled = IKVStorage.Load("spickupPref").ToLower().Equals("on");
            StopDropNotify.IsToggled = IKVStorage.Load("hdropoffPref").ToLower().Equals("on");
            BusArrivalNotify.IsToggled = IKVStorage.Load("arrivingPref").ToLower().Equals("on");

            // Subscribed here because Load runs once, from the constructor, so the click handler
            // is attached only once.
            SetNotificationLocationBtn.Clicked += SetNotificationLocationBtn_Clicked;

            // Location counts as set when any of the three checks passes; the button then reads
            // "View" with a green check, otherwise "Set Now" with a red cross.
            if(App.IsUserLocationUpdated || !string.IsNullOrEmpty(App.UserLocation.Details.Status) || Helpers.Helpers.IsLocationAvailable(App.UserLocation.Details.GeoPoints))
            {
                SetNotificationLocationBtn.Text = "View";
                LocationStatusIcon.Text = "ep-check";
                LocationStatusIcon.TextColor = Color.Green;
            }
            else
            {
                SetNotificationLocationBtn.Text = "Set Now";
                LocationStatusIcon.Text = "ep-cross";
                LocationStatusIcon.TextColor = Color.Red;
            }
        }

        void SetNotificationLocationBtn_Clicked(object sender, EventArgs e)
        {
            // Load does not run again when this page reappears, so the button text and icon keep
            // the state computed at construction.
            Navigation.PushAsync(new SelectLocationPage(), true);
        }

        /// <summary>
        /// Handlers are attached here, after the constructor has already set IsToggled, so loading
        /// the stored values does not trigger server saves.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            GeneralNotify.Toggled += Handle_Toggled;
            StopPickNotify.Toggled += Handle_Toggled;
            SchoolDropNotify.Toggled += Handle_Toggled;
            SchoolPickNotify.Toggled += Handle_Toggled;
            StopDropNotify.Toggled += Handle_Toggled;
            BusArrivalNotify.Toggled += Handle_Toggled;
        }

        /// <summary>
        /// Detaching every handler keeps repeated appear/disappear cycles from stacking duplicates,
        /// which would send one save per duplicate.
        /// </summary>
        protected override void OnDisappearing()
        {
            Analytics.TrackEvent("Settings Page Unloaded.");
            GeneralNotify.Toggled -= Handle_Toggled;
            StopPickNotify.Toggled -= Handle_Toggled;
            SchoolDropNotify.Toggled -= Handle_Toggled;
            SchoolPickNotify.Toggled -= Handle_Toggled;
            StopDropNotify.Toggled -= Handle_Toggled;
            BusArrivalNotify.Toggled -= Handle_Toggled;
            base.OnDisappearing();
        }

        /// <summary>
        /// Only empty keys are written, so preferences already stored on the device take precedence
        /// over the values in the user record.
        /// </summary>
        void Init()
        {
            Analytics.TrackEvent("Loading Default Settings.");
            if (string.IsNullOrEmpty(Services.IKVStorage.Load("generalPref")))
            {
                Services.IKVStorage.Save("generalPref", UserData.Settings.GeneralPref);
            }
            if (string.IsNullOrEmpty(Services.IKVStorage.Load("hpickupPref")))
            {
                Services.IKVStorage.Save("hpickupPref", UserData.Settings.HpickupPref);
            }
            if (string.IsNullOrEmpty(Services.IKVStorage.Load("sdropoffPref")))
            {
                Services.IKVStorage.Save("sdropoffPref", UserData.Settings.SdropoffPref);
            }
            if (string.IsNullOrEmpty(Services.IKVStorage.Load("spickupPref")))
            {
                Services.IKVStorage.Save("spickupPref", UserData.Settings.SpickupPref);
            }
            if (string.IsNullOrEmpty(Services.IKVStorage.Load("hdropoffPref")))
            {
                Services.IKVStorage.Save("hdropoffPref", UserData.Settings.HdropoffPref);
            }
            if (string.IsNullOrEmpty(Services.IKVStorage.Load("arrivingPref")))
            {
                Services.IKVStorage.Save("arrivingPref", UserData.Settings.ArrivingPref);
            }
        }

        /// <summary>
        /// StyleId serves both as the analytics label and as the setting_for name and local storage
        /// key for the save.
        /// </summary>
        void Handle_Toggled(object sender, ToggledEventArgs e)
        {
            Switch toggledSwitch = sender as Switch;
            Analytics.TrackEvent($"Switch named {toggledSwitch.StyleId} Toggled with value {e.Value}");
            // The switch has already changed on screen, but the stored value changes only when the
            // server confirms, so a later Load shows the last confirmed value.
            SaveSettingsToServer(toggledSwitch.StyleId, e.Value ? "ON" : "OFF");
        }

        /// <summary>
        /// Async void, so callers do not wait for it and its errors are handled only by its own
        /// catch. The loading overlay blocks input while the request is pending.
        /// </summary>
        async void SaveSettingsToServer(string settingFor, string settingValue)
        {
            Analytics.TrackEvent("Saving/Commiting changes on the server.");
            try
            {
                IsBusy = true;
                UserDialogs.Instance.ShowLoading("Saving ...", MaskType.Black);
                HttpServices service = new HttpServices();
                // The handler is subscribed before GetData is called so the response is handled
                // when it arrives. It checks each stage in turn (HTTP status, body, parsed object,
                // Status field) and shows the same alert at whichever stage fails.
                service.OnDataReceive += async delegate (HttpServices sender, HttpResponseMessage response, string message)
                {
                    try
                    {
                        if(response == null || !response.IsSuccessStatusCode)
                        {
                            await DisplayAlert(AppResources.AlertHeadingText, "Unable to save settings due to unknown reason. Please try again later.", AppResources.OK);
                        }
                        else
                        {
                            var content = await response.Content.ReadAsStringAsync();
                            if(content == null)
                            {
                                await DisplayAlert(AppResources.AlertHeadingText, "Unable to save settings due to unknown reason. Please try again later.", AppResources.OK);
                            }
                            else
                            {
                                Response responseData = JsonConvert.DeserializeObject<Response>(content);
                                if(responseData == null)
                                {
                                    await DisplayAlert(AppResources.AlertHeadingText, "Unable to save settings due to unknown reason. Please try again later.", AppResources.OK);
                                }
                                else 
                                {
                                    // Case-insensitive match, so "Success" or "SUCCESS" also
                                    // counts as saved.
                                    if(!responseData.Status.ToLower().Equals("success"))
                                    {
                                        await DisplayAlert(AppResources.AlertHeadingText, "Unable to save settings due to unknown reason. Please try again later.", AppResources.OK);
                                    }
                                    else
                                    {
                                        // The only place a toggle's value reaches local storage,
                                        // keyed by the switch's StyleId.
                                        Services.IKVStorage.Save(settingFor, settingValue);
                                        Helpers.Helpers.ShowToast("Settings saved successfully.", Palette.AltTheme, Color.White, 3);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors from reading or parsing the response are reported separately from
                        // request errors, under a different method label.
                        Crashes.TrackError(e, Helpers.Helpers.GetCrashInfoDictionary("SettingsSaveService.OnDataReceive()", "Saving settings got failed on Service Response", e.Message, nameof(SettingsPage)));
                        await DisplayAlert(AppResources.AlertHeadingText, "Unable to save settings due to unknown reason. Please try again later.", AppResources.OK);
                    }
                    finally
                    {
                        IsBusy = false;
                        UserDialogs.Instance.HideLoading();
                    }
                };
                // POST with four form fields: the parent id, the device identifier as uuid, the
                // setting name, and "ON"/"OFF".
                await service.GetData($"{Constant.ServiceURL}save_settings", new Dictionary<string, string>
                {
                    { "parent_id", profile.Parent.ParentId },
                    { "uuid", DependencyService.Get<IDevice>().GetIdentifier() },
                    { "setting_for", settingFor },
                    { "setting_value", settingValue},
                }, HttpMethod.Post);
            }
            catch (Exception e)
            {
                Crashes.TrackError(e, Helpers.Helpers.GetCrashInfoDictionary("SaveSettingsToServer()", "Saving settings got failed on Service Request", e.Message, nameof(SettingsPage)));
                await DisplayAlert(AppResources.AlertHeadingText, "Unable to save settings due to unknown reason. Please try again later.", AppResources.OK);
            }
            finally
            {
                // Runs after GetData returns or throws. The response handler's finally does the
                // same, so the busy flag and the loading overlay are cleared on either path.
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }
    }
}
