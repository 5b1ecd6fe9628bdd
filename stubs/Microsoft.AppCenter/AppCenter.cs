// Stand-in for the Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes packages: what is tracked is kept in memory.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static string AppSecret { get; private set; }
        public static Type[] Services { get; private set; } = new Type[0];

        public static void Start(string appSecret, params Type[] services)
        {
            AppSecret = appSecret;
            Services = services;
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public sealed class TrackedEvent
    {
        public string Name { get; set; }
        public IDictionary<string, string> Properties { get; set; }
    }

    public static class Analytics
    {
        public static List<TrackedEvent> Events { get; } = new List<TrackedEvent>();

        /// <summary>
        /// This stub only keeps the event in memory, whereas AppCenter Analytics sends it to the
        /// App Center service.
        /// </summary>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            lock (Events)
                Events.Add(new TrackedEvent { Name = name, Properties = properties });
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public sealed class TrackedError
    {
        public Exception Exception { get; set; }
        public IDictionary<string, string> Properties { get; set; }
    }

    public static class Crashes
    {
        public static List<TrackedError> Errors { get; } = new List<TrackedError>();
        public static event Action<TrackedError> ErrorTracked;

        /// <summary>
        /// This stub keeps the error in memory and raises ErrorTracked instead of sending it to App
        /// Center.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            var error = new TrackedError { Exception = exception, Properties = properties };
            lock (Errors)
                Errors.Add(error);
            ErrorTracked?.Invoke(error);
        }
    }
}
