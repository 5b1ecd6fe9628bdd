/*
 * Shows FAQs from a local cache and refreshes them from the server, and hosts a support form that
 * posts feedback. The constructor fills the pickers and reads the login flag. It then shows cached
 * FAQs at once, or a loading overlay when there is no cache, and always starts a server fetch. A
 * successful fetch saves the raw JSON under the "faqs" key and redraws through DisplayFAQs, which
 * parses that stored string. Submitting validates the form, posts it, and handles the reply in an
 * OnDataReceive callback. Both the callback and the caller's finally block reset the busy state,
 * the overlay and the button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Plugin.DeviceInfo;
using DrariRix.Helpers;
using DrariRix.Models;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.Statics;
using DrariRix.Views;
using Syncfusion.XForms.Buttons;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Pages.Faqs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpPage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor. It decides whether this page draws its own title and Back
        /// button, and which parent_id the form sends.
        /// </summary>
        private readonly bool IsLoggedIn;
        public HelpPage()
        {
            InitializeComponent();
            Analytics.TrackEvent("Need Help Page Loaded.");
            TypePicker.ItemsSource = new ObservableCollection<string>() {
                "General Feedback",
                "Complaint",
                "Suggestion"
            };
            PageSelector.ItemsSource = new List<string>() { "FAQs", "Support" };
            // The stored value is lowercased before comparing, so "Yes" or "YES" also count as
            // logged in.
            IsLoggedIn = IKVStorage.Load("login").ToLower().Equals("yes");
            // A user who is not logged in gets a page title and a Back toolbar item that pops a
            // modal.
            if (!IsLoggedIn) {
                DependencyService.Get<IUserInterface>().SetStatusBar(Palette.MainTheme, true);

                Title = "FAQs";
                ToolbarItem backButton = new ToolbarItem()
                {
                    Text = "Back"
                };
                backButton.Clicked += (object sender, EventArgs e) => { Navigation.PopModalAsync(); };
                ToolbarItems.Add(backButton);
            }
            SubmitBtn.Clicked += SubmitBtn_Clicked;

            // With no cached FAQs, the overlay stays up until GetFAQs hides it. With a cache, the
            // list appears at once and the fetch below refreshes it.
            if (string.IsNullOrEmpty(IKVStorage.Load("faqs")))
            {
                UserDialogs.Instance.ShowLoading("Loading ...", MaskType.Gradient);
            }
            else
            {
                DisplayFAQs();
            }
            // GetFAQs is async void, so the constructor returns without waiting for the network.
            GetFAQs();
        }

        private async void SubmitBtn_Clicked(object sender, EventArgs e)
        {
            try
            {
                // All four must hold: a valid e-mail, a non-empty title and details, and a picked
                // type. SelectedIndex is -1 when nothing is chosen.
                if (!DataValidators.IsValidEmail(EmailField.Text) || !DataValidators.IsValid(TitleField.Text) || !DataValidators.IsValid(Details.Text) || TypePicker.SelectedIndex < 0)
                {
                    await DisplayAlert(AppResources.AlertHeadingText, "Some of the fields may have invalid or missing data. Please provide the required data in correct format.", AppResources.OK);
                    Analytics.TrackEvent("Submit form with missing information.");
                    return;
                }
                IsBusy = true;
                UserDialogs.Instance.ShowLoading("Submitting ... ", MaskType.Gradient);
                HttpServices supportService = new HttpServices();
                // Disabling the button keeps a second tap from sending another request while this
                // one runs.
                SubmitBtn.IsEnabled = false;
                // Runs when the reply arrives. A null or failed response, an unreadable body, a
                // null parse result or a non-success status all show the same generic alert and
                // return early.
                supportService.OnDataReceive += async (HttpServices s, HttpResponseMessage response, string message) =>
                {
                    try
                    {
                        if (response == null || !response.IsSuccessStatusCode)
                        {
                            await DisplayAlert(AppResources.AlertHeadingText, "Unable to submit support request. Try again later.", AppResources.OK);
                            return;
                        }
                        string data = await response.Content.ReadAsStringAsync();

                        if (data == null)
                        {
                            await DisplayAlert(AppResources.AlertHeadingText, "Unable to submit support request. Try again later.", AppResources.OK);
                            return;
                        }
                        Response Info = JsonConvert.DeserializeObject<Response>(data);
                        if (Info == null)
                        {
                            await DisplayAlert(AppResources.AlertHeadingText, "Unable to submit support request. Try again later.", AppResources.OK);
                            return;
                        }

                        // Status is lowercased, so "Success" and "SUCCESS" are accepted.
                        if (!Info.Status.ToLower().Equals("success"))
                        {
                            await DisplayAlert(AppResources.AlertHeadingText, "Unable to submit support request. Try again later.", AppResources.OK);
                            return;
                        }

                        await DisplayAlert(AppResources.ApplicationTitle, "Support request has been submitted successfully. You will be contacted soon.", AppResources.OK);

                        // The fields are cleared only after a confirmed success, so a failed
                        // submission keeps the user's input for another try.
                        EmailField.Text = string.Empty;
                        TitleField.Text = string.Empty;
                        Details.Text = string.Empty;
                        TypePicker.SelectedIndex = -1;
                        return;
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("SupportService.OnDataReceive()", "Form data submission got failed on Service Response.", ex.Message, "HelpPage"));
                        return;
                    }
                    finally
                    {
                        IsBusy = false;
                        UserDialogs.Instance.HideLoading();
                        SubmitBtn.IsEnabled = true;
                    }
                };
                // A user who is not logged in sends the fixed id "c". A logged-in user sends the
                // parent id from the stored profile.
                string id = "c";
                if (IsLoggedIn)
                {
                    id = Helpers.Helpers.GetProfile().Parent.ParentId;
                }

                // The type is sent as the picker's selected text, not its index. The platform is
                // "Apple" on iOS and "Android" on every other runtime platform.
                await supportService.GetData($"{Constant.ServiceURL}feedback", new Dictionary<string, string> {
                    { "parent_id", id },
                    { "title", TitleField.Text },
                    { "email", EmailField.Text },
                    { "type", $"{TypePicker.SelectedItem}" },
                    { "platform", Device.RuntimePlatform == Device.iOS ? "Apple" : "Android" },
                    { "details", Details.Text },
                    { "device_info", GetDeviceData () }
                }, HttpMethod.Post);

            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("SubmitBtn_Clicked()", "Form data submission got failed on Service Request.", ex.Message, "HelpPage"));
            }
            finally
            {
                // This block runs whether the request returns or throws, so the overlay and button
                // are restored even if the callback never fires.
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
                SubmitBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reads the FAQs from storage, not from a passed value, so GetFAQs must save the data
        /// before calling this. Each entry becomes a Pair whose key is prefixed "Q: " and whose
        /// value is prefixed "A: ". An empty list leaves the view empty.
        /// </summary>
        private void DisplayFAQs()
        {
            Analytics.TrackEvent("Loading FAQs from app cache.");

            FAQs faqs = JsonConvert.DeserializeObject<FAQs>(IKVStorage.Load("faqs"));
            ObservableCollection<Pair> items = new ObservableCollection<Pair>();
            if (faqs.List.Count > 0)
            {
                foreach (var faq in faqs.List)
                {
                    items.Add(new Pair()
                    {
                        Key = $"Q: {faq.Question}",
                        Value = $"A: {faq.Answer}"
                    });
                }
            }
            FAQsList.ItemsSource = items;
        }

        /// <summary>
        /// Fetches FAQs in the background. Every failure is silent to the user: bad responses just
        /// return, and exceptions are only reported to Crashes. The existing cache and list stay as
        /// they were.
        /// </summary>
        private async void GetFAQs()
        {
            try
            {
                Analytics.TrackEvent("Loading FAQs from the server.");


                var api = new HttpServices();
                api.OnDataReceive += async (HttpServices sender, HttpResponseMessage response, string message) =>
                {
                    try
                    {
                        if (response == null || !response.IsSuccessStatusCode)
                        {
                            return;
                        }

                        string data = await response.Content.ReadAsStringAsync();

                        if (data == null)
                        {
                            return;
                        }
                        FAQs faqs = JsonConvert.DeserializeObject<FAQs>(data);
                        if (faqs == null)
                        {
                            return;
                        }
                        // Only a response with a success status and a non-null list reaches the
                        // save below, so the cache never holds a rejected reply.
                        if (!faqs.Status.ToLower().Equals("success"))
                        {
                            return;
                        }
                        if (faqs.List == null)
                        {
                            return;
                        }
                        // The raw JSON string is stored as received. DisplayFAQs re-parses it, so
                        // the next launch can show it without a network call.
                        IKVStorage.Save("faqs", data);
                        DisplayFAQs();
                    }
                    catch (Exception ex)
                    {
                        Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("GetFAQs()", "FAQs downloading got failed on Service Response.", ex.Message, "HelpPage"));
                    }
                    finally
                    {
                        // Hides the overlay that the constructor shows when no cache exists.
                        IsBusy = false;
                        UserDialogs.Instance.HideLoading();
                    }
                };
                // A GET request with no form fields.
                await api.GetData($"{Constant.ServiceURL}app_faq", null, HttpMethod.Get);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("FAQsServices.OnDataReceive()", "FAQs downloading got failed on Service Request.", ex.Message, "HelpPage"));
            }
            finally
            {
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Builds an HTML fragment using br and b tags. It lists the app version and build, then
        /// the device manufacturer, model, platform, OS version and idiom, and is sent as the
        /// device_info field.
        /// </summary>
        internal string GetDeviceData()
        {
            var device = CrossDeviceInfo.Current;
            return $"<br><b>App Information</b><br>App Version: {device.AppVersion}<br>Build Version: {device.AppBuild}<br><br><b>Device Information</b><br>Manufacturer: {device.Manufacturer}<br>Model: {device.Model}<br>Platform: {device.Platform}<br>OS Version: {device.Version}<br>Idiom: {device.Idiom}<br>";
        }

        /// <summary>
        /// Index 0 shows the FAQ list and index 1 shows the contact form, matching the order of
        /// PageSelector's items. The title changes only when the page shows its own title, that is,
        /// when not logged in.
        /// </summary>
        void Handle_SelectionChanged(object sender, Syncfusion.XForms.Buttons.SelectionChangedEventArgs e)
        {
            switch (e.Index)
            {
                case 0:
                    if (!IsLoggedIn)
                    {
                        Title = "FAQs";
                    }
                    FAQsView.IsVisible = true;
                    ContactView.IsVisible = false;

                    // Leaving the form for the FAQs hides any keyboard still open from the form's
                    // fields.
                    DependencyService.Get<IDismissKeyboard>().Dismiss();
                    Analytics.TrackEvent("FAQs View Opened.");
                    break;
                case 1:
                    if (!IsLoggedIn)
                    {
                        Title = "Contact Support";
                    }
                    ContactView.IsVisible = true;
                    FAQsView.IsVisible = false;
                    // Opening the form puts the cursor straight into the first field.
                    EmailField.Focus();
                    Analytics.TrackEvent("Contact Support Form Opened.");
                    break;
            }
        }

        void Handle_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Moves focus to the title field whenever this handler fires.
            TitleField.Focus();      
        }

        /// <summary>
        /// Chains focus through the form as each field is completed. The entry with StyleId "EF" is
        /// followed by the type picker, the entry with "TF" by the details editor, and the editor
        /// by submission. An invalid field shows an alert and keeps focus where it is.
        /// </summary>
        void Handle_Completed(object sender, EventArgs e)
        {
            if(sender is ExtendedEntry)
            {
                ExtendedEntry entry = sender as ExtendedEntry;
                if (entry.StyleId.Equals("EF"))
                {
                    if (!DataValidators.IsValidEmail(EmailField.Text))
                    {
                        // The alert is not awaited, so the method returns while it is still
                        // showing.
                        DisplayAlert(AppResources.AlertHeadingText, "Provided e-mail address is not valid. Please enter the valid e-mail address.", "OK");
                        return;
                    }
                    TypePicker.Focus();
                }
                else if (entry.StyleId.Equals("TF"))
                {
                    if (!DataValidators.IsValid(TitleField.Text))
                    {
                        DisplayAlert(AppResources.AlertHeadingText, "Title cannot be left empty. Please provide it to proceed.", "OK");
                        return;
                    }
                    Details.Focus();
                }
            }
            else if(sender is Editor)
            {
                if (!DataValidators.IsValid(Details.Text))
                {
                    DisplayAlert(AppResources.AlertHeadingText, "Details cannot be left empty. Please provide it to proceed.", "OK");
                    return;
                }
                // Submits directly from the editor. SubmitBtn_Clicked re-checks all four fields,
                // so an empty e-mail or unpicked type is still caught here.
                SubmitBtn_Clicked(sender, e);
            }
        }
    }
}
