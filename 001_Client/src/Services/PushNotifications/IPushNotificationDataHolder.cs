/*
 * Holds the push player ID and the request-shown state as BindType values.
 */
namespace Services.PushNotifications
{
    public interface IPushNotificationDataHolder
    {
        BindType<string> PushNotificationPlayerId { get; }
        BindType<bool> PushNotificationRequestWasShown { get; }
    }
}
