/*
 * Shows a company profile page with an image banner, grouped "about" sections, contact entries
 * with a map, and social links, all filled from one JSON company record. On appearing, any record
 * cached under the "about" key is rendered at once, and a server request is always sent as well.
 * The response handler overwrites the cache, downloads the gallery images and renders again
 * through the same ShowData path. Rendering also starts a repeating banner timer, and a segment
 * control switches which of the stacked views is visible.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.GoogleMaps;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Newtonsoft.Json;
using Acr.UserDialogs;
using DrariRix.Models;
using DrariRix.Services;
using DrariRix.Statics;
using DrariRix.Helpers;
using DrariRix.Pages.Maps;

namespace DrariRix.Pages.About
{
    public partial class AboutPage : ContentPage
	{
		/// <summary>
		/// Read once in the constructor; its Parent supplies the company id, name and header image
		/// used by every request and render.
		/// </summary>
		private readonly Models.Profile profile;
        /// <summary>
        /// Rebuilt on each ShowData call: every About entry becomes its own group holding a single
        /// item with the same heading.
        /// </summary>
        private ObservableCollection<GroupedAboutModel> GroupedData { get; set; }
        /// <summary>
        /// Entry order is significant, because LocateView_ItemSelected picks its action from an
        /// item's position in this collection rather than from its Id.
        /// </summary>
        private ObservableCollection<ListViewItem> ContactItems { get; set; }
        private List<Gallery> GalleryImages;
        private Company companyData;
        /// <summary>
        /// Position in GalleryImages of the picture now shown in the banner; the timer advances it
        /// and wraps it back to zero.
        /// </summary>
        private int BannerIndex;
        /// <summary>
        /// True while the page is on screen; the banner timer reads it on each tick to decide
        /// whether to keep running.
        /// </summary>
        private bool IsSliderRotationOn;
        /// <summary>
        /// Set while a banner timer exists, so that ShowData can run for both the cached and the
        /// fresh record without starting a second timer.
        /// </summary>
        private bool IsSliderTimerRunning;

        /// <summary>
        /// Location holds "latitude,longitude" as one string, which LoadMaps splits on the comma
        /// and which is passed on to MapPage.
        /// </summary>
        private string Location, Address, CompanyName;

        public AboutPage()
        {
            InitializeComponent();
            profile = Helpers.Helpers.GetProfile();
            // The stream factory runs when the image is loaded, reading the locally stored file
            // whose name is the company image prefixed with "c".
            HeaderImage.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IFileManager>().LoadBytesFromFile("c" + profile.Parent.CompanyImage)));
            HeaderText.Text = profile.Parent.CompanyName;
            // The order of these labels must match the index cases in
            // SegmentView_SelectionChanged: 0 overview, 1 contact, 2 social.
            PageSelector.ItemsSource = new List<string>(new string[] { "Overview", "Contact Us", "Social @" });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Analytics.TrackEvent("About Us Page Loaded");
            // With nothing cached, a blocking loading dialog and the empty-state view are shown
            // until the server reply arrives; otherwise the cached record is drawn straight away.
            if (String.IsNullOrEmpty(IKVStorage.Load("about")))
            {
                UserDialogs.Instance.ShowLoading("Loading ...", MaskType.Black);
                NoInfoView.IsVisible = true;
                AboutView.IsVisible = false;
            }
            else
            {
                LoadAboutDataFromCache();
            }
            // Runs in both branches, so the cached content is always refreshed from the server.
            LoadAboutDataFromServer();
            IsSliderRotationOn = true;
        }

        protected override void OnDisappearing()
        {
            Analytics.TrackEvent("About Us Page Unloaded");
            base.OnDisappearing();
            // Does not stop the timer directly; the next tick sees this flag and ends the timer.
            IsSliderRotationOn = false;
        }

        private async void LoadAboutDataFromServer()
        {
            try
            {
                Analytics.TrackEvent("Loading About Us Data From the Server");
                IsBusy = true;
                var service = new HttpServices();
                // The reply is handled in AboutDataService_OnDataReceive; the finally block below
                // can run before or after that handler, and both hide the loading dialog.
                service.OnDataReceive += AboutDataService_OnDataReceive;
                await service.GetData(Constant.ServiceURL + "about_us", new Dictionary<string, string> {
                    {"company_id", profile.Parent.CompanyId}
                }, System.Net.Http.HttpMethod.Post);
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception, Helpers.Helpers.GetCrashInfoDictionary("LoadAboutDataFromServer()", "Downloading about us data got failed while loading from device app cache.", exception.Message, nameof(AboutPage)));
            }
            finally
            {
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }

        private async void AboutDataService_OnDataReceive(HttpServices sender, System.Net.Http.HttpResponseMessage response, string message)
        {
            try
            {
                // A failed or missing response leaves the cached data and the current views
                // unchanged.
                if (response == null || !response.IsSuccessStatusCode) return;
                var content = await response.Content.ReadAsStringAsync();
                if (content == null) return;

                // The raw JSON is cached before it is parsed, so the next visit renders it through
                // LoadAboutDataFromCache even if this render fails.
                IKVStorage.Save("about", content);
                companyData = JsonConvert.DeserializeObject<Company>(content);
                if (companyData == null) return;

                if (companyData?.Gallery?.Count > 0)
                {
                    // Inside this block the gallery count is above zero, so the header is always
                    // hidden and the banner shown here.
                    HeaderView.IsVisible = companyData.Gallery.Count == 0;
                    BannerView.IsVisible = companyData.Gallery.Count > 0;
                    BannerProgress.IsRunning = true;
                    GalleryImages = companyData.Gallery;

                    // Each gallery picture is downloaded in order on a background task, stored
                    // under its name prefixed with "b", and all downloads finish before ShowData
                    // reads those files.
                    await System.Threading.Tasks.Task.Run(async () =>
                    {
                        foreach (var item in companyData.Gallery)
                        {
                            await Helpers.Helpers.DownloadImage("b" + item.Picture, "gallery/" + profile.Parent.CompanyId + "/" + item.Picture);
                        }
                    });
                }
                ShowData();
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception, Helpers.Helpers.GetCrashInfoDictionary("LoadAboutDataFromServer()", "Downloading about us data got failed on Service Response.", exception.Message, nameof(AboutPage)));
            }
            finally
            {
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }

        private void LoadAboutDataFromCache()
        {
            try
            {
                var content = IKVStorage.Load("about");
                companyData = JsonConvert.DeserializeObject<Company>(content);

                // Also reached when nothing is cached, leaving only the empty-state view visible.
                if (companyData == null)
                {
                    NoInfoView.IsVisible = true;
                    AboutView.IsVisible = false;
                    return;
                }

                Analytics.TrackEvent("Loading About Us Data from Cache");
                GalleryImages = companyData.Gallery;
                ShowData();
            }
            catch (Exception exception)
            {
                Crashes.TrackError(exception, Helpers.Helpers.GetCrashInfoDictionary("LoadAboutDataFromCache()", "Loading about us data got failed on Service Request.", exception.Message, nameof(AboutPage)));
            }
        }

        private void ShowData()
        {
            Analytics.TrackEvent("Displaying About Us Data.");

            // Shows whichever picture BannerIndex currently points to, loaded from the
            // "b"-prefixed file saved by the download loop.
            Banner.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IFileManager>().LoadBytesFromFile("b" + GalleryImages.ElementAt(BannerIndex).Picture)));

            if (companyData?.SocialMedia?.Count > 0)
            {
                var items = new ObservableCollection<SocialMedia>();
                foreach (var item in companyData.SocialMedia)
                {
                    items.Add(item);
                }
                SocialView.ItemsSource = items;
            }

            // For example, latitude 33.5 and longitude -7.6 give "33.5,-7.6", the form LoadMaps
            // splits apart again.
            Location = companyData.CompanyInformation.Latitude + "," + companyData.CompanyInformation.Longitude;
            CompanyName = profile.Parent.CompanyName;
            Address = companyData.CompanyInformation.Address;

            // Position 2 (address) has no selection action; 0 sends mail, 1 places a call and 3
            // opens the website.
            ContactItems = new ObservableCollection<ListViewItem>
            {
                new ListViewItem {Id = 0, Icon = Helpers.Helpers.GetImageFromResource("Assets/message.png"), Key = "Email : ",Value = companyData.CompanyInformation.Email},
                new ListViewItem {Id = 1, Icon = Helpers.Helpers.GetImageFromResource("Assets/phone-call.png"), Key = "Contact : ",Value = companyData.CompanyInformation.Phone},
                new ListViewItem {Id = 2, Icon = Helpers.Helpers.GetImageFromResource("Assets/address.png"), Key = "Address : ",Value = companyData.CompanyInformation.Address },
                new ListViewItem {Id = 3, Icon = Helpers.Helpers.GetImageFromResource("Assets/www.png"), Key = "Website : ",Value = companyData.CompanyInformation.Website },
            };

            LocateView.ItemsSource = ContactItems;
            LoadMaps();

            HeaderView.IsVisible = companyData.Gallery.Count == 0;
            BannerView.IsVisible = companyData.Gallery.Count > 0;

            // The timer callback's return value decides whether it fires again: it returns
            // IsSliderRotationOn and also stores that value in IsSliderTimerRunning. Leaving the
            // page therefore stops the timer on its next tick and clears the flag, so the next
            // ShowData starts a new one.
            if (!IsSliderTimerRunning)
            {
                IsSliderTimerRunning = true;
                Device.StartTimer(TimeSpan.FromSeconds(10), () =>
                {
                    // Wraps around: with three pictures the index runs 0, 1, 2, 0 and so on, one
                    // step every ten seconds.
                    if (BannerIndex == companyData.Gallery.Count - 1)
                        BannerIndex = 0;
                    else
                        BannerIndex++;

                    BannerView.Opacity = 0.6;
                    Banner.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(DependencyService.Get<IFileManager>().LoadBytesFromFile("b" + GalleryImages.ElementAt(BannerIndex).Picture)));
                    BannerView.Opacity = 1;
                    return IsSliderTimerRunning = IsSliderRotationOn;
                });
            }


            // When the record has About entries, the page resets to the overview pane; with none,
            // visibility is left as it was.
            if (companyData.About.Count > 0)
            {
                GroupedData = new ObservableCollection<GroupedAboutModel>();

                foreach (var item in companyData.About)
                {

                    var subItem = new GroupedAboutModel {
                        Heading = item.Heading
                    };
                    subItem.Add(new Models.About{
                        Heading = item.Heading,
                        Description = item.Description
                    });
                    GroupedData.Add(subItem);
                }

                AboutView.ItemsSource = GroupedData;

                NoInfoView.IsVisible = false;
                AboutView.IsVisible = true;
                LocateView.IsVisible = false;
                SocialView.IsVisible = false;
            }
        }

        private void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing SelectedItem below raises this event again with a null item, which returns
            // here; clearing it lets the same entry be tapped twice in a row.
            if (e.SelectedItem == null) return;

            var model = (e.SelectedItem as SocialMedia);
            Device.OpenUri(new Uri(model.Link));
            SocialView.SelectedItem = null;
            Analytics.TrackEvent("Selected Social Item " + model.Media);
        }

        private void SegmentView_SelectionChanged(object sender, Syncfusion.XForms.Buttons.SelectionChangedEventArgs e)
        {
            Analytics.TrackEvent($"Selected View Changed to {e.Index}");

            switch (e.Index)
            {
                case 0:
                    // The overview pane falls back to the empty-state view when the record is
                    // missing or has no About entries.
                    if (companyData?.About?.Count > 0)
                    {
                        AboutView.IsVisible = true;
                        NoInfoView.IsVisible = false;
                    }
                    else
                    {
                        NoInfoView.IsVisible = true;
                        AboutView.IsVisible = false;
                    }

                    LocateView.IsVisible = false;
                    SocialView.IsVisible = false;
                    break;
                // The contact list is shown even before any record has loaded.
                case 1:
                    AboutView.IsVisible = false;
                    LocateView.IsVisible = true;
                    SocialView.IsVisible = false;
                    NoInfoView.IsVisible = false;
                    break;
                case 2:
                    AboutView.IsVisible = false;
                    LocateView.IsVisible = false;
                    if (companyData?.SocialMedia?.Count > 0)
                    {
                        SocialView.IsVisible = true;
                        NoInfoView.IsVisible = false;
                    }
                    else
                    {
                        NoInfoView.IsVisible = true;
                        SocialView.IsVisible = false;
                    }
                    break;
            }
        }

        private void LocateView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                if (e.SelectedItem == null) return;
                var model = (e.SelectedItem as ListViewItem);
                // The action is chosen by position in ContactItems, so reordering that collection
                // changes what each entry does.
                var index = ContactItems.IndexOf(model);
                Analytics.TrackEvent("Selected Contact Item " + model.Value);
                switch (index)
                {
                    case 0:
                        Helpers.Helpers.SendMail(model.Value, "BRITERA Parent App", "<i>Type your message here ...!</i>");
                        break;
                    case 1:
                        Helpers.Helpers.MakeCall(model.Value);
                        break;
                    case 3:
                        if (!string.IsNullOrEmpty(model.Value))
                        {
                            Device.OpenUri(new Uri(model.Value));
                        }
                        break;
                }
                LocateView.SelectedItem = null;
            }
            catch (Exception exception)
            {
                // Any failure here, for example a value that is not a valid URI, shows an alert
                // and is reported instead of ending the app.
                DisplayAlert(DrariRix.Resources.Languages.AppResources.AlertHeadingText, "Unable to perform this action due to wrong or missing data.", "OK");
                Crashes.TrackError(exception, Helpers.Helpers.GetCrashInfoDictionary("LocateView_ItemSelected()", "Trying to open ambiguous link.", exception.Message, nameof(AboutPage)));
            }
        }

        private async void TrackSchoolBtn_Clicked(object sender, EventArgs e)
        {
            var mapsPage = new MapPage(Location, CompanyName, Address, "1");
            await Navigation.PushAsync(mapsPage, true);
            Analytics.TrackEvent("Clicked to Open Company Location Map.");
        }

        private void LoadMaps()
        {
            // Parsing with the invariant culture expects a dot as the decimal separator, whatever
            // the device locale.
            var Latitude = double.Parse(Location.Split(',').ElementAt(0), System.Globalization.CultureInfo.InvariantCulture);
            var Longitude = double.Parse(Location.Split(',').ElementAt(1), System.Globalization.CultureInfo.InvariantCulture);
            Map.InitialCameraUpdate = CameraUpdateFactory.NewPositionZoom(new Position(Latitude, Longitude), 15);

            // Marks a 20-metre radius around the location; the fill alpha of 100 out of 255 makes
            // it semi-transparent.
            var circle = new Circle
            {
                FillColor = Xamarin.Forms.Color.FromRgba(17, 191, 40, 100),
                StrokeColor = Xamarin.Forms.Color.DarkGreen,
                StrokeWidth = 3f,
                Center = new Position(Latitude, Longitude),
                Radius = Distance.FromMeters(20)
            };

            // ShowData can run more than once per visit, so the old circle is removed first to
            // keep a single one.
            Map.Circles.Clear();
            Map.Circles.Add(circle);

            var pin = new Pin()
            {
                Label = CompanyName,
                Address = Address,
                Position = new Position(Latitude, Longitude),
                Flat = true,
                Icon = BitmapDescriptorFactory.FromStream(Helpers.Helpers.GetFileFromResource("Images/Assets/pin.png"))
            };

            // The camera move is posted to the main thread; InitialCameraUpdate above only covers
            // a map that has not been drawn yet.
            Device.BeginInvokeOnMainThread(() => {
                Map.MoveCamera(CameraUpdateFactory.NewPositionZoom(new Position(Latitude, Longitude), 15));
            });

            // Replacing the first pin instead of adding another keeps one pin across repeated
            // renders.
            if (Map.Pins.Count == 0)
            {
                Map.Pins.Add(pin);
            }
            else
            {
                Map.Pins[0] = pin;
            }
        }
    }
}
