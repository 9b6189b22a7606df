// Stand-in for the OneSignal push notification SDK: accepts the calls and reports nothing anywhere; no
// notification, id or tag ever comes back.
using System.Collections.Generic;

public static class OneSignal
{
	public delegate void NotificationReceived(string message, Dictionary<string, object> additionalData, bool isActive);

	public delegate void IdsAvailable(string playerID, string pushToken);

	public delegate void TagsReceived(IDictionary<string, object> tags);

	public static void Init(string appId, string googleProjectNumber, NotificationReceived inNotificationDelegate, bool autoRegister)
	{
	}

	public static void GetIdsAvailable(IdsAvailable inIdsAvailableDelegate)
	{
	}

	public static void SendTag(string tagName, string tagValue)
	{
	}

	public static void SendTags(IDictionary<string, string> tags)
	{
	}

	public static void GetTags(TagsReceived inTagsReceivedDelegate)
	{
	}

	public static void DeleteTag(string key)
	{
	}

	public static void DeleteTags(IList<string> keys)
	{
	}

	public static void RegisterForPushNotifications()
	{
	}
}
