/*
 * Static helpers used across the app: reading the saved profile, downloading photos, formatting
 * times and dates, geo calculations and location checks, loading embedded resources, and showing
 * toasts, mail and calls. Location checks chain from IsHavingWrongOrMissingInfo through
 * IsLocationAvailable to IsLocationParseable, and date formatting relies on GetFullMonth and
 * GetShortMonth. Embedded files and images are found by prefixing the app assembly name and a
 * Resources folder to a path rewritten by PathParsing. Failures are sent to AppCenter Crashes with
 * a dictionary from GetCrashInfoDictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using ImageCircle.Forms.Plugin.Abstractions;
using Acr.UserDialogs;
using Xamarin.Forms;
using Newtonsoft.Json;
using Plugin.Messaging;

using DrariRix.Models;
using DrariRix.Services;
using DrariRix.Statics;

using Microsoft.AppCenter.Crashes;
using DrariRix.Resources.Languages;
using Plugin.Multilingual;
using Xamarin.Forms.Xaml;
using Microsoft.AppCenter.Analytics;

namespace DrariRix.Helpers
{
    public static class Helpers
    {
        #region Methods

        //Method to get the logged in profile details from local storage.
        public static Profile GetProfile()
        {
            // Reads the JSON text saved under the "profile" key and deserializes it into a
            // Profile.
            var profile = IKVStorage.Load("profile");
            return JsonConvert.DeserializeObject<Profile>(profile);
        }

        //Method to download required photo based on server request.
        public static async Task DownloadImage(string name, string url)
        {
            try
            {
                // A fresh HttpServices per call, so the handler attached below belongs only to
                // this download's name and url.
                var photoService = new HttpServices();

                // The handler is attached before GetData runs so the response can be caught; a
                // null response, a non-success status or null content returns without saving, and
                // only a successful body is written through the platform IFileManager under name.
                photoService.OnDataReceive += async (sender, response, message) =>
                {
                    try
                    {
                        if (response == null)
                            return;

                        if (!response.IsSuccessStatusCode)
                            return;

                        var responseByte = await response.Content.ReadAsByteArrayAsync();

                        if (responseByte == null)
                            return;

                        DependencyService.Get<IFileManager>().SaveFile(name, responseByte);
                    }
                    catch (Exception ex)
                    {
                        // Errors inside the handler are reported separately from request errors,
                        // with a different method label.
                        Crashes.TrackError(ex, GetCrashInfoDictionary("PhotoDownloadService.OnDataReceive()", "Photo download got failed on Service Response.", ex.Message, "Helper"));
                    }
                };

                // The url argument is appended directly to Constant.PhotoURL, so callers pass only
                // the part after that base.
                await photoService.GetData($"{ Constant.PhotoURL }{ url }");
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, GetCrashInfoDictionary("DownloadImage()", "Photo download got failed on Service Request.", ex.Message, "Helper"));
            }
        }

        //Method to get greeting message based on time of the day
        public static string GreetUser()
        {
            // Hours 0 to 11 give morning, 12 to 16 afternoon and 17 to 23 evening; at 16:59 the
            // hour is 16, so "Good Afternoon!" is returned.
            if (DateTime.Now.Hour >= 0 && DateTime.Now.Hour < 12)
                return "Good Morning!";

            if (DateTime.Now.Hour >= 12 && DateTime.Now.Hour < 17)
                return "Good Afternoon!";

            if (DateTime.Now.Hour >= 17 && DateTime.Now.Hour <= 23)
                return "Good Evening!";

            return string.Empty;
        }

        //Method to find heading between two geo points; none (0) from a point not known yet (zeros)
        public static double GetHeadingBetweenTwoGeoPoints(double fromLatitude, double fromLongitude, double toLatitude, double toLongitude)
        {
            // A from point of exactly 0,0 is treated as not yet known and gives heading 0 without
            // computing.
            if (fromLatitude == 0 && fromLongitude == 0)
                return 0;
            var fromLatitudeInRadians = DegreesToRadians(fromLatitude);
            var fromLongitudeInRadians = DegreesToRadians(fromLongitude);
            var toLatitudeInRadians = DegreesToRadians(toLatitude);
            var toLongitudeInRadians = DegreesToRadians(toLongitude);
            // Initial great-circle bearing: atan2 of sin(Δlon)·cos(lat2) over cos(lat1)·sin(lat2)
            // − sin(lat1)·cos(lat2)·cos(Δlon), converted back to degrees between −180 and 180.
            var headingInDegrees = RadiansToDegrees(Math.Atan2(Math.Sin(toLongitudeInRadians - fromLongitudeInRadians) * Math.Cos(toLatitudeInRadians), Math.Cos(fromLatitudeInRadians) * Math.Sin(toLatitudeInRadians) - Math.Sin(fromLatitudeInRadians) * Math.Cos(toLatitudeInRadians) * Math.Cos(toLongitudeInRadians - fromLongitudeInRadians)));
            // Negative bearings are shifted into 0 to 360; from (10,10) to (10,9) the raw result
            // is about −89.9 degrees, which becomes about 270.1.
            if (headingInDegrees >= 0)
            {
                return headingInDegrees;
            }
            else
            {
                return 360 + headingInDegrees;
            }
        }

        //Method to convert degrees to radians
        private static double DegreesToRadians(double x)
        {
            return Math.PI * x / 180;
        }

        //Convert radians to degrees
        private static double RadiansToDegrees(double x)
        {
            return x * 180 / Math.PI;
        }

        //Validate the geo location received.
        public static bool IsLocationAvailable(string location)
        {
            // Rejects input failing DataValidators, any comma part that is only zeros around a dot
            // such as "0.000" or " .0", and the literals ",", "0,0" and "0.0,0.0"; "0,0" needs its
            // own check because "0" trimmed of zeros is empty, not ".".
            if (!DataValidators.IsValid(location) || location.Split(',').Any(point => point.Trim().Trim('0').Equals(".")) || location.Equals(",") || location.Equals("0,0") || location.Equals("0.0,0.0"))
                return false;

            return IsLocationParseable(location);
        }

        //Method to validate the location string can be parsed to double or not
        public static bool IsLocationParseable(string location)
        {
            try
            {
                if (!location.Contains(","))
                    return false;

                var geoPoints = location.Split(',');
                // Exactly one comma is required, so "1,2,3" fails here.
                if (geoPoints.Length != 2)
                    return false;

                // Invariant culture makes a dot the decimal separator whatever the device locale;
                // the values are discarded and only success matters.
                double.Parse(geoPoints.ElementAt(0), System.Globalization.CultureInfo.InvariantCulture);
                double.Parse(geoPoints.ElementAt(1), System.Globalization.CultureInfo.InvariantCulture);

                return true;
            }
            catch (Exception ex)
            {
                // A parse failure is reported to Crashes and turned into false rather than thrown.
                Crashes.TrackError(ex, GetCrashInfoDictionary("IsLocationParseable(string)", "Unable to parse double value.", ex.Message, "Helper"));
                return false;
            }
        }

        //Method to check if parent profile has proper info or not.
        public static bool IsHavingWrongOrMissingInfo(Parent parent)
        {
            // True when name, email, phone or address is null, empty or whitespace, the email or
            // phone fails its DataValidators check, or latitude and longitude joined as "lat,long"
            // are not an available location.
            return string.IsNullOrEmpty(parent.Name) || string.IsNullOrWhiteSpace(parent.Name) ||
                   string.IsNullOrEmpty(parent.Email) || string.IsNullOrWhiteSpace(parent.Email) ||
                   string.IsNullOrEmpty(parent.Phone) || string.IsNullOrWhiteSpace(parent.Phone) ||
                   string.IsNullOrEmpty(parent.Address) || string.IsNullOrWhiteSpace(parent.Address) ||
                   !DataValidators.IsValidEmail(parent.Email) || !DataValidators.IsOnlyDigits(parent.Phone) ||
                   !IsLocationAvailable(parent.Latitude + "," + parent.Longitude);
        }

        //Method to bring am/pm with time
        public static string GetFormattedTime(string time)
        {
            // Expects 24-hour "HH:mm" or "HH:mm:ss"; empty input and the listed all-zero forms
            // yield "Not Available".
            if (string.IsNullOrEmpty(time) || time.Equals("00:00:00") || time.Equals("00:00") || time.Equals("0000-00-00 00:00:00"))
                return "Not Available";

            var actualTime = time.Split(':');
            if (int.Parse(actualTime.ElementAt(0)) < 12)
            {
                // Hour 0 is shown as 12, so "00:30" becomes "12:30 AM"; minutes are kept as
                // written and seconds dropped.
                var hour = int.Parse(actualTime.ElementAt(0)) == 0 ? int.Parse(actualTime.ElementAt(0)) + 12 : int.Parse(actualTime.ElementAt(0));
                return $"{ hour }:{ actualTime.ElementAt(1) } AM";
            }
            else
            {
                // Hours 13 to 23 lose 12 while 12 stays, so "13:45:00" becomes "1:45 PM" and
                // "12:05" becomes "12:05 PM".
                var hour = int.Parse(actualTime.ElementAt(0)) > 12 ? (int.Parse(actualTime.ElementAt(0)) - 12) : int.Parse(actualTime.ElementAt(0));
                return $"{ hour }:{ actualTime.ElementAt(1) } PM";
            }
        }

        //Method to bring month with date
        public static string GetFormattedDate(string date)
        {
            if (!DataValidators.IsValid(date) || date.Equals("0000-00-00") || date.Equals("0000-00-00 00:00:00"))
                return "Not Available";

            // Expects year-month-day split by hyphens; the month number becomes its full name
            // while day and year are copied as written, giving "Month day, year".
            var actualDate = date.Split('-');
            return $"{ GetFullMonth(int.Parse(actualDate.ElementAt(1))) } { actualDate.ElementAt(2) }, { actualDate.ElementAt(0) }";
        }

        //Method to bring month with date
        public static string GetFormattedDate(string date, bool IsShortMonth)
        {
            if (!DataValidators.IsValid(date) || date.Equals("0000-00-00") || date.Equals("0000-00-00 00:00:00"))
                return "Not Available";

            var actualDate = date.Split('-');
            // Same layout as the one-argument overload, with the month name switched between
            // three-letter and full forms.
            if (IsShortMonth)
                return $"{ GetShortMonth(int.Parse(actualDate.ElementAt(1))) } { actualDate.ElementAt(2) }, { actualDate.ElementAt(0) }";
            else
                return $"{ GetFullMonth(int.Parse(actualDate.ElementAt(1))) } { actualDate.ElementAt(2) }, { actualDate.ElementAt(0) }";
        }

        //Animation to fade in/out a View
        public static async void FadeInOutAnimation(View v)
        {
            // Being async void, callers cannot await it; the view fades out over 100 ms and back
            // over another 100 ms.
            await v.FadeTo(0, 100);
            await v.FadeTo(1, 100);
        }

        //Animation to pop out a View
        public static async void PopOutAnimation(View v)
        {
            // Grows to 1.5 times its size and back, 100 ms each way.
            await v.ScaleTo(1.5, 100);
            await v.ScaleTo(1, 100);
        }

        //Used in GetFormattedDate(string)
        public static string GetFullMonth(int month)
        {
            // Maps 1 to 12 onto English month names; any other number gives an empty string.
            if (month.Equals(1))
                return "January";

            if (month.Equals(2))
                return "February";

            if (month.Equals(3))
                return "March";

            if (month.Equals(4))
                return "April";

            if (month.Equals(5))
                return "May";

            if (month.Equals(6))
                return "June";

            if (month.Equals(7))
                return "July";

            if (month.Equals(8))
                return "August";

            if (month.Equals(9))
                return "September";

            if (month.Equals(10))
                return "October";

            if (month.Equals(11))
                return "November";

            if (month.Equals(12))
                return "December";

            return string.Empty;
        }

        //Method to form a simple Dictionary for Crashes class of AppCenter.
        internal static Dictionary<string, string> GetCrashInfoDictionary(string method, string message, string ex, string className)
        {
            // Keys are method, message, ex and class; every TrackError call here builds its
            // properties through this.
            return new Dictionary<string, string>
            {
                { "method", method },
                { "message", message },
                { "ex", ex },
                { "class", className }
            };
        }

        //Get short month name
        public static string GetShortMonth(int month)
        {
            // Names of three letters or fewer, including "May" and the empty string for an unknown
            // month, are returned whole, which keeps Remove(3) off strings shorter than three;
            // longer names are cut, so 9 gives "Sep".
            if (GetFullMonth(month).Length <= 3)
                return GetFullMonth(month);

            return GetFullMonth(month).Remove(3);
        }

        //Method to load a file from assembly resources.
        public static Stream GetFileFromResource(string file)
        {
            try
            {
                var currentAssembly = CurrentAssembly();
                // Builds the manifest resource name from the assembly name, "Resources" and the
                // rewritten path; any exception becomes null, which GetCountries checks for.
                return currentAssembly.GetManifestResourceStream($"{ currentAssembly.GetName().Name }.Resources.{ PathParsing(file) }");
            }
            catch (Exception)
            {
                return null;
            }
        }

        //Method to load an Image from assembly resources.
        public static ImageSource GetImageFromResource(string file)
        {
            // Same naming scheme as GetFileFromResource with an extra Images folder, so
            // "icons/home.png" maps to "<assembly>.Resources.Images.icons.home.png".
            return ImageSource.FromResource($"{ CurrentAssembly().GetName().Name }.Resources.Images.{ PathParsing(file) }", CurrentAssembly());
        }

        //Method to load list of countries
        public static Countries GetCountries()
        {
            // A missing resource, empty text or null deserialization result each fall back to an
            // empty Countries object instead of null.
            using var stream = GetFileFromResource("Data Source/countries.json");
            if (stream == null)
                return new Countries();

            using var reader = new StreamReader(stream);
            if (reader == null)
                return new Countries();

            var data = reader.ReadToEnd();
            if (string.IsNullOrEmpty(data))
                return new Countries();

            var countries = JsonConvert.DeserializeObject<Countries>(data);

            return countries ?? (new Countries());
        }

        //Toast notification method
        public static void ShowToast(string message, Color background, Color textColor, int duration = 2)
        {
            var configuration = new ToastConfig(message);

            // Duration is given in seconds and converted to milliseconds, so the default 2 becomes
            // 2000.
            configuration.SetDuration(duration * 1000);
            configuration.SetBackgroundColor(background);
            configuration.SetPosition(ToastPosition.Bottom);
            configuration.SetMessageTextColor(textColor);

            UserDialogs.Instance.Toast(configuration);
        }

        //Method to parse the file path.
        public static string PathParsing(string path)
        {
            // Spaces become underscores and slashes dots, so "Data Source/countries.json" becomes
            // "Data_Source.countries.json".
            return path.Replace(' ', '_').Replace('/', '.');
        }

        //Method to get assembly
        public static Assembly CurrentAssembly()
        {
            // The assembly holding App, whose name prefixes every embedded resource looked up
            // here.
            return typeof(App).GetTypeInfo().Assembly;
        }

        internal static void SendMail(string to, string subject, string body)
        {
            // Recipient and subject are required; the body is not checked and is sent as HTML.
            if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(subject))
            {
                Application.Current.MainPage.DisplayAlert(AppResources.ErrorHeadingText, "Cannot create email when recipient or subject is missing.", "OK");
                return;
            }

            var emailMessenger = CrossMessaging.Current.EmailMessenger;

            // Without a configured mail account an alert is shown instead of composing the
            // message.
            if (emailMessenger.CanSendEmail)
            {
                EmailMessageBuilder email = new EmailMessageBuilder().To(to).Subject(subject).BodyAsHtml(body);
                emailMessenger.SendEmail(email.Build());
            }

            else
            {
                Application.Current.MainPage.DisplayAlert(AppResources.AlertHeadingText, "This feature is not supported as of now because no email account is configured. Please configure mail client in your device to proceed.", "OK");
            }
        }

        internal static void MakeCall(string to)
        {
            try
            {
                // An empty number or missing dialer capability each show an alert, record an
                // Analytics event and stop before dialing.
                if (string.IsNullOrEmpty(to))
                {
                    Application.Current.MainPage.DisplayAlert(AppResources.AlertHeadingText, "Cannot make call when phone number is missing.", "OK");
                    Analytics.TrackEvent("Tried to make call on empty number.");
                    return;
                }

                var phoneMessenger = CrossMessaging.Current.PhoneDialer;

                if (!phoneMessenger.CanMakePhoneCall)
                {
                    Application.Current.MainPage.DisplayAlert(AppResources.AlertHeadingText, "Direct call feature is not enabled in your device.", AppResources.OK);
                    Analytics.TrackEvent("Tried to make call but feature not available on the device.");
                    return;
                }

                Analytics.TrackEvent($"Tried to make call to { to }.");
                phoneMessenger.MakePhoneCall(to, null);
            }
            catch (Exception ex)
            {
                // Any failure while dialing shows an error alert and is reported to Crashes with
                // the number tried.
                Application.Current.MainPage.DisplayAlert(AppResources.ErrorHeadingText, "Unable to make call.", AppResources.OK);
                Analytics.TrackEvent(string.Empty);
                Crashes.TrackError(ex, GetCrashInfoDictionary("MakeCall(string)", $"Tried to make call to { to }. Failed", ex.Message, "Helper"));
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Eight blood group labels, ABO type with Rh sign.
        /// </summary>
        public static string[] BloodGroups = {
            "A+",
            "A-",
            "B+",
            "B-",
            "AB+",
            "AB-",
            "O+",
            "O-"
        };

        /// <summary>
        /// Eight fixed religion labels, with "Other" last.
        /// </summary>
        public static string[] Religions = {
            "Christan",
            "Muslim",
            "Hindu",
            "Sikh",
            "Buddha",
            "Jain",
            "Jew",
            "Other"
        };

        #endregion
    }
}
