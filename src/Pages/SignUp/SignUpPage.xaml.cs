/*
 * Phone-number sign-in done in two server calls. SendCodeBtn posts the number to "login". The
 * reply's JSON carries the code, which VerifyBtn compares with the typed one. On a match it saves
 * the user and LoadUserProfile posts to "profile"; a good answer there makes MainMenuPage the
 * app's main page. Each call uses a new HttpServices whose OnDataReceive handler carries the flow
 * on, and ReadResponse filters every answer. UserData and UserJson hold the login reply between
 * the steps. Auto sign-in skips the code and reuses the saved "user".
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
using DrariRix.Pages.Faqs;
using DrariRix.Pages.MainMenu;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.Statics;
using DrariRix.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Pages.SignUp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignUpPage : ContentPage
    {
        /// <summary>
        /// The chosen country. Its PhoneFormat length sets both the input limit and the length
        /// check.
        /// </summary>
        Country SelectedCountry;
        /// <summary>
        /// Null until a login reply or auto sign-in fills it. VerifyBtn refuses while it is null.
        /// </summary>
        Models.SignUp UserData;
        string UserJson;

        public SignUpPage()
        {
            InitializeComponent();

            var countries = Helpers.Helpers.GetCountries().List;
            // The country code saved at verification preselects the country. With none saved or no
            // match, the first country in the list is used, and First throws if the list is empty.
            SelectedCountry = countries.FirstOrDefault(x => x.PhoneCode == IKVStorage.Load("countrycode")) ?? countries.First();
            ShowSelectedCountry();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Analytics.TrackEvent("Sign In Page Loaded.");

            // The UserData check means a later appearance of this page does not load the profile
            // again.
            if (App.IsAutoLogin && UserData == null)
            {
                Analytics.TrackEvent("Auto Sign In.");
                UserJson = IKVStorage.Load("user");
                UserData = JsonConvert.DeserializeObject<Models.SignUp>(UserJson);
                LoadUserProfile();
            }
        }

        private void ShowSelectedCountry()
        {
            // The image name is the lower-case short name, so ShortName "US" gives "Flags/us.png".
            CountryCodeFlag.Source = Helpers.Helpers.GetImageFromResource($"Flags/{SelectedCountry.ShortName.ToLower()}.png");
            PhoneCC.Text = SelectedCountry.PhoneCode;
            Phone.Placeholder = SelectedCountry.PhoneFormat;
            // Limiting the input to the format's length lets the user type no more than
            // SendCodeBtn accepts.
            Phone.MaxLength = SelectedCountry.PhoneFormat.Length;
        }

        private async void CountryCodeFlag_Clicked(object sender, EventArgs e)
        {
            var countryView = new CountryView
            {
                FlowDirection = FlowDirection
            };
            countryView.Country_Selected += (country) =>
            {
                SelectedCountry = country;
                ShowSelectedCountry();
            };
            await Navigation.PushModalAsync(new NavigationPage(countryView)
            {
                BarBackgroundColor = Palette.AltTheme,
                BarTextColor = Color.White
            });
        }

        private async void SendCodeBtn_Clicked(object sender, EventArgs e)
        {
            // Digits only, and exactly as many as PhoneFormat has characters. The alert is given
            // that count.
            if (!DataValidators.IsOnlyDigits(Phone.Text) || Phone.Text.Length != SelectedCountry.PhoneFormat.Length)
            {
                await DisplayAlert(AppResources.AlertHeadingText, string.Format(AppResources.InvalidPhoneMessage, SelectedCountry.PhoneFormat.Length), AppResources.OK);
                return;
            }

            try
            {
                Analytics.TrackEvent("Requested Sign In Code.");
                UserDialogs.Instance.ShowLoading("Sending Code ...");
                HttpServices httpServices = new HttpServices();
                httpServices.OnDataReceive += LoginService_OnDataReceive;
                // The number is sent as the country code without '+' followed by the typed digits,
                // so "+44" and "7700900123" give "447700900123". GetData calls the handler before
                // it returns. The handler runs up to its first pending await, so HideLoading may
                // run while a handler's alert is still showing.
                await httpServices.GetData(Constant.ServiceURL + "login", new Dictionary<string, string>
                {
                    { "phone", SelectedCountry.PhoneCode.Replace("+", string.Empty) + Phone.Text },
                    { "uuid", DependencyService.Get<IDevice>().GetIdentifier() }
                }, HttpMethod.Post);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("SendCodeBtn_Clicked()", "Sign in got failed on Service Request.", ex.Message, nameof(SignUpPage)));
            }
            finally
            {
                UserDialogs.Instance.HideLoading();
            }
        }

        private async void LoginService_OnDataReceive(HttpServices sender, HttpResponseMessage response, string message)
        {
            try
            {
                var data = await ReadResponse(response, message);
                if (data == null)
                    return;

                // The raw JSON is kept so that VerifyBtn can save it unchanged as "user".
                UserJson = data;
                UserData = JsonConvert.DeserializeObject<Models.SignUp>(data);
                Code.Text = string.Empty;
                Code.IsVisible = true;
                VerifyBtn.IsVisible = true;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("LoginService_OnDataReceive()", "Sign in got failed on Service Response.", ex.Message, nameof(SignUpPage)));
            }
        }

        private async void VerifyBtn_Clicked(object sender, EventArgs e)
        {
            // The typed code, trimmed, must equal the server's code exactly. A null UserData means
            // no code has been received yet.
            if (UserData == null || !UserData.Code.Equals(Code.Text?.Trim()))
            {
                Analytics.TrackEvent("Wrong Sign In Code.");
                await DisplayAlert(AppResources.AlertHeadingText, AppResources.WrongCodeMessage, AppResources.OK);
                return;
            }

            // These are saved before the profile loads. "user" is what auto sign-in reads back,
            // and "countrycode" preselects the country in the constructor next time.
            IKVStorage.Save("version", "1");
            IKVStorage.Save("user", UserJson);
            IKVStorage.Save("login", "yes");
            IKVStorage.Save("countrycode", SelectedCountry.PhoneCode);
            IKVStorage.Save("child", "0");
            LoadUserProfile();
        }

        /// <summary>
        /// async void: callers do not wait for it, and a failure is only reported to Crashes. The
        /// "relation" field carries UserData.Login.
        /// </summary>
        private async void LoadUserProfile()
        {
            try
            {
                UserDialogs.Instance.ShowLoading("Loading Profile ...");
                HttpServices httpServices = new HttpServices();
                httpServices.OnDataReceive += ProfileService_OnDataReceive;
                await httpServices.GetData(Constant.ServiceURL + "profile", new Dictionary<string, string> { { "parent_id", UserData.ParentId }, { "relation", UserData.Login } }, HttpMethod.Post);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("LoadUserProfile()", "Loading User Profile got failed on Service Request.", ex.Message, nameof(SignUpPage)));
            }
            finally
            {
                UserDialogs.Instance.HideLoading();
            }
        }

        private async void ProfileService_OnDataReceive(HttpServices sender, HttpResponseMessage response, string message)
        {
            try
            {
                var data = await ReadResponse(response, message);
                if (data == null)
                    return;

                IKVStorage.Save("profile", data);
                // Clearing IsAutoLogin and replacing MainPage removes the sign-in page from view
                // for good.
                App.IsAutoLogin = false;
                Analytics.TrackEvent("Signed In.");
                Application.Current.MainPage = new MainMenuPage();
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("ProfileService_OnDataReceive()", "Loading User Profile got failed on Service Response.", ex.Message, nameof(SignUpPage)));
            }
        }

        //Reads the server's answer: the json when it is a success, else shows the reason and gives null.
        private async Task<string> ReadResponse(HttpResponseMessage response, string message)
        {
            // A null response means the request threw; message then holds the exception's text
            // rather than a reason phrase.
            if (response == null || !response.IsSuccessStatusCode)
            {
                await DisplayAlert(AppResources.ErrorHeadingText, message, AppResources.OK);
                return null;
            }

            var data = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<Response>(data);
            // Status is compared in lower case, so "Success" passes. The server's Message is shown
            // when present, otherwise the HTTP message. A body that is not JSON throws into the
            // caller's catch.
            if (result == null || result.Status == null || !result.Status.ToLower().Equals("success"))
            {
                await DisplayAlert(AppResources.AlertHeadingText, result?.Message ?? message, AppResources.OK);
                return null;
            }

            // The raw text is returned so that each caller can parse it into its own model.
            return data;
        }

        private async void HelpBtn_Clicked(object sender, EventArgs e)
        {
            Analytics.TrackEvent("Opened Help before Sign In.");
            await Navigation.PushModalAsync(new NavigationPage(new HelpPage())
            {
                BarBackgroundColor = Palette.MainTheme,
                BarTextColor = Color.Black
            });
        }
    }
}
