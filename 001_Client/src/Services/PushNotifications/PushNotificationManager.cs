/*
 * Connects push notifications to the client. It configures the push service from game config, tags
 * the device with the build version, the player id and a periodic keep-alive timestamp, and
 * registers the push player id with the meta server. OnConnectionAcknowledge starts this flow. The
 * server time offset is captured once from player info and used in the keep-alive value. Questions
 * about whether the permission prompt was shown and whether alerts are enabled go to a proxy
 * chosen at construction: one for the editor, one for iOS, and the Android one otherwise.
 */
namespace Services.PushNotifications
{
    using Common.MetaGame;

    using DBG;

    using global::Network;
    using global::Network.Client;

    using Services;

    using Shared;
    using Shared.Protocol;

    using System;
    using TimeSpan = System.TimeSpan;
    using System.Collections.Generic;
    using System.Text;
    using UnityEngine;


    internal sealed class PushNotificationManager : INetworkResponseListener, IPushNotificationManager
    {
        private readonly IPushNotificationService mNotificationService;
        private readonly IPushNotificationDataHolder mPushNotificationDataHolder;
        private readonly IPlayerInfo mPlayerInfo;
        private readonly int mKeepAliveMessageTimeSend;
        private readonly string mBuildVersion;

        private readonly PushProxyNative mPushProxyNative;

        private string mPushNotificationPlayerId;
        private TimeSpan mServerTimeDelta;

        public PushNotificationManager(IPushNotificationService pushService, GameConfig gameConfig,
                                       IPushNotificationDataHolder pushNotificationDataHolder, IPlayerInfo playerInfo)
        {
            Diagnostics.Assert(gameConfig != null, "Game config not provided");
            String appId = gameConfig.OneSignalApplicationId.Get();
            String googleProjectNumber = gameConfig.GoogleProjectNumber.Get();
            Int32 keepAliveMessageTimeSend = gameConfig.OneSignalKeepAliveMessageSendSec.Get();

            Diagnostics.Assert(pushService != null, "Push service is not provided");
            Diagnostics.Assert(!String.IsNullOrEmpty(appId), "Push Notifications: Application id is empty");
            Diagnostics.Assert(!String.IsNullOrEmpty(googleProjectNumber), "Push Notifications: Google project number is empty");
            Diagnostics.Assert(keepAliveMessageTimeSend > 0, "Keep alive send message interval is invalid: \"{0}\"", keepAliveMessageTimeSend);
            Diagnostics.Assert(pushNotificationDataHolder != null, "Push notification data holder not provided");
            Diagnostics.Assert(playerInfo != null, "Player info is not provided");

            mBuildVersion = gameConfig.BuildVersion.Get();
            mPushNotificationDataHolder = pushNotificationDataHolder;
            mKeepAliveMessageTimeSend = keepAliveMessageTimeSend;
            mPlayerInfo = playerInfo;
            // The service is initialised only when these conditions hold. It is initialised with
            // autoRegister false, and registration is requested separately through
            // RequestNotifications.
            if (pushService != null
                && keepAliveMessageTimeSend > 0
                && mPlayerInfo != null)
            {
                mNotificationService = pushService;
                mNotificationService.Init(appId, googleProjectNumber, OnHandleNotification, false);
                mPlayerInfo.ServerTimeDelta.Bind(ServerTimeDeltaChanged, true);
            }

            // The proxy is chosen by the runtime platform.
            if (Application.isEditor)
            {
                mPushProxyNative = new EditorPushProxy();
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                mPushProxyNative = new PushProxyIos(mPushNotificationDataHolder);
            }
            else
            {
                mPushProxyNative = new PushProxyAndroid();
            }
        }

        void IPushNotificationManager.OnConnectionAcknowledge()
        {
            mNotificationService.GetUserIdAndPushToken(OnPlayerIdAndPushTokenReceived);
            mNotificationService.SendTag("version", mBuildVersion);
            // Schedules the keep_alive tag to be sent repeatedly at the configured interval in
            // seconds.
            MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(SendKeepAliveMessageToOneSignal, mKeepAliveMessageTimeSend);
        }

        void IPushNotificationManager.SetPlayerId(long playerId)
        {
            mNotificationService.SendTag("player_id", playerId.ToString());
        }

        /// <summary>
        /// Detaches after the first value, so mServerTimeDelta keeps the offset seen at that moment
        /// and ignores later changes.
        /// </summary>
        private void ServerTimeDeltaChanged(TimeSpan newValue)
        {
            mServerTimeDelta = newValue;
            mPlayerInfo.ServerTimeDelta.Detach(ServerTimeDeltaChanged);
        }

        /// <summary>
        /// Tags the current Unix time shifted by the server offset. For example, a local time of
        /// 1000000 with a 30 s delta sends "1000030".
        /// </summary>
        private void SendKeepAliveMessageToOneSignal()
        {
            mNotificationService.SendTag("keep_alive", (UnixTime.UnixTimeNow() + (long)mServerTimeDelta.TotalSeconds).ToString());
        }

        /// <summary>
        /// Only logs the notification. Additional data is flattened as "{key, value}," per entry,
        /// so {a: 1, b: x} becomes "{a, 1},{b, x},". A null or empty dictionary is logged as
        /// "empty".
        /// </summary>
        private void OnHandleNotification(String message, IDictionary<string, object> additionalData, Boolean isActive)
        {
            String additionalmessage = String.Empty;

            if (additionalData != null && additionalData.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<String, object> additionData in additionalData)
                {
                    sb.Append("{" + additionData.Key + ", " + additionData.Value + "},");
                }
                additionalmessage = sb.ToString();
            }

