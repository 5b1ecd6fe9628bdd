// Stand-in for the Acr.UserDialogs package: keeps the loading text and the toasts shown, and tells the host of them.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public enum MaskType
    {
        Black,
        Gradient,
        Clear,
        None
    }

    public enum ToastPosition
    {
        Bottom,
        Top
    }

    public static class UserDialogs
    {
        public static UserDialogsImpl Instance { get; set; } = new UserDialogsImpl();
    }

    public class UserDialogsImpl
    {
        //The loading text shown; null when none is shown.
        public string LoadingText { get; private set; }
        public List<ToastConfig> Toasts { get; } = new List<ToastConfig>();
        public event Action<string> LoadingChanged;
        public event Action<ToastConfig> ToastShown;

        /// <summary>
        /// This stub draws nothing and only keeps the text and raises LoadingChanged, unlike
        /// Acr.UserDialogs, which shows a loading dialog.
        /// </summary>
        public void ShowLoading(string title = null, MaskType? maskType = null)
        {
            LoadingText = title ?? string.Empty;
            LoadingChanged?.Invoke(LoadingText);
        }

        public void HideLoading()
        {
            if (LoadingText == null)
                return;

            LoadingText = null;
            LoadingChanged?.Invoke(null);
        }

        /// <summary>
        /// Returns nothing and shows nothing, unlike Acr.UserDialogs, whose Toast displays the
        /// message and returns an IDisposable.
        /// </summary>
        public void Toast(ToastConfig config)
        {
            lock (Toasts)
                Toasts.Add(config);
            ToastShown?.Invoke(config);
        }
    }

    public class ToastConfig
    {
        public ToastConfig(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(2.5);
        public Color BackgroundColor { get; set; } = Color.Default;
        public Color MessageTextColor { get; set; } = Color.Default;
        public ToastPosition Position { get; set; }

        public ToastConfig SetDuration(int millis)
        {
            Duration = TimeSpan.FromMilliseconds(millis);
            return this;
        }

        public ToastConfig SetBackgroundColor(Color color)
        {
            BackgroundColor = color;
            return this;
        }

        public ToastConfig SetMessageTextColor(Color color)
        {
            MessageTextColor = color;
            return this;
        }

        public ToastConfig SetPosition(ToastPosition position)
        {
            Position = position;
            return this;
        }
    }
}
