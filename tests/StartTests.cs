/*
 * Starts the app signed out, signed in, or signed in with a stored profile removed, and checks
 * which page it opens and what it records.
 */
using System.Threading.Tasks;
using DrariRix.Pages.Dashboard;
using DrariRix.Pages.MainMenu;
using DrariRix.Pages.Welcome;
using DrariRix.Host;
using DrariRix.Services;
using Microsoft.AppCenter.Analytics;
using Xamarin.Essentials;
using Xunit;

namespace DrariRix.Tests
{
    public class StartTests : AppTest
    {
        [Fact]
        public async Task SignedOutStartShowsWelcomePage()
        {
            await Start();

            Assert.IsType<WelcomePage>(Page);
            NoCrashReport();
        }

        [Fact]
        public async Task SignedInStartShowsDashboardInMenu()
        {
            await Start("971501234567");

            Assert.IsType<MainMenuPage>(Phone.App.MainPage);
            await Until(() => Page is DashboardPage);
            NoCrashReport();
        }

        [Fact]
        public async Task SignedInWithoutProfileSignsInAgain()
        {
            // The second argument runs before start and removes the stored profile, so the app
            // must fetch it again.
            await Start("971501234567", folder => Preferences.Remove("profile"));

            await Until(() => Page is DashboardPage);
            // A recorded "Auto Sign In." event shows that the profile came from a new sign-in.
            Assert.Contains(Analytics.Events, e => e.Name == "Auto Sign In.");
            Assert.False(string.IsNullOrEmpty(IKVStorage.Load("profile")));
        }
    }
}
