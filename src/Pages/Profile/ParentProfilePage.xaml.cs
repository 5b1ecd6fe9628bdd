/*
 * Shows and edits a parent's profile (name, phone, email, address and pickup coordinates) and
 * posts the changes to the server. The constructor picks the stored country, loads the profile and
 * attaches handlers before LoadData fills the fields, so filling them also triggers the per-field
 * validation. Each text change or completed entry updates a validity flag and calls CheckChanges.
 * CheckChanges compares the controls and Location with the loaded Parent to decide whether Proceed
 * and the verify toggle are shown, and it refreshes the progress bar. SaveProfile sends the
 * request, and only a successful reply copies the entered values back into the Parent. The back
 * button asks for confirmation while unsaved changes remain.
 */
using Acr.UserDialogs;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using DrariRix.Helpers;
using DrariRix.Models;
using DrariRix.Pages.Maps;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.Statics;
using DrariRix.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Pages.Profile
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ParentProfilePage : ContentPage
    {
        /// <summary>
        /// Profile as last saved; CheckChanges compares against it, and it is changed only after
        /// the server accepts an update.
        /// </summary>
        private readonly Parent _parent;
        /// <summary>
        /// Decides the phone code, flag and the exact length a phone number must have.
        /// </summary>
        private Country SelectedCountry;
        /// <summary>
        /// Validity flags set by the field handlers and LoadData; ProceedBtn_Clicked refuses to
        /// save unless all four are true.
        /// </summary>
        private bool IsNameValid;
        private bool IsPhoneValid;
        private bool IsEmailValid;
        private bool IsAddressValid;
        /// <summary>
        /// True when any control or Location differs from _parent; drives Proceed and verify
        /// visibility and the back-button prompt.
        /// </summary>
        private bool IsChangesOccurred;
        /// <summary>
        /// Percentage shown in ProgressBar, rebuilt from scratch by each UpdateProgress call.
        /// </summary>
        private int Progress;
        /// <summary>
        /// Current pickup point as "latitude,longitude"; static, so its value is shared across
        /// instances of this page rather than held per page.
        /// </summary>
        public static string Location = string.Empty;
        /// <summary>
        /// Return value of OnBackButtonPressed; true cancels the default back navigation.
        /// </summary>
        private bool _cannotExit;

        public ParentProfilePage()
        {
            Countries countries = Helpers.Helpers.GetCountries();
            // Matches the stored country code against each country's PhoneCode; FirstOrDefault
            // yields null when none match.
            SelectedCountry = countries.List.FirstOrDefault(x => x.PhoneCode == Services.IKVStorage.Load("countrycode"));

            // Must run before any control such as Name or Phone is touched below.
            InitializeComponent();

            Models.Profile profile = Helpers.Helpers.GetProfile();
            _parent = profile?.Parent;
            // Starts Location from the saved coordinates, so CheckChanges sees no location change
            // until Location is replaced.
            Location = $"{_parent.Latitude},{_parent.Longitude}";

            #region Events
            Name.TextChanged += Name_TextChanged;
            Phone.TextChanged += Phone_TextChanged;
            Email.TextChanged += Email_TextChanged;
            Address.TextChanged += Address_TextChanged;

            Name.Completed += Name_Completed;
            Phone.Completed += Phone_Completed;
            Email.Completed += Email_Completed;
            Address.Completed += Address_Completed;

            CountryCodeFlag.Clicked += CountryCodeFlag_Clicked;
            ProceedBtn.Clicked += ProceedBtn_Clicked;
            Title = "My Profile";
            #endregion

            SetLocationBtn.Clicked += SetLocationBtn_Clicked;

            // Runs after the handlers are attached, so each Text it assigns raises TextChanged and
            // re-runs validation and CheckChanges.
            LoadData();
        }

        #region UI Events

        /// <summary>
        /// Checks run in a fixed order (field validity, then location, then the verify toggle), and
        /// only the first failure is reported before returning.
        /// </summary>
        private async void ProceedBtn_Clicked(object sender, EventArgs e)
        {

            if (!IsNameValid || !IsEmailValid || !IsPhoneValid || !IsAddressValid)
            {
                await DisplayAlert("Alert", "Please fill the required information properly.", "OK");
                return;
            }

            if(!IsLocationProvided())
            {
                await DisplayAlert("Alert", "Please set th pick up point properly.", "OK");
                return;
            }

            if(!VerifyOption.IsToggled)
            {
                await DisplayAlert("Alert", "Please verify that the provided information is correct.", "OK");
                return;
            }

            SaveProfile();

        }

        /// <summary>
        /// Opens the pickup page with the current Location; OnAppearing re-runs CheckChanges when
        /// this page shows again.
        /// </summary>
        private void SetLocationBtn_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new SetPickupPointPage(Location));
        }

        /// <summary>
        /// Called for its side effects: IsLocationProvided refreshes the location status labels,
        /// and UpdateProgress and the visibility updates follow from the comparison.
        /// </summary>
        private void CheckChanges()
        {
            IsLocationProvided();
            IsChangesOccurred = _parent.Name != Name.Text ||
                                _parent.Phone != $"{PhoneCC.Text.Replace("+","")}{Phone.Text}" ||
                                _parent.Email != Email.Text ||
                                _parent.Address != Address.Text  ||
                                Location != $"{_parent.Latitude},{_parent.Longitude}" ;
                                
            UpdateProgress();
            ProceedBtn.IsVisible = IsChangesOccurred;
            VerifyView.IsVisible = IsChangesOccurred;
        }

        /// <summary>
        /// Weights are 15+30+10+45 = 100. For example, valid name and email with a location set
        /// give 15+30+45 = 90. Phone validity does not add to the total.
        /// </summary>
        private void UpdateProgress()
        {
            Progress = 0;
            if (IsNameValid) Progress += 15;
            if (IsEmailValid) Progress += 30;
            if (IsAddressValid) Progress += 10;
            if (IsLocationProvided()) Progress += 45;
           
            ProgressBar.Progress = Progress;
        }

        /// <summary>
        /// A location counts as provided only when both helper checks pass. Besides returning the
        /// result, it switches the status icon, label colours and the button text between "Set" and
        /// "View".
        /// </summary>
        private bool IsLocationProvided()
        {
            if(!Helpers.Helpers.IsLocationParseable(Location) || !Helpers.Helpers.IsLocationAvailable(Location))
            {
                LocationStatusIcon.Text = "ep-cross";
                LocationStatusIcon.TextColor = Color.Red;
                LocationStatus.Text = "Not Set";
                LocationStatus.TextColor = Color.Red;
                SetLocationBtn.Text = "Set";
                return false;
            }
            else
            {
                LocationStatusIcon.Text = "ep-check";
                LocationStatusIcon.TextColor = Color.Green;
                LocationStatus.Text = "Done";
                LocationStatus.TextColor = Color.Green;
                SetLocationBtn.Text = "View";
                return true;
            }

            
        }



        /// <summary>
        /// Runs each time the page becomes visible, including on return from pages pushed from
        /// here, so the status and buttons reflect the current Location.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            DependencyService.Get<IUserInterface>().SetStatusBar(Palette.MainTheme, true);
            CheckChanges();
        }

        /// <summary>
        /// Shows a loading dialog, registers the response handler, then posts the update. Errors
        /// thrown while building or sending the request are caught below, while errors from the
        /// reply are caught inside the handler.
        /// </summary>
        private async void SaveProfile()
        {
            try
            {
                Analytics.TrackEvent("Parent Profile Saving/Commiting Changes on Server.");
                IsBusy = true;
                UserDialogs.Instance.ShowLoading("Saving ... ");
                var service = new HttpServices();
                // Handles the reply in three stages (HTTP status, non-null body, then a "status"
                // field equal to "success" ignoring case); any failure shows the same alert and
                // leaves _parent unchanged.
                service.OnDataReceive += async (sender, response, message) =>
                {
                    try
                    {
                        IsBusy = false;
                        UserDialogs.Instance.HideLoading();

                        if (response == null || !response.IsSuccessStatusCode)
                        {
                            await DisplayAlert($"{AppResources.AlertHeadingText}", "Sorry, unable to update parent profile. Please try again later.", $"{AppResources.OK}");
                            return;
                        }

                        string data = await response.Content.ReadAsStringAsync();
                        if (data == null)
                        {
                            await DisplayAlert($"{AppResources.AlertHeadingText}", "Sorry, unable to update parent profile. Please try again later.", $"{AppResources.OK}");
                            return;
                        }

                        var objResponse = JsonConvert.DeserializeObject<Response>(data);
                        if (!objResponse.Status.ToLower().Equals("success"))
                        {
                            await DisplayAlert($"{AppResources.AlertHeadingText}", "Sorry, unable to update parent profile. Please try again later.", $"{AppResources.OK}");
                            return;
                        }

                        // After a successful save, the entered values are copied into _parent.
                        // With Location "1.5,2.5", latitude "1.5" and longitude "2.5" are stored,
                        // so the CheckChanges call below finds no difference and hides Proceed and
                        // the verify view.
                        _parent.Name = Name.Text;
                        _parent.Phone = $"{PhoneCC.Text.Replace("+","")}{Phone.Text}";
                        _parent.Email = Email.Text;
                        _parent.Address = Address.Text;
                        _parent.Latitude = Location.Split(',').ElementAt(0);
                        _parent.Longitude = Location.Split(',').ElementAt(1);
                        CheckChanges();
                        await DisplayAlert($"{AppResources.AlertHeadingText}", "Profile has been saved successfully.", $"{AppResources.OK}");
                    }
                    catch (Exception ex)
                    {
                        // Also covers deserialisation errors or a missing Status in the reply; the
                        // error is reported to App Center before the alert.
                        Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("UpdateDataService.OnDataReceive()", $"Saving parent profile data got failed on Service Response.", ex.Message, "ParentProfilePage"));
                        await DisplayAlert($"{AppResources.AlertHeadingText}", "Sorry, unable to update parent profile. Please try again later.", $"{AppResources.OK}");
                    }
                };

                // The stored "user" record provides the Login value sent as "relation".
                var user = JsonConvert.DeserializeObject<Models.SignUp>(IKVStorage.Load("user"));
                var uri = $"{Constant.ServiceURL}parent_profile_update";
                var parameters = new Dictionary<string, string>
                    {
                        { "parent_id", _parent.ParentId },
                        { "name", Name.Text },
                        { "phone", $"{PhoneCC.Text}{Phone.Text}" },
                        { "email", Email.Text },
                        { "address", Address.Text },
                        { "lat", Location.Split(',').ElementAt(0) },
                        { "lng", Location.Split(',').ElementAt(1) },
                        { "relation", user.Login }
                    };
                await service.GetData(uri, parameters, HttpMethod.Post);
            }
            catch (Exception ex)
            {
                await DisplayAlert($"{AppResources.ErrorHeadingText}", "Sorry, unable to update parent profile. Please try again later.", $"{AppResources.OK}");
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("SaveProfile()", $"Saving parent profile data got failed on Service Request.", ex.Message, "ParentProfilePage"));
            }
            finally
            {
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }

        private void CountryCodeFlag_Clicked(object sender, EventArgs e)
        {
            SelectCountry();
        }

        /// <summary>
        /// CheckChanges runs before validation here, so the progress bar uses the flag left by the
        /// last text change. Addresses over 200 characters fail, so 200 passes and 201 does not.
        /// </summary>
        private void Address_Completed(object sender, EventArgs e)
        {
            CheckChanges();
            if (!DataValidators.IsValid(Address.Text) || Address.Text.Length > 200)
            {
                Address.BackgroundColor = Color.Pink;
                IsAddressValid = false;
            }
            else
            {
                Address.BackgroundColor = Color.LightGreen;
                IsAddressValid = true;
            }
        }

        /// <summary>
        /// On a valid email, focus moves to Address, continuing the Name → Phone → Email → Address
        /// chain.
        /// </summary>
        private void Email_Completed(object sender, EventArgs e)
        {
            CheckChanges();
            if (!DataValidators.IsValidEmail(Email.Text))
            {
                Email.BackgroundColor = Color.Pink;
                IsEmailValid = false;
            }
            else
            {
                Address.Focus();
                Email.BackgroundColor = Color.LightGreen;
                IsEmailValid = true;
            }
        }

        /// <summary>
        /// Phone must be digits only and exactly as long as the country's format string. On failure
        /// the text is cleared and the format is shown as the placeholder; on success focus moves
        /// to Email.
        /// </summary>
        private void Phone_Completed(object sender, EventArgs e)
        {
            CheckChanges();
            if (!DataValidators.IsOnlyDigits(Phone.Text) || Phone.Text.Length != SelectedCountry.PhoneFormat.Length)
            {
                Phone.BackgroundColor = Color.Pink;
                Phone.Placeholder = SelectedCountry.PhoneFormat;
                Phone.Text = string.Empty;
                IsPhoneValid = false;
            }
            else
            {
                Email.Focus();
                Phone.BackgroundColor = Color.LightGreen;
                IsPhoneValid = true;
            }
        }

        /// <summary>
        /// On a valid name, focus moves to Phone.
        /// </summary>
        private void Name_Completed(object sender, EventArgs e)
        {
            CheckChanges();
            if (!DataValidators.IsValid(Name.Text))
            {
                Name.BackgroundColor = Color.Pink;
                IsNameValid = false;
            }
            else
            {
                Phone.Focus();
                Name.BackgroundColor = Color.LightGreen;
                IsNameValid = true;
            }
        }

        /// <summary>
        /// Same 200-character rule as Address_Completed, but validation runs before CheckChanges,
        /// so progress uses the new flag.
        /// </summary>
        private void Address_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!DataValidators.IsValid(Address.Text) || Address.Text.Length > 200)
            {
                Address.BackgroundColor = Color.Pink;
                IsAddressValid = false;
            }
            else
            {
                Address.BackgroundColor = Color.LightGreen;
                IsAddressValid = true;
            }
            CheckChanges();
        }

        private void Email_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!DataValidators.IsValidEmail(Email.Text))
            {
                Email.BackgroundColor = Color.Pink;
                IsEmailValid = false;
            }
            else
            {
                Email.BackgroundColor = Color.LightGreen;
                IsEmailValid = true;
            }
            CheckChanges();
        }

        /// <summary>
        /// Unlike the other TextChanged handlers, CheckChanges runs before the check, and the text
        /// is not cleared on failure.
        /// </summary>
        private void Phone_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckChanges();
            if (!DataValidators.IsOnlyDigits(Phone.Text) || Phone.Text.Length != SelectedCountry.PhoneFormat.Length)
            {
                Phone.BackgroundColor = Color.Pink;
                IsPhoneValid = false;
            }
            else
            {
                Phone.BackgroundColor = Color.LightGreen;
                IsPhoneValid = true;
            }
        }

        private void Name_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!DataValidators.IsValid(Name.Text))
            {
                Name.BackgroundColor = Color.Pink;
                IsNameValid = false;
            }
            else
            {
                Name.BackgroundColor = Color.LightGreen;
                IsNameValid = true;
            }
            CheckChanges();
        }

        /// <summary>
        /// Opens the country picker modally inside its own NavigationPage with the same
        /// FlowDirection as this page; the choice comes back through Country_Selected.
        /// </summary>
        private async void SelectCountry()
        {
            var countryView = new CountryView
            {
                FlowDirection = FlowDirection
            };
            var page = new NavigationPage(countryView);
            page.BarBackgroundColor = Palette.AltTheme;
            page.BarTextColor = Color.White;
            countryView.Country_Selected += CountryView_CountrySelected;
            await Navigation.PushModalAsync(page);
        }

        /// <summary>
        /// Replacing the country also clears the phone text, since its length rule changes.
        /// </summary>
        private void CountryView_CountrySelected(Country country)
        {
            SelectedCountry = country;
            ShowSelectedCountry();
        }

        private void ShowSelectedCountry()
        {
            CountryCodeFlag.Source = Helpers.Helpers.GetImageFromResource($"Flags/{SelectedCountry.ShortName.ToLower()}.png");
            PhoneCC.Text = SelectedCountry.PhoneCode;
            Phone.Placeholder = SelectedCountry.PhoneFormat;
            // Caps input at the format's length, for example 10 for a 10-character format, or 15
            // when the country has no format.
            Phone.MaxLength = SelectedCountry.PhoneFormat == null ? 15 : SelectedCountry.PhoneFormat.Length;
            // Clearing the text raises Phone_TextChanged, which marks the phone invalid until a
            // new number is typed.
            Phone.Text = string.Empty;
        }

        /// <summary>
        /// The result is decided at once, before the dialog is answered. With unsaved changes it
        /// returns true to block the default back action. Choosing "Proceed" then pops the page
        /// directly.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            CheckChanges();
            _cannotExit = IsChangesOccurred;
            if (IsChangesOccurred)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (await DisplayAlert("Alert", "App detected unsaved changes. Do you still want to continue? All changes will be lost.", "Proceed", "No"))
                    {
                        _cannotExit = false;
                        await Navigation.PopAsync();
                    }
                });

            }
            return _cannotExit;
        }
        #endregion

        #region Handlers
        /// <summary>
        /// Validates the stored profile values rather than the controls. A field is filled only
        /// when its stored value passes, so invalid data leaves the field empty and marked pink.
        /// </summary>
        private void LoadData()
        {
            IsLocationProvided();

            #region Showing Selected Country Information
            ShowSelectedCountry();
            #endregion

            #region NAME
            if (!DataValidators.IsValid(_parent.Name))
            {
                Name.BackgroundColor = Color.Pink;
                IsNameValid = false;
                // Only turns a null Text into an empty string; no stored value is shown.
                if (string.IsNullOrEmpty(Name.Text))
                    Name.Text = string.Empty;
            }
            else
            {
                Name.BackgroundColor = Color.LightGreen;
                Name.Text = _parent.Name;
                IsNameValid = true;
            }
            #endregion

            #region Phone
            // Drops the code digits from the stored number, which is kept without "+". For
            // example, with PhoneCC "+44", Remove(0, 2) turns "447700900123" into "7700900123".
            var mainPhone = string.IsNullOrEmpty(_parent.Phone) ? string.Empty : _parent.Phone.Remove(0, PhoneCC.Text.Length-1);

            if (string.IsNullOrEmpty(_parent.Phone) || string.IsNullOrWhiteSpace(_parent.Phone))
            {
                Phone.BackgroundColor = Color.Pink;
                IsPhoneValid = false;
                if (string.IsNullOrEmpty(Phone.Text))
                    Phone.Text = string.Empty;
            }
            else if (!DataValidators.IsOnlyDigits(_parent.Phone) || mainPhone.Length != SelectedCountry.PhoneFormat.Length)
            {
                Phone.BackgroundColor = Color.Pink;
                IsPhoneValid = false;
                if (string.IsNullOrEmpty(Phone.Text))
                    Phone.Text = string.Empty;
            }
            else
            {
                Phone.Text = mainPhone;
                Phone.BackgroundColor = Color.LightGreen;
                IsPhoneValid = true;
            }

            #endregion

            #region Email
            if (!DataValidators.IsValidEmail(_parent.Email))
            {
                if (string.IsNullOrEmpty(Email.Text))
                    Email.Text = string.Empty;
                Email.BackgroundColor = Color.Pink;
                IsEmailValid = false;
            }
            else
            {
                Email.BackgroundColor = Color.LightGreen;
                Email.Text = _parent.Email;
                IsEmailValid = true;
            }
            #endregion

            #region Address
            if (!DataValidators.IsValid(_parent.Address))
            {
                if (string.IsNullOrEmpty(Address.Text))
                    Address.Text = string.Empty;
                Address.BackgroundColor = Color.Pink;
                IsAddressValid = false;
            }
            else
            {
                Address.BackgroundColor = Color.LightGreen;
                Address.Text = _parent.Address;
                IsAddressValid = true;
            }

            #endregion
        }
        #endregion

    }
}
