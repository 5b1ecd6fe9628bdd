/*
 * Shows one child's profile as a list of labelled rows, lets the user edit date of birth, blood
 * group, religion and nationality, and posts the child's fields to the server. The constructor
 * wires the two picker popups, sets the title and photo, and calls LoadProfile, which rebuilds the
 * whole list from the shared child object. Handle_ItemSelected opens the editor that matches a
 * row's Id, but only while IsEditingModeOn is set; each editor writes straight into child and
 * calls LoadProfile again. Edit_Clicked flips the mode, and leaving edit mode calls SaveProfile,
 * which sends the current child values and reports the server reply through alerts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Newtonsoft.Json;
using DrariRix.Services;
using DrariRix.Models;
using Microsoft.AppCenter.Crashes;
using System.Net.Http;
using DrariRix.Helpers;
using DrariRix.Statics;
using DrariRix.Views;
using Microsoft.AppCenter.Analytics;
using Acr.UserDialogs;
using System.Globalization;

namespace DrariRix.Pages.Profile
{
    public partial class StudentProfilePage : ContentPage
    {
        /// <summary>
        /// Gates editing: Handle_ItemSelected opens editors only when this is true, and
        /// Edit_Clicked toggles it, saving on the way from true to false.
        /// </summary>
        private bool IsEditingModeOn;
        /// <summary>
        /// The single child record that every handler reads and mutates in place; edits change it
        /// at once, before any save, and SaveProfile sends whatever it holds at that moment.
        /// </summary>
        readonly Child child;
        public StudentProfilePage () {

		}

        public StudentProfilePage(Child _child)
        {
            child = _child;
            Analytics.TrackEvent("Child Profile Page Loaded.");
            InitializeComponent ();
            IsEditingModeOn = false;

            // Latest selectable birth date is one year before today, so a picked date of birth is
            // always at least a year in the past.
            DobPicker.MaximumDate = DateTime.Now.AddYears(-1);
            DobPicker.Format = "D";
            // Fires when the date picker closes: hides the popup, stores the date as "yyyy-MM-dd"
            // in invariant culture (the same format Handle_ItemSelected parses back), and redraws
            // the list.
            DobPicker.Unfocused += (sender, e) =>
            {
                // The fade is not awaited, so IsVisible is set to false straight after the fade
                // starts.
                DatePopup.FadeTo(0, 300, Easing.Linear);
                DatePopup.IsVisible = false;
                child.Dob = DobPicker.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                LoadProfile();
            };

            // DataPicker is shared by the blood group and religion editors, so the popup title set
            // in Handle_ItemSelected decides which field gets the value.
            DataPicker.Unfocused += (sender, e) =>
            {
                PickerPopup.FadeTo(0, 300, Easing.Linear);
                PickerPopup.IsVisible = false;
                // Only the exact title "Choose Religion:" routes to religion; any other title
                // writes blood group, so the titles here and in Handle_ItemSelected must stay
                // identical.
                if (PickerPopupTitle.Text.Equals("Choose Religion:"))
                {
                    // With nothing selected, SelectedItem is null and the previous value is kept.
                    child.Religion = DataPicker.SelectedItem?.ToString() ?? child.Religion;
                }
                else
                {
                    child.BloodGroup = DataPicker.SelectedItem?.ToString() ?? child.BloodGroup;
                }
                LoadProfile();
            };

            // Keeps the first space-separated word of the name, so a two-word name such as "Sam
            // Ray" gives the title "Sam's Profiles".
            Title = child?.Name?.Split(' ')?.ElementAt(0)?.Trim() + "'s Profiles";
            Username.Text = child.Name;

            // Reads the photo bytes from a local file whose name is "s" followed by child.Image,
            // through the platform IFileManager service.
            byte[] ImageData = DependencyService.Get<IFileManager>().LoadBytesFromFile("s" + child?.Image);
            ImageSource imageSource = ImageSource.FromStream(() => new MemoryStream(ImageData));
            // Falls back to the bundled student picture when no bytes came back or the image name
            // contains "user" or "avatar" in any letter case.
            if ((ImageData == null) || (imageSource == null) || child.Image.ToLower().Contains("user") || child.Image.ToLower().Contains("avatar"))
            {
                UserPhoto.Source = Helpers.Helpers.GetImageFromResource("Assets/student.png");
            }
            else
            {
                // The stream factory reads the file again each time the image source asks for a
                // stream, rather than reusing ImageData.
                UserPhoto.Source = ImageSource.FromStream(() => new MemoryStream(DependencyService.Get<IFileManager>().LoadBytesFromFile("s" + child?.Image)));
            }
            LoadProfile();
        }

        /// <summary>
        /// Replaces the whole ItemsSource with a new collection of eight rows on every call; each
        /// edit handler and a successful save call it to show the current child values.
        /// </summary>
        private void LoadProfile()
        {
            Analytics.TrackEvent("Displaying Child Information.");
            string gender = GetGender(child.Sex);
            string nationality = child.Nationality.GetValidString();
            // A two-character nationality is treated as a country alpha code and shown by its
            // native name; CountryView stores such a code, so picked countries take this path.
            if (child.Nationality.GetValidString().Length == 2)
            {
                // If no country matches the code, FirstOrDefault yields null and the row shows an
                // empty value.
                nationality = Helpers.Helpers.GetCountries().List.FirstOrDefault(x => x.AlphaCode.Equals(nationality))?.NativeName;
            }
            InfoView.ItemsSource = new ObservableCollection<ListViewItem>
            {
                new ListViewItem
                {
                    // Row Ids 0 to 7 are what Handle_ItemSelected switches on: 3 is date of birth,
                    // 4 blood group, 5 religion, 6 nationality, and the rest are read-only, so
                    // changing an Id changes which editor opens.
                    Id = 0,
                    Icon = Helpers.Helpers.GetImageFromResource("Assets/id-icon.png"),
                    Key = "Student ID:",
                    Value = child.SchoolId.GetValidString()
                },
                new ListViewItem
                {
                    Id = 1,
                    Icon = Helpers.Helpers.GetImageFromResource("Assets/class-icon.png"),
                    Key = "Class:",
                    Value = child.Class + " " + child.Section
                },
                new ListViewItem
                {
                    Id = 2,
                    Icon = Helpers.Helpers.GetImageFromResource("Assets/gender-icon.png"),
                    Key = "Gender:",
                    Value = gender
                },
                new ListViewItem
                {
                    Id = 3,
                    Icon = Helpers.Helpers.GetImageFromResource("Assets/dob-icon.png"),
                    Key = "Date of Birth:",
                    Value = Helpers.Helpers.GetFormattedDate(child.Dob)
                },
                new ListViewItem
                {
                    Id = 4,
                    Icon = Helpers.Helpers.GetImageFromResource("Assets/blood-icon.png"),
                    Key = "Blood Group:",
                    Value = child.BloodGroup.GetValidString()
                },
                new ListViewItem
                {
                    Id = 5,
                    Icon = Helpers.Helpers.GetImageFromResource("Assets/religion-icon.png"),
                    Key = "Religion:",
                    Value = child.Religion.GetValidString()
                },
                new ListViewItem
                {
                    Id = 6,
                    Icon = Helpers.Helpers.GetImageFromResource("Assets/nationality-icon.png"),
                    Key = "Nationality:",
                    Value = nationality
                },
                new ListViewItem
                {
                    Id = 7,
                    Icon = Helpers.Helpers.GetImageFromResource("Assets/school-icon.png"),
                    Key = "School:",
                    Value = child.UnitName.GetValidString()
                }
            };
        }

        /// <summary>
        /// Maps "male" to "Boy" and "female" to "Girl" ignoring case, returns any other valid value
        /// unchanged, and returns "Not Available" when IsValid rejects the input.
        /// </summary>
        public string GetGender(string gender)
        {
            if(gender.IsValid())
            {
                if(gender.ToLower().Equals("male"))
                {
                    return "Boy";
                }
                else if(gender.ToLower().Equals("female"))
                {
                    return "Girl";
                }
                else
                {
                    return gender;
                }
            }
            else
            {
                return "Not Available";
            }

        }

        /// <summary>
        /// The sender is the toolbar item itself, so its label switches between "Edit" and "Save"
        /// to show what the next tap does.
        /// </summary>
        void Edit_Clicked(object sender, EventArgs e)
        {
            Analytics.TrackEvent("Toggled Edit/Save Icon.");
            ToolbarItem EditItem = sender as ToolbarItem;

            if (IsEditingModeOn)
            {
                // SaveProfile is async void and is not awaited, so the mode is switched off and
                // the label reset while the request is still running.
                SaveProfile();
                IsEditingModeOn = false;
                EditItem.Text = "Edit";
            }
            else
            {
                IsEditingModeOn = true;
                EditItem.Text = "Save";
            }
        }

        void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Setting InfoView.SelectedItem to null at the end of this handler raises the event
            // again with a null item; this return ends that second call.
            if(e.SelectedItem == null)
            {
                return;
            }
            ListViewItem SelectedItem = e.SelectedItem as ListViewItem;
            if (!IsEditingModeOn)
            {
                DisplayAlert(DrariRix.Resources.Languages.AppResources.ApplicationTitle, "You can update the information while in editing mode only. For editing mode, press 'edit' button.", DrariRix.Resources.Languages.AppResources.OK);
            }
            else
            {
                switch (SelectedItem.Id)
                {
                    case 3:
                        DatePopupTitle.Text = "Choose Date:";
                        // Skips parsing when Dob is empty or one of the all-zero placeholders,
                        // leaving the picker on its current date; otherwise Dob must be exactly
                        // "yyyy-MM-dd" for ParseExact.
                        if (!string.IsNullOrEmpty(child.Dob) && !child.Dob.Equals("0000-00-00") && !child.Dob.Equals("0000-00-00 00:00:00"))
                        {
                            DobPicker.Date = DateTime.ParseExact(child.Dob, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        }
                        DobPicker.Focus();
                        DatePopup.IsVisible = true;
                        DatePopup.FadeTo(1, 300, Easing.Linear);
                        Analytics.TrackEvent("Clicked DOB for Editing");
                        break;
                    case 4:
                        // Blood group and religion share DataPicker and PickerPopup; the title
                        // text set below is what the Unfocused handler checks to pick the field.
                        DataPicker.ItemsSource = Helpers.Helpers.BloodGroups;
                        PickerPopupTitle.Text = "Choose Blood Group:";
                        DataPicker.Title = "Blood Group";
                        PickerPopup.IsVisible = true;
                        PickerPopup.FadeTo(1, 300, Easing.Linear);
                        Analytics.TrackEvent("Clicked Blood Group for Editing");
                        DataPicker.Focus();
                        break;
                    case 5:
                        DataPicker.ItemsSource = Helpers.Helpers.Religions;
                        PickerPopupTitle.Text = "Choose Religion:";
                        PickerPopup.IsVisible = true;
                        DataPicker.Title = "Religion";
                        Analytics.TrackEvent("Clicked Religion for Editing");
                        PickerPopup.FadeTo(1, 300, Easing.Linear);
                        DataPicker.Focus();
                        break;
                    case 6:
                        Analytics.TrackEvent("Clicked Nationality for Editing");
                        // The country list opens as a modal page with the same layout direction as
                        // this page.
                        CountryView CountriesDialog = new CountryView
                        {
                            FlowDirection = this.FlowDirection,
                        };
                        // On selection the country's alpha code is stored, which LoadProfile then
                        // turns into a native name for display.
                        CountriesDialog.Country_Selected += (country) =>
                        {
                            child.Nationality = country.AlphaCode;
                            LoadProfile();
                        };
                        // Wrapping the dialog in a NavigationPage gives it a themed navigation bar
                        // while it is shown modally.
                        NavigationPage CountriesPage = new NavigationPage(CountriesDialog)
                        {
                            BarBackgroundColor = Palette.AltTheme,
                            BarTextColor = Color.White,
                        };
                        Navigation.PushModalAsync(CountriesPage);
                        break;
                    default:
                        {
                            DisplayAlert(DrariRix.Resources.Languages.AppResources.ApplicationTitle, "This information is not editable.", DrariRix.Resources.Languages.AppResources.OK);
                        }
                        break;
                }
            }
            // Clears the selection so the same row can be tapped again to reopen its editor.
            InfoView.SelectedItem = null;
        }

        /// <summary>
        /// Registers the reply callback on HttpServices before calling GetData, then posts
        /// student_id, name, religion, nationality, sex, dob and blood_group from child to the
        /// student_profile_update endpoint.
        /// </summary>
        async void SaveProfile()
        {
            try
            {

                Analytics.TrackEvent("Saving/Commiting Changes on Server.");
                IsBusy = true;
                UserDialogs.Instance.ShowLoading("Saving ... ");
                HttpServices Service = new HttpServices();
                Service.OnDataReceive += async (sender, response, message) =>
                {
                    try
                    {
                        IsBusy = false;
                        UserDialogs.Instance.HideLoading();
                        // The reply counts as failed when there is no response, the HTTP status is
                        // not a success code, the body is null, or the JSON Status field is not
                        // "success" in any letter case; each case shows the same alert.
                        if (response == null || !response.IsSuccessStatusCode)
                        {
                            await DisplayAlert(DrariRix.Resources.Languages.AppResources.AlertHeadingText, "Sorry, unable to update student profile. Please try again later.", DrariRix.Resources.Languages.AppResources.OK);
                            return;
                        }
                        string ResponseString = await response.Content.ReadAsStringAsync();
                        if (ResponseString == null)
                        {
                            await DisplayAlert(DrariRix.Resources.Languages.AppResources.AlertHeadingText, "Sorry, unable to update student profile. Please try again later.", DrariRix.Resources.Languages.AppResources.OK);
                            return;
                        }
                        Response ResponseModel = JsonConvert.DeserializeObject<Response>(ResponseString);
                        if (!ResponseModel.Status.ToLower().Equals("success"))
                        {
                            await DisplayAlert(DrariRix.Resources.Languages.AppResources.AlertHeadingText, "Sorry, unable to update student profile. Please try again later.", DrariRix.Resources.Languages.AppResources.OK);
                            return;
                        }
                        await DisplayAlert(DrariRix.Resources.Languages.AppResources.AlertHeadingText, "Profile has been saved successfully.", DrariRix.Resources.Languages.AppResources.OK);
                        // Redraws the list after a confirmed save; the child object already held
                        // the edited values.
                        LoadProfile();
                    }
                    catch (Exception ex)
                    {
                        // Errors in reading or parsing the reply are caught here inside the
                        // callback, so they never reach the outer catch around the request.
                        Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("UpdateDataService.OnDataReceive()", "Saving child profile data got failed on Service Response.", ex.Message, "StudentProfilePage"));
                        await DisplayAlert(DrariRix.Resources.Languages.AppResources.AlertHeadingText, "Sorry, unable to update student profile. Please try again later.", DrariRix.Resources.Languages.AppResources.OK);
                    }
                };
                await Service.GetData($"{Constant.ServiceURL}student_profile_update",
                    new Dictionary<string, string> { { "student_id", child.StudentId  },
                        { "name", child.Name }, {"religion", child.Religion }, {"nationality", child.Nationality }, { "sex", child.Sex }, { "dob", child.Dob }, { "blood_group", child.BloodGroup } },
                    HttpMethod.Post);
            }
            catch (Exception ex)
            {
                // The outer catch covers failures while building or sending the request, reported
                // under the error heading instead of the alert heading.
                await DisplayAlert(DrariRix.Resources.Languages.AppResources.ErrorHeadingText, "Sorry, unable to update student profile. Please try again later.", DrariRix.Resources.Languages.AppResources.OK);
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("SaveProfile()", "Saving child profile data got failed on Service Request.", ex.Message, "StudentProfilePage"));
            }
            finally
            {
                // Runs after GetData returns, clearing the busy flag and spinner; the callback
                // clears them as well when the reply arrives.
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
        }

        protected override void OnAppearing()
        {
            Analytics.TrackEvent("Child Profile Page Opened.");
            // Sets the status bar per platform through IUserInterface: transparent on iOS, the
            // main theme colour on Android, with nothing set on other platforms.
            if (Device.RuntimePlatform == Device.iOS)
                DependencyService.Get<IUserInterface>().SetStatusBar(Color.Transparent, true);
            else if (Device.RuntimePlatform == Device.Android)
                DependencyService.Get<IUserInterface>().SetStatusBar(Palette.MainTheme, true);
            base.OnAppearing();
        }
    }
}
