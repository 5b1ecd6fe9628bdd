/*
 * Runs the app on this machine and drives it from the console. Main first attaches console
 * printers to the events of the platform and the stubbed libraries, then starts the app through
 * Phone.Start and sends the push token. It then starts the page watcher and reads lines until
 * "quit" or the end of input. Each line runs on the UI thread through Platform.RunAsync. A line
 * answers the first pending alert when there is one; otherwise Play treats it as a command. Show
 * uses reflection on the current page's fields to print its visible controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using Plugin.Connectivity;
using Plugin.LatestVersion;
using Plugin.Messaging;
using Plugin.SimpleAudioPlayer;
using Plugin.StoreReview;
using Syncfusion.SfCalendar.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DrariRix.Host
{
    //Starts the app on this machine and plays the phone on the console.
    public static class Program
    {
        /// <summary>
        /// The last page printed; only WatchPages writes it.
        /// </summary>
        static Page shownPage;

        public static async Task Main()
        {
            // DRARIRIX_DATA picks the data folder. When it is unset or empty, the folder is
            // DrariRix under LocalApplicationData.
            var dataFolder = Environment.GetEnvironmentVariable("DRARIRIX_DATA");
            if (string.IsNullOrEmpty(dataFolder))
                dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrariRix");

            // Choices are numbered from 1 in the order Choices returns them, which are the numbers
            // Play accepts as answers.
            Platform.AlertShown += alert => Console.WriteLine($"[alert] {alert.Title}: {alert.Message}  ({string.Join(" / ", Choices(alert).Select((choice, i) => $"{i + 1} {choice}"))})");
            Platform.UnhandledException += ex => Console.WriteLine($"[error] {ex}");
            UserDialogs.Instance.LoadingChanged += text => Console.WriteLine(text == null ? "[loading done]" : $"[loading] {text}");
            UserDialogs.Instance.ToastShown += toast => Console.WriteLine($"[toast] {toast.Message}");
            Crashes.ErrorTracked += error => Console.WriteLine($"[crash report] {string.Join(", ", error.Properties?.Select(p => $"{p.Key}: {p.Value}") ?? Enumerable.Empty<string>())} {error.Exception?.Message}");
            CrossMessaging.Current.PhoneDialer.CallMade += number => Console.WriteLine($"[call] {number}");
            CrossMessaging.Current.EmailMessenger.EmailSent += email => Console.WriteLine($"[mail] {string.Join(" ", email.Recipients)}, {email.Subject}");
            Platform.UriOpened += uri => Console.WriteLine($"[open] {uri}");
            CrossStoreReview.Current.ReviewPageOpened += appId => Console.WriteLine("[store] review page");
            CrossLatestVersion.Current.AppOpenedInStore += () => Console.WriteLine("[store] app page");
            CrossSimpleAudioPlayer.Current.Playing += sound => Console.WriteLine($"[sound] {sound}");
            Vibration.Vibrated += duration => Console.WriteLine($"[vibrate] {duration.TotalMilliseconds} ms");

            //The store's latest version, from the setting DRARIRIX_STORE_VERSION; none set: the installed one.
            CrossLatestVersion.Current.LatestVersionNumber = Environment.GetEnvironmentVariable("DRARIRIX_STORE_VERSION");

            // This must come first: Phone.Start sets DataFolder and registers HostDevice, and
            // SendPushToken needs both to build the token.
            await Phone.Start(dataFolder);
            await Phone.SendPushToken();
            // The task is not awaited, so the watcher runs alongside the input loop for as long as
            // the process lives.
            _ = WatchPages();

            string line;
            // The loop stops at the end of input (null) or at a line that reads "quit" once
            // trimmed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    // Each line is awaited, so commands run one at a time. Any exception that
                    // reaches this point is printed as "[?] message", and reading goes on.
                    await Platform.RunAsync(() => Play(line.Trim()));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[?] {ex.Message}");
                }
            }

            // When input ends without "quit", for example because a redirected input closed,
            // Task.Delay(-1) waits forever and the app keeps running. After "quit", Main returns.
            if (line == null)
                await Task.Delay(-1);
        }

        static string[] Choices(Alert alert)
        {
            // Order is Accept, Destruction, the Buttons, then Cancel, with nulls dropped. Example:
            // Accept "Yes", Cancel "No" and no buttons give ["Yes", "No"], so typing 2 answers
            // "No".
            return (alert.Buttons ?? new string[0]).Prepend(alert.Destruction).Prepend(alert.Accept).Append(alert.Cancel).Where(choice => choice != null).ToArray();
        }

        //A line typed at the console: the answer to the alert shown, else a command.
        static void Play(string line)
        {
            var alert = Platform.Alerts.FirstOrDefault();
            if (alert != null)
            {
                var choices = Choices(alert);
                // A number from 1 to the count picks that choice. Any other text, including an
                // out-of-range number such as "3" when there are two choices, is passed on as the
                // answer itself.
                alert.Answer(int.TryParse(line, out var n) && n > 0 && n <= choices.Length ? choices[n - 1] : line);
                return;
            }

            // The line is split into at most three parts so that the text of "type" keeps its
            // spaces: "type Name John Smith" gives ["type", "Name", "John Smith"].
            var words = line.Split(' ', 3);
            switch (words[0])
            {
                case "back": Platform.BackButton(); break;
                // Substring(5) drops "push ". "push A|B|C" sends title A with text B and drops C;
                // with no '|', the text is null.
                case "push": var parts = line.Substring(5).Split('|'); _ = Phone.Notify(parts[0], parts.ElementAtOrDefault(1)); break;
                case "offline": CrossConnectivity.Current.RaiseConnectivityChanged(false); break;
                case "online": CrossConnectivity.Current.RaiseConnectivityChanged(true); break;
                // Everything after "tap" is used, so a button text containing spaces still
                // matches.
                case "tap": Screen.Tap(line.Substring(4).Trim()); break;
                case "type": Screen.Type(words[1], words.ElementAtOrDefault(2) ?? string.Empty); break;
                case "pick": Screen.Pick(words[1], int.Parse(words[2])); break;
                case "show": Show(); break;
                case "menu": Screen.OpenMenu(); break;
                case "drag": Screen.Drag(words[1], words[2]); break;
                default: Console.WriteLine("[?] back | push TITLE|TEXT | offline | online | tap NAME or BUTTON TEXT | type NAME TEXT | pick NAME N | drag MAP LAT,LNG | show | menu | quit"); break;
            }
        }

        //Prints the page shown whenever another one shows.
        static async Task WatchPages()
        {
            while (true)
            {
                // The page is read on the UI thread every 300 ms and printed only when it changes,
                // which includes a change to null.
                var page = await Platform.RunAsync(() => Platform.CurrentPage);
                if (page != shownPage)
                {
                    shownPage = page;
                    Console.WriteLine($"[page] {page?.GetType().Name} {page?.Title}");
                }

                await Task.Delay(300);
            }
        }

        //Prints the texts of the page shown: its views that are shown, each row of its lists and the events of its calendars.
        static void Show()
        {
            var page = Platform.CurrentPage;
            // Private fields are included because the fields generated from XAML x:Name attributes
            // are private, so named controls print under their x:Name.
            foreach (var field in page.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
            {
                switch (field.GetValue(page))
                {
                    // This case comes first so that hidden views of every type are skipped before
                    // the type cases below. Values matching no case print nothing.
                    case View view when !Shown(view): break;
                    case Label label: Console.WriteLine($"  {field.Name}: {label.Text}"); break;
                    // InputView covers both Entry and Editor.
                    case InputView input: Console.WriteLine($"  {field.Name} [{input.Text}]"); break;
                    case Switch toggle: Console.WriteLine($"  {field.Name} ({(toggle.IsToggled ? "on" : "off")})"); break;
                    case Button button: Console.WriteLine($"  {field.Name} <{button.Text}>"); break;
                    case Xamarin.Forms.GoogleMaps.Map map: Console.WriteLine($"  {field.Name}: centre {map.CameraPosition.Target.Latitude},{map.CameraPosition.Target.Longitude}, {map.Pins.Count} pins, circles {string.Join(" ", map.Circles.Select(c => $"{c.Center.Latitude},{c.Center.Longitude} {c.Radius.Meters}m"))}"); break;
                    case ListView list:
                        Console.WriteLine($"  {field.Name}: {list.ItemsSource?.Cast<object>().Count()} rows");
                        foreach (var cell in list.TemplatedItems)
                            Console.WriteLine($"    {string.Join(" | ", Texts(cell))}");
                        break;
                    case SfCalendar calendar:
                        Console.WriteLine($"  {field.Name}: {calendar.DataSource?.Count ?? 0} events");
                        // A null DataSource is replaced by an empty collection, so the loop runs
                        // zero times.
                        foreach (var item in calendar.DataSource ?? new CalendarEventCollection())
                            Console.WriteLine($"    {item.StartTime:yyyy-MM-dd} {item.Subject}");
                        break;
                }
            }

            // Toolbar items are printed whatever their visibility.
            foreach (var item in page.ToolbarItems)
                Console.WriteLine($"  <{item.Text}>");
        }

        //Whether the view and each layout it is in are visible.
        static bool Shown(Element element)
        {
            // Walks up the parent chain. Any invisible ancestor hides the element, and parents
            // that are not VisualElements, such as cells, are passed over.
            for (; element != null; element = element.Parent)
                if (element is VisualElement view && !view.IsVisible)
                    return false;

            return true;
        }

        //The texts of the labels shown in a list's cell.
        static IEnumerable<string> Texts(Cell cell)
        {
            // Only the TextCell's Text is printed, not its Detail.
            if (cell is TextCell textCell)
                return new[] { textCell.Text };

            return cell.Descendants().OfType<Label>().Where(label => Shown(label) && !string.IsNullOrEmpty(label.Text)).Select(label => label.Text);
        }
    }
}
