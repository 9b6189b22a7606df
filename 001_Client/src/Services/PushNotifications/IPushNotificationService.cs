/*
 * Push notification service contract with its callback delegates. Init takes an app ID, a project
 * number, a receive callback and an auto-register flag. IDs and tags come back through callbacks,
 * while tags can be sent and deleted one at a time or in bulk.
 */
using System.Collections.Generic;

namespace Services.PushNotifications
{
    public delegate void IdsAvailable(string playerID, string pushToken);
    public delegate void NotificationReceived(string message,
                                              IDictionary<string, object> additionalData,
                                              bool isActive);
    public delegate void TagsReceived(IDictionary<string, object> tags);

    /// <summary>
    /// NotRequested is declared first, so it is this enum's default value.
    /// </summary>
    public enum NotificationsSettingsState
    {
        NotRequested,
        Enabled,
        Disabled
    }

    public interface IPushNotificationService
    {
        void Init(string appId, string googleProjectNumber, NotificationReceived callback, bool autoRegister);

        void GetUserIdAndPushToken(IdsAvailable idsAvailableCallback);
        void SendTag(string key, string value);
        void SendTags(IDictionary<string, string> tags);
        void GetTags(TagsReceived tagsReceivedCallback);
        void DeleteTag(string key);
        void DeleteTags(IList<string> keys);
        
        void RegisterForPushNotifications();
    }
}
