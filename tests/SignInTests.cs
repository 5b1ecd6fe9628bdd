/*
 * Drives the app through its sign-in screens and checks what it stores and shows. Each test calls
 * Start first, and the phone-number argument decides whether the app opens signed out or already
 * signed in. Screen actions run inside Ui, while Until waits for pages that appear later. Answer
 * checks an expected dialog text and can pick a button. The stored keys "language", "login",
 * "countrycode", "profile" and "user" are read back through IKVStorage after each flow.
 */
using System.Linq;
using System.Threading.Tasks;
using DrariRix.Host;
using DrariRix.Pages.Dashboard;
using DrariRix.Pages.Faqs;
using DrariRix.Pages.MainMenu;
using DrariRix.Pages.SignUp;
using DrariRix.Pages.Welcome;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.Views;
using Xamarin.Forms;
using Xunit;

namespace DrariRix.Tests
{
    public class SignInTests : AppTest
    {
        /// <summary>
        /// Static because Page is reached statically; it matches the exact text of any Label in the
        /// current page's descendant tree, so it is run through Ui like the other screen reads.
        /// </summary>
        static bool HasLabel(string text) => Page.Descendants().OfType<Label>().Any(label => label.Text == text);

        [Fact]
        public async Task LanguageSwitchesTextsAndDirection()
        {
            await Start();

            // Row 2 of the list switches the app to Arabic, and the following checks expect
            // right-to-left layout.
            await Ui(() => Screen.Pick("LanguageList", 2));
            await Answer("تم تغيير لغة التطبيق.");
            // The choice must be stored, not only applied to the current screen.
            Assert.Equal("ar", IKVStorage.Load("language"));
            Assert.Equal(FlowDirection.RightToLeft, Page.FlowDirection);
            Assert.True(await Ui(() => HasLabel("اختر اللغة")));

            // The agree button is found by its translated text, so the label has to be the Arabic
            // one.
            await Ui(() => Screen.Tap("موافق ومتابعة"));
            Assert.Equal(FlowDirection.RightToLeft, Assert.IsType<SignUpPage>(Page).FlowDirection);

            // Going back leads to WelcomePage, as the check below shows, where row 1 restores
            // English.
            await Ui(() => Platform.BackButton());
            await Ui(() => Screen.Pick("LanguageList", 1));
            await Answer("The language of the app has been changed.");
            Assert.Equal("en", IKVStorage.Load("language"));
            Assert.Equal(FlowDirection.LeftToRight, Assert.IsType<WelcomePage>(Page).FlowDirection);
            Assert.True(await Ui(() => HasLabel("Select Language")));
        }

        [Fact]
        public async Task SignInWithWrongCodeFirst()
        {
            await Start();
            await Ui(() => Screen.Tap("Agree and Continue"));

            // The nine-digit number is typed without a country code, so the stored "+971" checked
            // below comes from the default code.
            await Ui(() => { Screen.Type("Phone", "501234567"); Screen.Tap("SendCodeBtn"); });
            // The code entry appears only after sending finishes, so the test waits for it instead
            // of typing at once.
            await Until(() => Screen.Find<Entry>("Code").IsVisible);
            await Ui(() => { Screen.Type("Code", "0000"); Screen.Tap("VerifyBtn"); });
            await Answer(AppResources.WrongCodeMessage);
            // LastCode gives the code really issued, so the second attempt succeeds after the
            // wrong "0000".
            await Ui(() => { Screen.Type("Code", LastCode()); Screen.Tap("VerifyBtn"); });

            await Until(() => Page is DashboardPage);
            // After sign-in the menu page becomes the root and Dashboard opens inside it.
            Assert.IsType<MainMenuPage>(Phone.App.MainPage);
            Assert.Equal("yes", IKVStorage.Load("login"));
            Assert.Equal("+971", IKVStorage.Load("countrycode"));
            Assert.Contains("Omar", IKVStorage.Load("profile"));
            NoCrashReport();
        }

        //Help opens and closes before sign-in; a phone of the wrong length never reaches the server; an unknown one shows the server's message.
        [Fact]
        public async Task SignInRefusesWrongPhones()
        {
            await Start();
            await Ui(() => Screen.Tap("Agree and Continue"));
            await Ui(() => Screen.Tap("Need Help?"));
            await Until(() => Page is HelpPage);
            await Ui(() => Screen.Tap("Back"));
            Assert.IsType<SignUpPage>(Page);

            // Five digits are rejected before sending, so the code entry never appears.
            await Ui(() => { Screen.Type("Phone", "50123"); Screen.Tap("SendCodeBtn"); });
            await Answer("valid phone number of 9 digits");

            await Ui(() => Screen.Tap("CountryCodeFlag"));
            await Ui(() => { Screen.Type("SearchBar", "Ind"); Screen.Pick("CountriesListView", 0); });
            // Searching "Ind" and picking the first row sets the shown code to "+91".
            Assert.Equal("+91", Screen.Find<Label>("PhoneCC").Text);
            await Ui(() => { Screen.Type("Phone", "9123456789"); Screen.Tap("SendCodeBtn"); });
            await Answer("This phone number is not registered with any school.");
            Assert.False(Screen.Find<Entry>("Code").IsVisible);
            Assert.Empty(IKVStorage.Load("login"));
        }

        //Each menu row, in its order on the menu, opens its page.
        [Fact]
        public async Task MenuItemsOpenTheirPages()
        {
            await Start("971501234567");
            // Names leave out the "Page" suffix, which the check below adds back; row 9 is
            // sign-out and is tested separately.
            var pages = new[] { "Dashboard", "ParentProfile", "TransportInfo", "Attendance", "Noticeboard", "Notification", "About", "Help", "Settings" };

            for (var row = 0; row < pages.Length; row++)
            {
                await Menu(row);
                // The drawer must finish closing before the shown page is checked.
                await Until(() => !((MainMenuPage)Phone.App.MainPage).IsPresented);
                Assert.Equal(pages[row] + "Page", Page.GetType().Name);
            }
        }

        [Fact]
        public async Task SignOut()
        {
            await Start("971501234567");

            await Menu(9);
            // Answering "No" keeps the user signed in on the menu.
            await Answer("sign out", "No");
            Assert.IsType<MainMenuPage>(Phone.App.MainPage);

            await Menu(9);
            await Answer("sign out", "Sign Out");
            await Until(() => Page is SignUpPage);
            // Confirming clears both the login flag and the user.
            Assert.Empty(IKVStorage.Load("login"));
            Assert.Empty(IKVStorage.Load("user"));
        }
    }
}
