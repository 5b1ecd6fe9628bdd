/*
 * Lets the user pick the app language from a list bound to a LanguageViewModel, then go on to
 * sign-up. Choosing an item maps its list position to a culture, stores the choice under the
 * "language" key, sets the page's text direction and logs an analytics event. It then shows a
 * notice and loads the XAML again. The Agree button opens the sign-up page modally and passes on
 * the current flow direction, so a right-to-left choice carries over.
 */
using Microsoft.AppCenter.Analytics;
using DrariRix.Models;
using DrariRix.Pages.SignUp;
using System;
using Plugin.Multilingual;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.ViewModels;

namespace DrariRix.Pages.Welcome
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WelcomePage : ContentPage
    {
        LanguageViewModel viewModel;

        public WelcomePage()
        {
            InitializeComponent();

            viewModel = new LanguageViewModel();
            BindingContext = viewModel;

        }

        protected override void OnAppearing()
        {
            Analytics.TrackEvent("Welcome Page Loaded");
            base.OnAppearing();
        }

        void LanguageList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // The tapped item's position in MenuItems picks the case: 0 is the device culture, 1
            // is English and 2 is Arabic; anything else matches no case, but the notice and reload
            // below still run.
            switch (viewModel.MenuItems.IndexOf(e.SelectedItem as Item))
            {
                case 0:
                    ///Language settings for system
                    AppResources.Culture = CrossMultilingual.Current.DeviceCultureInfo;
                    // "default" is stored instead of a culture name, recording that the device
                    // culture is followed.
                    IKVStorage.Save("language", "default");
                    FlowDirection = FlowDirection.LeftToRight;
                    
                    Analytics.TrackEvent("Default Language Selected.");
                    break;
                case 1:
                    ///Language settings for English
                    AppResources.Culture = new System.Globalization.CultureInfo("en");
                    IKVStorage.Save("language", "en");
                    FlowDirection = FlowDirection.LeftToRight;
                    
                    Analytics.TrackEvent("English Language Selected."); 
                    break;
                case 2:
                    ///Language settings for Arabic
                    AppResources.Culture = new System.Globalization.CultureInfo("ar");
                    IKVStorage.Save("language", "ar");
                    FlowDirection = FlowDirection.RightToLeft;
                   
                    Analytics.TrackEvent("Arabic Language Selected.");
                    break;
                default:
                    break;
            }
            
            // These strings are read after the culture is set, so they appear in the chosen
            // language.
            DisplayAlert(AppResources.ApplicationShortTitle, AppResources.LanguageShiftMessage, AppResources.OK);
            // Loading the XAML again makes its resource text pick up the new culture.
            InitializeComponent();
        }

        void Agree_Clicked(System.Object sender, System.EventArgs e)
        {
            Analytics.TrackEvent("Clicked on Agree button.");
            Navigation.PushModalAsync(new SignUpPage
            {
                FlowDirection = this.FlowDirection
            });
        }
    }
}
