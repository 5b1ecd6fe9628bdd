using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DrariRix.Host;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace DrariRix.Tests
{
    /// <summary>
    /// Tests share static app state, Platform, Preferences, an environment variable and the default
    /// culture. This collection runs them one at a time.
    /// </summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }

    //The company server stand-in on a free loopback port with fresh data, the app pointed at it, and the app started as the host starts it.
    [Collection("App")]
    public abstract class AppTest : IDisposable
    {
        readonly Process server;
        readonly StringBuilder serverOutput = new StringBuilder();
        protected readonly string Url;
        protected static readonly HttpClient Http = new HttpClient();

        protected AppTest()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}/";

            // The server's path mirrors the test build's path, e.g. ".../tests/bin/Debug/..."
            // becomes ".../stubs/Server/bin/Debug/...". Both must be built with the same
            // configuration and framework.
            var dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("stubs", "Server", "bin")), "Server.dll");
            var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["DRARIRIX_SERVER"] = Url;
            server = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, so no line is missed. Until and
            // LastCode read this buffer.
            server.OutputDataReceived += (s, e) => { lock (serverOutput) serverOutput.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            // The app reads the server address from this variable, and the server gets the same
            // value.
            Environment.SetEnvironmentVariable("DRARIRIX_SERVER", Url);
            Platform.Start();
            // Platform starts first because Until runs its check through it. This blocks for up to
            // 30 s until the server logs "Now listening", then throws.
            Until(() => serverOutput.ToString().Contains("Now listening"), 30).Wait();
            // Reports from startup are cleared, so each test sees only its own.
            Crashes.Errors.Clear();
            Analytics.Events.Clear();
        }

        public void Dispose()
        {
            // This kills the whole process tree and waits for it, so the port and process are gone
            // before the next test.
            server.Kill(true);
            server.WaitForExit();
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = null;
        }

        //The server gone, as when it can't be reached.
        protected void StopServer() => server.Kill(true);

        //The last one-time code that the server sent by SMS.
        protected string LastCode()
        {
            // Last throws if no code was sent yet. The code is the last word on its line, and Trim
            // drops a trailing '\r'.
            lock (serverOutput)
                return serverOutput.ToString().Split('\n').Last(line => line.Contains("your code is")).Split(' ').Last().Trim();
        }

        protected async Task<JObject> Post(string endpoint, Dictionary<string, string> data)
        {
            var response = await Http.PostAsync(Url + "api/" + endpoint, new FormUrlEncodedContent(data));
            // A response that is not JSON throws here.
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        //Starts the app on a new phone; signed in as the parent with that phone when one is given (as a sign-in leaves the phone).
        protected async Task Start(string phone = null, Action<string> prepare = null)
        {
            // Each start gets a new folder, so no files from earlier starts are seen.
            var folder = Path.Combine(Path.GetTempPath(), "draririx-tests", Guid.NewGuid().ToString());
            FileSystem.AppDataDirectory = folder;
            if (phone != null)
            {
                var user = await Post("login", new Dictionary<string, string> { { "phone", phone }, { "uuid", "test" } });
                // The relation sent is the login's "login" value.
                var profile = await Post("profile", new Dictionary<string, string> { { "parent_id", (string)user["parent_id"] }, { "relation", (string)user["login"] } });
                Preferences.Set("version", "1");
                Preferences.Set("login", "yes");
                Preferences.Set("user", user.ToString());
                Preferences.Set("profile", profile.ToString());
                // For example, "971501234567" gives "+971".
                Preferences.Set("countrycode", "+" + phone.Substring(0, 3));
                Preferences.Set("child", "0");
            }

            //The app's statics, as a new process has them.
            App.UserLocation = null;
            App.IsUserLocationCheckDone = App.IsProfileUpdateCheckDone = App.IsUserLocationUpdated = false;
            // This runs after the preferences and statics are set, so it can change either before
            // the app reads them.
            prepare?.Invoke(folder);
            await Phone.Start(folder);
            await Platform.IdleAsync();
        }

        protected static Page Page => Platform.CurrentPage;

        //Waits, up to the timeout, until the condition holds on the UI thread.
        protected static async Task Until(Func<bool> condition, double seconds = 10)
        {
            // The condition is checked once before the deadline, then every 50 ms. It throws after
            // the deadline.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!await Platform.RunAsync(condition))
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("The app did not get there in time.");

                await Task.Delay(50);
            }
        }

        //Opens the main menu and picks its row (rows as MainMenuViewModel lists them).
        protected static void OpenMenu(int row)
        {
            Screen.OpenMenu();
            Screen.Pick("MenuItemsListView", row);
        }

        protected static Task Menu(int row) => Ui(() => OpenMenu(row));

        protected static Task Ui(Action action) => Platform.RunAsync(action);

        protected static Task<T> Ui<T>(Func<T> func) => Platform.RunAsync(func);

        //Waits for the alert with that text in its title or message, answers it, and gives it.
        protected static async Task<Alert> Answer(string text, string choice = null)
        {
            Alert alert = null;
            // Title and message are joined with a space, so the text may come from either. The
            // first matching alert is taken.
            await Until(() => (alert = Platform.Alerts.FirstOrDefault(a => (a.Title + " " + a.Message).Contains(text))) != null);
            // With no choice given, this presses Accept, or Cancel when there is no Accept.
            await Ui(() => alert.Answer(choice ?? alert.Accept ?? alert.Cancel));
            await Platform.IdleAsync();
            return alert;
        }

        protected static void NoCrashReport()
        {
            // Exceptions become strings, so a failure prints them.
            Assert.Empty(Crashes.Errors.Select(e => e.Exception?.ToString()));
        }
    }
}
