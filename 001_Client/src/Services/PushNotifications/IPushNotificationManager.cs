/*
 * Push notification setup steps, plus a read-only alert setting, request-shown flag and settings
 * state.
 */
namespace Services.PushNotifications
{
    public interface IPushNotificationManager
    {
        void OnConnectionAcknowledge();
        void SetPlayerId(long playerId);
        void RequestNotifications();

        bool NotificationsAlertSettingEnabled { get; }
        bool RequestWasShown { get; } 
        NotificationsSettingsState NotificationsSettingState { get; }
    }
}
