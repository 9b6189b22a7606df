/*
 * Adapts the OneSignal SDK to IPushNotificationService. Most calls pass straight through. The
 * three callback-based calls store the caller's delegate in a field and give OneSignal a private
 * relay that invokes the delegate once and then clears it. A second request made before the first
 * reply replaces the stored delegate, so only the latest caller is answered.
 */
namespace Services.PushNotifications
{
    using System.Collections.Generic;

    internal sealed class OneSignalWrapper : IPushNotificationService
    {
        private IdsAvailable mGetIdsAvailableCallback;
        private NotificationReceived mHandleNotificationCallback;
        private TagsReceived mTagsReceivedCallback;

        void IPushNotificationService.Init(string appId, string googleProjectNumber, NotificationReceived callback, bool autoRegister)
        {
            mHandleNotificationCallback = callback;
            // The relay is registered in place of callback so the wrapper can clear it. Because it
            // clears after the first notification, the relay drops every later notification.
            OneSignal.Init(appId, googleProjectNumber, OnHandleNotification, autoRegister);
        }

        void IPushNotificationService.GetUserIdAndPushToken(IdsAvailable idsAvailableCallback)
        {
            mGetIdsAvailableCallback = idsAvailableCallback;
            // The reply goes to the stored callback, which is then cleared, so each
            // GetUserIdAndPushToken call receives at most one answer.
            OneSignal.GetIdsAvailable(OnIdsAvailable);
        }

        void IPushNotificationService.SendTag(string key, string value)
        {
            OneSignal.SendTag(key, value);
        }

        void IPushNotificationService.SendTags(IDictionary<string, string> tags)
        {
            OneSignal.SendTags(tags);
        }

        void IPushNotificationService.GetTags(TagsReceived tagsReceivedCallback)
        {
            mTagsReceivedCallback = tagsReceivedCallback;
            // The same one-shot rule applies: each GetTags call is answered at most once, and only
            // the most recent caller is answered.
            OneSignal.GetTags(OnTagsReceived);
        }

        void IPushNotificationService.DeleteTag(string key)
        {
            OneSignal.DeleteTag(key);
        }

        void IPushNotificationService.DeleteTags(IList<string> keys)
        {
            OneSignal.DeleteTags(keys);
        }

        void IPushNotificationService.RegisterForPushNotifications()
        {
            OneSignal.RegisterForPushNotifications();
        }

        private void OnHandleNotification(string message, Dictionary<string, object> additionalData, bool isActive)
        {
            if (mHandleNotificationCallback != null)
            {
                mHandleNotificationCallback(message, additionalData, isActive);
                mHandleNotificationCallback = null;
            }
        }

        private void OnIdsAvailable(string userID, string pushToken)
        {
            if (mGetIdsAvailableCallback != null)
            {
                mGetIdsAvailableCallback(userID, pushToken);
                mGetIdsAvailableCallback = null;
            }
        }

        private void OnTagsReceived(IDictionary<string, object> tags)
        {
            if (mTagsReceivedCallback != null)
            {
                mTagsReceivedCallback(tags);
                mTagsReceivedCallback = null;
            }
        }
    }
}
