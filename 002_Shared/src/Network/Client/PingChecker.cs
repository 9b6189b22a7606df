/*
 * Watches internet reachability by pinging a host with Unity's Ping. Start resolves the host name
 * and launches a ping, and Service, which checks at most once a second, reads the result. It
 * restarts the ping after each success and records Disconnected on failure or after 1000 ms
 * without an answer. Finish is a coroutine that asks the loop to end, pumps Service until no ping
 * is running, then hands the final status to a callback. If the name lookup throws, Service
 * retries Start at 15-second intervals instead.
 */
using System;
using System.Net;
using System.Collections;
using UnityEngine;

namespace Network.Client
{
    /// <summary>
    /// Implementation works next way:
    /// create pingobject on "Start" call.
    /// wait while it is not done
    /// get ping value from pingobject and call callback with it
    /// </summary>
    public class PingChecker
    {
        public enum InternetStatus
        {
            Unknown = -1,
            Connected = 0,
            Disconnected = 1,
            NO_CHECK_OBJECT = 2,
        }


        public delegate void CurrentStateDelegate(InternetStatus status);
        
        private const int NEXT_AVAITING_DT_SEC = 15;

        /// <summary>
        /// A live ping object is what keeps the check loop running; Stop clears it.
        /// </summary>
        protected bool IsRunnunig { get { return mPingObject != null; } }

        protected InternetStatus InternalStatus { get; set; }
        
        const int mMaxTimeout = 1000;
            
        private IPEndPoint mIpEndPoint = null;
        private Ping mPingObject;
        private DateTime mPingStartTime;
        private DateTime mNextPingTime;
        private bool mNeedExit = false;

        /// <summary>
        /// Lets one more ping run after Finish is requested, before the loop stops.
        /// </summary>
        private bool mExtraStep = true;
		
		private bool mAvaitingInitialCheck = false;
		private DateTime mNextAvaitingInitialCheck;
		

        private string mHostName;
		
		

        public Shared.DeltaTime LastPing;
        
        public PingChecker(string hostName)
        {
            mHostName = hostName;
            UpdateStatus(InternetStatus.Unknown);
			mNextAvaitingInitialCheck = DateTime.UtcNow.AddSeconds(NEXT_AVAITING_DT_SEC);
        }
		
		private bool TryInit()
		{
			try
            {
                // The host is looked up on every Start, and the first returned address is the one
                // pinged.
                System.Net.IPHostEntry hostInfo = Dns.GetHostEntry(mHostName);
                if (hostInfo.AddressList == null || hostInfo.AddressList.Length == 0)
				{
					Log.e("Cant get ip address for {0}", mHostName);
				}
                else
				{
                	mIpEndPoint = new IPEndPoint((hostInfo.AddressList)[0], 0);
					return true;
				}
				
            }
            catch (Exception ex)
            {
                Log.e("Error initialize PingChecker. {0}", ex.Message);
                // Only a thrown lookup schedules retries; an empty address list just makes Start
                // fail.
                mAvaitingInitialCheck = true;
            }
			
			return false;
		}

        protected void Stop()
        {
			if (mPingObject != null) mPingObject.DestroyPing();
			mPingObject = null;
            // Infinity marks that there is no current ping value.
            LastPing = Shared.DeltaTime.Infinity;
        }
        
        public bool Start()
        {
            if (!TryInit())
            {
                Log.e("Failed to start PingChecker");
                return false;
            }

            mPingObject = new Ping(mIpEndPoint.Address.ToString());
            mPingStartTime = DateTime.UtcNow;
            return true;
        }


        protected void UpdateStatus(InternetStatus possibleStatus)
        {
            // The device's own reachability report overrides the status the ping suggests.
            if (Application.internetReachability == NetworkReachability.NotReachable)
                InternalStatus = InternetStatus.Disconnected;
            else
                InternalStatus = possibleStatus;
        }

        public void Service()
        {
			var utcNow = DateTime.UtcNow;

			if (mAvaitingInitialCheck)
			{
				if (utcNow >= mNextAvaitingInitialCheck)
				{
					bool done = Start();
					if (done) mAvaitingInitialCheck = false;
					mNextAvaitingInitialCheck = utcNow.AddSeconds(NEXT_AVAITING_DT_SEC);
				}
				return;
			}

            // mNextPingTime limits the checks to one per second. With no ping running there is
            // nothing to check.
            if (IsRunnunig == false || mNextPingTime > utcNow)
            {
                return;
            }            


            if (mPingObject.isDone)
            {
                // A finished ping with a negative time counts as failed and ends the loop without
                // a restart.
                if (mPingObject.time < 0)
                {
                	UpdateStatus(InternetStatus.Disconnected);
                    Stop();
                }
                else
                {
                	UpdateStatus(InternetStatus.Connected);
                    LastPing = Shared.DeltaTime.FromMiliseconds(mPingObject.time);
                    CheckFinishCall();
                }
            }
            else
            {
                CheckTimeouts();
            }
            
            mNextPingTime = DateTime.UtcNow.AddSeconds(1);
        }


        public IEnumerator Finish(CurrentStateDelegate callback)
        {
            mNeedExit = true;
            while (IsRunnunig)
            {
                Service();
                yield return null;
            }
            // The callback receives whatever status the last check recorded.
            callback(InternalStatus);
        }

        void CheckFinishCall()
        {
            if (mNeedExit)
            {
                if (mExtraStep)
                {
                    Start();
                    mExtraStep = false;
                }
                else
                {
                    Stop();
                }
            }
            else
            {
                Start();
            }
        }



        private void CheckTimeouts()
        {
            // Elapsed time is measured from the latest Start, so each ping gets its own 1000 ms.
            int ms = (int)(DateTime.UtcNow - mPingStartTime).TotalMilliseconds;
            if (ms > mMaxTimeout)
            {
                UpdateStatus(InternetStatus.Disconnected);
                mPingObject.DestroyPing();
                Stop();
            }
        }
    }
}
