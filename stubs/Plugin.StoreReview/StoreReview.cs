// Stand-in for the Plugin.StoreReview package: records the review page opened, and tells the device, and the reviews asked for.
using System;
using Plugin.StoreReview.Abstractions;

namespace Plugin.StoreReview.Abstractions
{
    public interface IStoreReview
    {
        void OpenStoreReviewPage(string appId);
        void RequestReview();
    }
}

namespace Plugin.StoreReview
{
    public static class CrossStoreReview
    {
        public static StoreReviewImplementation Current { get; } = new StoreReviewImplementation();
    }

    public class StoreReviewImplementation : IStoreReview
    {
        //The app id of the last review page opened.
        public string OpenedAppId { get; set; }
        public int ReviewRequests { get; set; }
        public event Action<string> ReviewPageOpened;

        public void OpenStoreReviewPage(string appId)
        {
            OpenedAppId = appId;
            ReviewPageOpened?.Invoke(appId);
        }

        public void RequestReview()
        {
            ReviewRequests++;
        }
    }
}
