/*
 * Keeps the game's long-lived network objects in a singleton that survives scene loads: the
 * meta-server connection, a ping checker aimed at the auth server's host, and a daily-event
 * checker that is only present once set up. FixedUpdate services the meta connection and the ping
 * checker on every physics step, and quitting the application stops the meta connection.
 * CreateMetaNetwork replaces the current connection object. IsMetaConnected stays false until one
 * has been created and reports that it is connected.
 */
using Common.MetaGame;
using Network.Client;
using UnityEngine;
using Client;
using System;

namespace Network
{
    public class NetworkLayer : MonoSingleton<NetworkLayer>
    {
        public MetaNetwork MetaNetwork { get; private set; }
        private PingChecker mPingChecker;

        public NetworkLayer() { }

        public override void Init()
        {
            // Starts a reachability check against the host of the auth server the config names;
            // its Service call is driven from FixedUpdate.
            mPingChecker = new PingChecker(new Uri(MonoSingleton<Director>.Instance.GameConfig.AuthServerAddress.Get()).Host);
            mPingChecker.Start();
            DontDestroyOnLoad(this);
            base.Init();
        }

        public void FixedUpdate()
        {
            var deltaUnity = Time.fixedDeltaTime;
            // Converts the fixed step to whole milliseconds; for example, 0.02 s gives 20. service
            // does not read the value.
            service((int)(deltaUnity * 1000d));
        }

        protected override void OnApplicationQuit()
        {
            if (MonoSingleton<NetworkLayer>.Instance != null)
            {
                MonoSingleton<NetworkLayer>.Instance.CloseAllConnections();
            }

            base.OnApplicationQuit();
        }

        public bool IsMetaConnected
        {
            get
            {
                return this.MetaNetwork != null && this.MetaNetwork.Connected;
            }
        }

        public DailyEvent DailyEvent
        {
            get { return dailyEvent; }
        }

        /// <summary>
        /// Assigns a new MetaNetwork without stopping any earlier one; the disconnect timeout comes
        /// from the game config.
        /// </summary>
        public MetaNetwork CreateMetaNetwork(long playerId)
        {
            this.MetaNetwork = new MetaNetwork(
                playerId,
                MonoSingleton<Director>.Instance.GameConfig.DisconnectTimeout
            );
                

            return this.MetaNetwork;
        }

        public void service(int deltaTimeMs)
        {
            if (this.MetaNetwork != null)
                this.MetaNetwork.Service();
            if(mPingChecker != null)
                mPingChecker.Service();
        }

        public void CloseAllConnections()
        {
            CloseMetaConnection();
        }

        public void CloseMetaConnection()
        {
            if (this.MetaNetwork != null)
                this.MetaNetwork.Stop();
        }
        public void GetCurrentPingStatus(PingChecker.CurrentStateDelegate callback)
        {
            // Finish runs as a coroutine and reports through callback. If Init has not created a
            // checker, the callback gets NO_CHECK_OBJECT at once, on the caller's stack.
            if (mPingChecker != null)
                StartCoroutine(mPingChecker.Finish(callback));
            else
                callback.Invoke(PingChecker.InternetStatus.NO_CHECK_OBJECT);
        }
        private DailyEvent dailyEvent;
        
        public void InitDailyEvent(string url)
        {
            dailyEvent = new DailyEvent(url);
        }

        /// <summary>
        /// Does nothing until InitDailyEvent has run. The handler is stored on the DailyEvent
        /// itself, so a later call replaces it, and StopCheckingDailyEvent sets it to null while a
        /// running check goes on.
        /// </summary>
        public void CheckDailyEvent(IPlayerData playerData, Action<DailyEvent.DailyEventData, Texture> handler)
        {
            if (dailyEvent != null)
            {
                dailyEvent.OnDailyEventShouldBeShown = handler;
                StartCoroutine(dailyEvent.CheckDailyEvent(playerData));
            }
        }

        public void StopCheckingDailyEvent()
        {
            if (dailyEvent != null)
                dailyEvent.OnDailyEventShouldBeShown = null;
        }
    }
}
