/*
 * Shows a parent's notification history grouped by date. The list is built from JSON cached in
 * key-value storage under "notifications" and refreshed from the server. The constructor renders
 * whatever is cached, and each appearance of the page requests fresh data unless a request is
 * already running. The server response handler saves the raw body to the cache and calls
 * ShowNotifications again to rebuild the list. When the cache is empty or deserializes to null,
 * ShowNotifications starts a request itself instead of drawing anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using Acr.UserDialogs;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using DrariRix.Models;
using DrariRix.Resources.Languages;
using DrariRix.Services;
using DrariRix.Statics;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DrariRix.Pages.Notifications
{
    [XamlFilePath("Pages/Notifications/NotificationPage.xaml")]
    public partial class NotificationPage : ContentPage
    {
        private Models.Notifications NotificationsData;
        private readonly Models.Profile ParentProfile;
        /// <summary>
        /// Stops OnAppearing from starting a second request. GetNotifications sets it before its
        /// first await, and it is cleared in both finally blocks and at the end of
        /// ShowNotifications.
        /// </summary>
        private bool IsLoading;
        ObservableCollection<GroupedNotificationModel> GroupedNotifications { get; set; }

        public NotificationPage()
        {
            InitializeComponent();
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Notification Page Loaded.");
            ParentProfile = Helpers.Helpers.GetProfile();
            Title = "Notifications History";
            ShowNotifications();
        }

        /// <summary>
        /// Runs on every appearance, so returning to the page refetches from the server unless a
        /// request is still in progress.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Notification Page Opened.");
            if (!IsLoading)
            {
                GetNotifications(ParentProfile.Parent.ParentId);
            }
        }

        /// <summary>
        /// Because the method is async void, failures while sending are handled by the outer catch,
        /// and callers cannot await completion. Both this method's finally and the handler's
        /// finally hide the loading dialog and clear the busy flags.
        /// </summary>
        private async void GetNotifications(string id)
        {
            try
            {
                Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Loading Notification from the server.");
                IsLoading = true;
                IsBusy = true;
                UserDialogs.Instance.ShowLoading("Loading ... ", MaskType.Black);
                var service = new HttpServices();
                // The handler is subscribed before GetData is called so that it receives the
                // response. A new HttpServices instance is created on every call, so handlers from
                // earlier calls are not attached to it.
                service.OnDataReceive += async (sender, response, message) =>
                {
                    try
                    {
                        if (response == null || !response.IsSuccessStatusCode)
                        {
                            await DisplayAlert(AppResources.AlertHeadingText, "Unable to get updated notifications data. Try again later.", AppResources.OK);
                            return;
                        }
                        string content = await response.Content.ReadAsStringAsync();
                        if (content == null)
                        {
                            await DisplayAlert(AppResources.AlertHeadingText, "Unable to get updated notifications data. Try again later.", AppResources.OK);
                            return;
                        }
                        // The raw body is stored unparsed. ShowNotifications deserializes it next,
                        // and it will request again if the result is null.
                        IKVStorage.Save("notifications", content);
                        ShowNotifications();
                    }
                    catch (Exception ex)
                    {
                        await DisplayAlert(AppResources.AlertHeadingText, "Unable to get updated notifications data. Try again later.", AppResources.OK);
                        Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("NotificationHistoryService.OnDataReceive()", "Loading notification data got failed on Service Response.", ex.Message, "NotificationPage"));
                    }
                    finally
                    {
                        UserDialogs.Instance.HideLoading();
                        IsBusy = false;
                        IsLoading = false;
                    }
                };
                await service.GetData(Constant.ServiceURL + "parent_notification_history", new Dictionary<string, string> { { "parent_id", id } }, HttpMethod.Post);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex, Helpers.Helpers.GetCrashInfoDictionary("GetNotifications(string)", "Loading notification data got failed on Service Request.", ex.Message, "NotificationPage"));
                await DisplayAlert(AppResources.AlertHeadingText, "Unable to get updated notifications data. Try again later.", AppResources.OK);
            }
            finally
            {
                UserDialogs.Instance.HideLoading();
                IsBusy = false;
                IsLoading = false;
            }
        }

        private void ShowNotifications()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("Displaying Notifications.");
            NotificationsData = new Models.Notifications();
            // An empty cache triggers a fetch. The fetch's handler saves the data and calls back
            // into this method to draw the list.
            if (string.IsNullOrEmpty(IKVStorage.Load("notifications")))
            {
                GetNotifications(ParentProfile.Parent.ParentId);
                return;
            }
            NotificationsData = JsonConvert.DeserializeObject<Models.Notifications>(IKVStorage.Load("notifications"));
            if (NotificationsData == null)
            {
                GetNotifications(ParentProfile.Parent.ParentId);
                return;
            }
            List<Notification> notifications = NotificationsData.Data;
            if (notifications.Count > 0)
            {
                NotificationView.IsVisible = true;
                NoNotificationView.IsVisible = false;
            }
            else
            {
                NotificationView.IsVisible = false;
                NoNotificationView.IsVisible = true;
            }
            // Distinct keeps the first-seen order of the raw date strings, so groups follow the
            // server's ordering. For dates A, B, A the result is two groups: A with two items and
            // B with one.
            IEnumerable<string> dates = notifications.Select(x => x.Date).Distinct();
            GroupedNotifications = new ObservableCollection<GroupedNotificationModel>();
            foreach (string date in dates)
            {
                // Items are matched to a group by the raw date string, while only the group header
                // shows the formatted date.
                var group = new GroupedNotificationModel { Date = Helpers.Helpers.GetFormattedDate(date) };
                // The whole list is filtered once for each distinct date.
                foreach (Notification item in notifications.Where(x => x.Date == date).ToList())
                {
                    group.Add(item);
                }
                GroupedNotifications.Add(group);
            }
            // Assigning a new collection replaces the previous groups entirely rather than merging
            // them.
            NotificationView.ItemsSource = GroupedNotifications;
            IsLoading = false;
        }
    }
}
