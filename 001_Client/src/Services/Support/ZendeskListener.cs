using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Services.Support
{
    /// <summary>
    /// Support chat bridge: a persistent listener object receives native callbacks, and a platform
    /// proxy forwards calls to the native chat SDK.
    /// </summary>
    internal sealed class Zendesk : IDisposable, ISupportService
    {
        /// <summary>
        /// The native side addresses callbacks to the GameObject with this name, so it must match
        /// the object made in CreateListener.
        /// </summary>
        private const string GAME_OBJECT_NAME = "ZendeskListener";
        private const string APP_ID = "YOUR_ZENDESK_CHAT_APP_ID";

        private ProxyInternal mNativeProxy;
        private ZendeskListener mZendeskListener;


        [DllImport("__Internal")]
        private static extern void InitZendeskChat(string appId, string listenerGoName);

        [DllImport("__Internal")]
        private static extern void OpenZendeskChat();

        [DllImport("__Internal")]
        private static extern void SetVisitorInfo(string name, string email, string phoneNumber);

        [DllImport("__Internal")]
        private static extern void DisposeNative();


        public event Action<int> MessageReceived;

        public Zendesk()
        {
            // The listener is made before the proxy, and the proxy is given this object's name for
            // callbacks.
            CreateListener();

            Instantiate();
        }

        public void Init()
        {
            if (mNativeProxy != null)
            {
                mNativeProxy.Init();
            }
        }

        public void OpenChat()
        {
            Log.i("OpenChat request");
            if (mNativeProxy != null)
            {
                mNativeProxy.OpenChat();
            }
        }

        public void SetVisitorsInfo(string name, string email, string phoneNumber)
        {
            if (mNativeProxy != null)
            {
                mNativeProxy.SetVisitorsInfo(name, email, phoneNumber);
            }
        }

        private void CreateListener()
        {
            var go = new GameObject(GAME_OBJECT_NAME);
            // Kept across scene loads so native callbacks still find it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            mZendeskListener = go.AddComponent<ZendeskListener>();
            mZendeskListener.Init(this);
        }

        public void OnMessageReceived(int count)
        {
            if (MessageReceived != null)
            {
                MessageReceived(count);
            }
        }

        internal void SendAppPausedEvent(bool pauseStatus)
        {
            if (mNativeProxy != null)
                mNativeProxy.SendAppPausedEvent(pauseStatus);
        }


        private void Instantiate()
        {
            if (mNativeProxy == null)
            {
                // Only the Android proxy is ever made here; if its Java object failed to load,
                // later calls on it will throw.
                mNativeProxy = new AndroidProxy(APP_ID, GAME_OBJECT_NAME);
            }
        }

        public void Dispose()
        {
            if (mZendeskListener != null)
            {
                // Destroying the listener object stops further native callbacks from reaching this
                // instance.
                UnityEngine.Object.Destroy(mZendeskListener.gameObject);
            }

            if (mNativeProxy != null)
            {
                mNativeProxy.Dispose();
            }
        }


        private sealed class AndroidProxy : ProxyInternal
        {
            private const string CLASS_NAME = "com.mail.my.zendesk.ZendeskProxy";
            private readonly AndroidJavaObject mZendeskProxy;


            public AndroidProxy(string appId, string gameObjectName) : base(appId, gameObjectName)
            {
                try
                {
                    // Failure is only logged, leaving mZendeskProxy null.
                    mZendeskProxy = new AndroidJavaObject(CLASS_NAME);
                }
                catch (Exception ex)
                {
                    Log.e("Zendesk android initialization failed: " + ex.Message);
                }
            }

            public override void Init()
            {
                InitZopimChat();
            }


            private void InitZopimChat()
            {
                mZendeskProxy.Call("InitZopimChat", mAppId, mGameObjectName);
            }


            public override void OpenChat()
            {
                mZendeskProxy.Call("OpenZendeskChatActivity");
            }

            public override void SetVisitorsInfo(string name, string email, string phoneNumber)
            {
                mZendeskProxy.Call("SetVisitorInfo", name, email, phoneNumber);
            }

            public override void SendAppPausedEvent(bool pauseStatus)
            {
                mZendeskProxy.Call("OnAppPausedEvent", pauseStatus);
            }


            public override void Dispose()
            {
                mZendeskProxy.Call("Dispose");
            }
        }

        private sealed class IOSProxy : ProxyInternal
        {
            public IOSProxy(string appId, string gameObjectName) : base(appId, gameObjectName)
            {
            }

            public override void Init()
            {
                InitZendeskChat(mAppId, mGameObjectName);
            }

            public override void OpenChat()
            {
                OpenZendeskChat();
            }

            public override void SetVisitorsInfo(string name, string email, string phoneNumber)
            {
                SetVisitorInfo(name, email, phoneNumber);
            }

            /// <summary>
            /// Does nothing on iOS.
            /// </summary>
            public override void SendAppPausedEvent(bool pauseStatus)
            {
            }

            public override void Dispose()
            {
                DisposeNative();
            }
        }

        private abstract class ProxyInternal : IDisposable
        {
            protected readonly string mGameObjectName;
            protected readonly string mAppId;

            public abstract void Init();

            public abstract void OpenChat();

            public abstract void SetVisitorsInfo(string name, string email, string phoneNumber);

            public abstract void SendAppPausedEvent(bool pauseStatus);

            public abstract void Dispose();

            protected ProxyInternal(string appId, string gameObjectName)
            {
                mAppId = appId;
                mGameObjectName = gameObjectName;
            }
        }
    }


    /// <summary>
    /// Receives messages sent by name from native code and forwards them to the owning Zendesk
    /// instance.
    /// </summary>
    public sealed class ZendeskListener : MonoBehaviour
    {
        private Zendesk mZendeskProxy;

        internal void Init(Zendesk zendeskProxy)
        {
            mZendeskProxy = zendeskProxy;
        }

        private void OnApplicationPause(bool pauseStatus)
        {
            Debug.Log("App pause " + pauseStatus);
            // No null check here, unlike OnNewMessageReceived, so Init must run before the first
            // pause callback.
            mZendeskProxy.SendAppPausedEvent(pauseStatus);
        }

        private void OnNewMessageReceived(string message)
        {
            if (mZendeskProxy != null)
            {
                int count;
                // On parse failure count stays 0 and is still forwarded.
                if (!int.TryParse(message, out count))
                {
                    Log.e("Can't parse messages count from string: " + message);
                }

                mZendeskProxy.OnMessageReceived(count);
            }
        }
    }
}