            Log.i("Received push notification message: \"{0}\", additional data: \"{1}\", is active \"{2}\"", message, !String.IsNullOrEmpty(additionalmessage)
                ? additionalmessage : "empty", isActive);
        }

        /// <summary>
        /// Contacts the meta server only when the id differs from the stored one. The id is stored
        /// only after a true reply, so a rejected or unanswered attempt is repeated on the next
        /// connection acknowledgement.
        /// </summary>
        private void OnPlayerIdAndPushTokenReceived(String playerID, String pushToken)
        {
            mPushNotificationPlayerId = playerID;

            if (!mPushNotificationPlayerId.Equals(mPushNotificationDataHolder.PushNotificationPlayerId.Get()))
            {
                var message = new ObjectValueString(playerID);
                MonoSingleton<NetworkLayer>.Instance.MetaNetwork.SendQuery(MetaCommand.Service, 4, message, this, false, 0).ResponseHandler(
                    OnPlayerIdAndPushTokenResponse);
            }
        }

        private void OnPlayerIdAndPushTokenResponse(ClientMessage message)
        {
            var result = message.ResponseData as ObjectValueBoolean;
            if (result != null)
            {
                Log.i("OnPlayerIdAndPushTokenResponse result is: " + result.value);
                if (result.value)
                {
                    mPushNotificationDataHolder.PushNotificationPlayerId.Set(mPushNotificationPlayerId);
                }
            }
        }

        /// <summary>
        /// The persisted flag set here is what PushProxyIos reads for RequestWasShown.
        /// </summary>
        public void RequestNotifications()
        {
            mNotificationService.RegisterForPushNotifications();
            mPushNotificationDataHolder.PushNotificationRequestWasShown.Set(true);
        }

        public bool NotificationsAlertSettingEnabled
        {
            get { return mPushProxyNative.IsPushNotificationsAlertSettingEnabled(); }
        }

        public bool RequestWasShown
        {
            get { return mPushProxyNative.RequestWasShown; }
        }

        /// <summary>
        /// Returns NotRequested until the proxy reports that the prompt was shown, then Enabled or
        /// Disabled from the alert setting. The Android proxy always reports the prompt as shown,
        /// so it never yields NotRequested. The editor proxy always yields NotRequested.
        /// </summary>
        public NotificationsSettingsState NotificationsSettingState
        {
            get
            {
                if (!mPushProxyNative.RequestWasShown)
                {
                    return NotificationsSettingsState.NotRequested;
                }

                return mPushProxyNative.IsPushNotificationsAlertSettingEnabled() ? NotificationsSettingsState.Enabled : NotificationsSettingsState.Disabled;
            }
        }

        /// <summary>
        /// Platform-specific answers to the two questions asked by the properties above.
        /// </summary>
        private abstract class PushProxyNative
        {
            public abstract bool IsPushNotificationsAlertSettingEnabled();
            public abstract bool RequestWasShown { get; }
        }

        private sealed class EditorPushProxy : PushProxyNative
        {
            public override bool IsPushNotificationsAlertSettingEnabled()
            {
                Log.i("EditorPushProxy::ArePushNotificationsEnabled call");
                return false;
            }

            public override bool RequestWasShown
            {
                get
                {
                    Log.i("EditorPushProxy::RequestWasShown call");
                    return false;
                }
            }
        }

        private sealed class PushProxyAndroid : PushProxyNative
        {
            private readonly AndroidJavaObject mNativeProxy;

            /// <summary>
            /// A creation failure is logged and not rethrown, so the manager's construction
            /// continues.
            /// </summary>
            public PushProxyAndroid()
            {
                try
                {
                    mNativeProxy = new AndroidJavaObject("com.my.push.PushProxy");
                }
                catch (Exception e)
                {
                    Log.e("Push notifications android proxy initialization failed: " + e.Message);
                }
            }

            public override bool IsPushNotificationsAlertSettingEnabled()
            {
                var areNotificationsEnabled = mNativeProxy.Call<bool>("ArePushNotificationsEnabled");

                return areNotificationsEnabled;
            }

            public override bool RequestWasShown
            {
                // Android always should show no matter
                get { return true; }
            }
        }

        /// <summary>
        /// Alert state comes from native code linked into the app. Whether the prompt was shown
        /// comes from the persisted data holder flag, not from the OS.
        /// </summary>
        private sealed class PushProxyIos : PushProxyNative
        {
            private readonly IPushNotificationDataHolder mPushNotificationDataHolder;

            [System.Runtime.InteropServices.DllImport("__Internal")]
            private static extern bool ArePushNotificationsEnabledNative();

            [System.Runtime.InteropServices.DllImport("__Internal")]
            private static extern bool IsPushNotificationsAlertSettingEnabledNative();

            public PushProxyIos(IPushNotificationDataHolder pushNotificationDataHolder)
            {
                mPushNotificationDataHolder = pushNotificationDataHolder;
            }

            public override bool IsPushNotificationsAlertSettingEnabled()
            {
                return IsPushNotificationsAlertSettingEnabledNative();
            }

            public override bool RequestWasShown
            {
                get
                {
                    return mPushNotificationDataHolder.PushNotificationRequestWasShown.Get();
                }
            }
        }
    }
}
