/*
 * Wraps the DeltaDNA SDK singleton. Init configures and starts it, SendEvent records events tagged
 * with device info, Flush uploads queued events, and Destroy uploads, stops and drops it. Init
 * must run before SendEvent or Destroy, because those two use the instance without a null check.
 * Flush alone tolerates a wrapper that was never initialised or was already destroyed.
 */
using DeltaDNA;
using System.Collections.Generic;
using System;

namespace Services.Statistic
{
    public class DDNAAnalytics
    {
        public DDNA Ddna => mDdna;

        private DDNA mDdna;

        public void Init(string clientVer, string envKey, string collectUrl, string engageUrl,
            Func<DateTime?> timeFunc)
        {
            Log.i("Begin DeltaDNA");

            mDdna = Singleton<DDNA>.Instance;
            mDdna.ClientVersion = clientVer;
            mDdna.Settings.OnInitSendGameStartedEvent = false;
            mDdna.SetTimestampFunc(timeFunc);
            mDdna.StartSDK(envKey, collectUrl, engageUrl);
            mDdna.SetLoggingLevel(DeltaDNA.Logger.Level.WARNING);

            Log.i("End DeltaDNA");
        }

        public void Destroy()
        {
            mDdna.Upload();
            mDdna.StopSDK();
            mDdna = null;
        }

        public void SendEvent(string evt, Dictionary<string, object> args)
        {
            GameEvent gameEvent = new GameEvent(evt);
            // Events with null args are dropped entirely, and device fields are added only when
            // args is non-null.
            if (args != null)
            {
                foreach (var item in args)
                {
                    gameEvent.AddParam(item.Key, item.Value);
                }

                gameEvent.AddParam("deviceName", ClientInfo.DeviceName);
                gameEvent.AddParam("deviceType", ClientInfo.DeviceType);
                mDdna.RecordEvent(gameEvent);
            }
        }

        public void Flush()
        {
            if (mDdna != null)
            {
                mDdna.Upload();
            }
        }
    }
}
