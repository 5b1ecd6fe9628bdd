// Stand-in for the Xamarin.Forms package: the platform end that a renderer would be: the UI thread, shown pages, alerts, back button.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class Platform
    {
        /// <summary>
        /// Every page is laid out at this fixed size; on a device, Xamarin.Forms takes the size
        /// from the screen.
        /// </summary>
        public const double ScreenWidth = 411;
        public const double ScreenHeight = 823;

        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly List<Alert> alerts = new List<Alert>();
        static Thread thread;
        static Application shownApp;

        public static event Action<Exception> UnhandledException;
        public static event Action<Alert> AlertShown;
        public static event Action<Uri> UriOpened;

        public static bool IsUIThread => Thread.CurrentThread == thread;

        public static IReadOnlyList<Alert> Alerts
        {
            get
            {
                lock (alerts)
                {
                    return alerts.Where(a => !a.IsAnswered).ToList();
                }
            }
        }

        public static void Start()
        {
            lock (queue)
            {
                if (thread == null)
                {
                    thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
                    thread.Start();
                }
            }
        }

        static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UiContext());
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    // An exception from queued work is written to standard error and passed to
                    // UnhandledException, and the loop carries on with the next item. On a device,
                    // an exception left unhandled on the main thread ends the app.
                    Console.Error.WriteLine(e);
                    UnhandledException?.Invoke(e);
                }
            }
        }

        internal static void Post(Action work)
        {
            Start();
            queue.Add(work);
        }

        // A timer's callback runs on the UI thread when due; it goes on while it returns true and the app that started it is still the current one.
        internal static void AddTimer(TimeSpan interval, Func<bool> callback)
        {
            var app = Application.Current;
            Task.Delay(interval).ContinueWith(t => Post(() =>
            {
                // Device.StartTimer in Xamarin.Forms stops only when the callback returns false;
                // the check against the app that was current when the timer started belongs to
                // this stub alone.
                if (app == Application.Current && callback())
                {
                    AddTimer(interval, callback);
                }
            }));
        }

        public static Task RunAsync(Action a)
        {
            return RunAsync<object>(() =>
            {
                a();
                return null;
            });
        }

        public static Task<T> RunAsync<T>(Func<T> f)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action work = () =>
            {
                try
                {
                    tcs.SetResult(f());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            };
            if (IsUIThread)
            {
                work();
            }
            else
            {
                Post(work);
            }
            return tcs.Task;
        }

        public static Task RunAsync(Func<Task> f)
        {
            return RunAsync<Task>(f).Unwrap();
        }

        // Completes once the UI queue has nothing left to run.
        public static Task IdleAsync()
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action check = null;
            check = () =>
            {
                if (queue.Count > 0)
                {
                    queue.Add(check);
                }
                else
                {
                    tcs.SetResult(true);
                }
            };
            Post(check);
            return tcs.Task;
        }

        public static void Show(Application app)
        {
            Action show = () =>
            {
                // Another app shown: the alerts, modal pages and pages of the one before go with it.
                if (shownApp != null && shownApp != app)
                {
                    lock (alerts)
                    {
                        alerts.Clear();
                    }
                    Navigator.ClearModals();
                    shownApp.MainPage?.SendDisappearing();
                }
                shownApp = app;
                if (app.MainPage != null)
                {
                    ShowPage(app.MainPage);
                }
            };
            if (IsUIThread)
            {
                show();
            }
            else
            {
                Post(show);
            }
        }

        internal static bool IsShown(Application app)
        {
            return app != null && app == shownApp;
        }

        internal static void ShowPage(Page page)
        {
            Realize(page, ScreenWidth, ScreenHeight);
            page.SendAppearing();
        }

        // Gives each element of the tree its size (its request, else its parent's), as a renderer's layout pass would.
        internal static void Realize(Element element, double width, double height)
        {
            var ve = element as VisualElement;
            width = ve != null && ve.WidthRequest >= 0 ? ve.WidthRequest : width;
            height = ve != null && ve.HeightRequest >= 0 ? ve.HeightRequest : height;
            element.IsRealized = true;
            element.AllocatedWidth = width;
            element.AllocatedHeight = height;
            ve?.Layout(new Rectangle(0, 0, width, height));
            foreach (var child in element.LogicalChildren.ToArray())
            {
                // Each child gets its own request, else the whole size of its parent, rather than
                // the share a layout would measure out. Sizes here therefore don't show where
                // children would sit on a device.
                Realize(child, width, height);
            }
        }

        internal static void OpenUri(Uri uri)
        {
            UriOpened?.Invoke(uri);
        }

        internal static Task<string> AddAlert(Alert alert)
        {
            lock (alerts)
            {
                alerts.Add(alert);
            }
            AlertShown?.Invoke(alert);
            return alert.Result;
        }

        // The page the user sees: the top modal, else the main page, followed into its shown detail or navigation top.
        public static Page CurrentPage => Visible(Navigator.Modals.LastOrDefault() ?? Application.Current?.MainPage);

        static Page Visible(Page page)
        {
            if (page is MasterDetailPage md)
            {
                return md.IsPresented && md.Master != null ? md.Master : Visible(md.Detail) ?? md;
            }
            return page is NavigationPage nav ? Visible(nav.CurrentPage) ?? nav : page;
        }

        // The back key: the shown page handles it (a NavigationPage pops), else the top modal closes.
        public static bool BackButton()
        {
            var top = Navigator.Modals.LastOrDefault() ?? Application.Current?.MainPage;
            if (top == null)
            {
                return false;
            }
            if (top.SendBackButtonPressed())
            {
                return true;
            }
            if (Navigator.Modals.Count > 0)
            {
                Navigator.PopModal(top);
                return true;
            }
            return false;
        }

        sealed class UiContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                Platform.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                RunAsync(() => d(state)).GetAwaiter().GetResult();
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    public sealed class Alert
    {
        readonly TaskCompletionSource<string> tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Page Page { get; internal set; }
        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public string Accept { get; internal set; }
        public string Cancel { get; internal set; }
        public string Destruction { get; internal set; }
        public string[] Buttons { get; internal set; }
        public bool IsAnswered { get; private set; }
        internal Task<string> Result => tcs.Task;

        public void Answer(string choice)
        {
            if (!IsAnswered)
            {
                IsAnswered = true;
                tcs.TrySetResult(choice);
            }
        }

        public override string ToString()
        {
            return Title + ": " + Message;
        }
    }
}
