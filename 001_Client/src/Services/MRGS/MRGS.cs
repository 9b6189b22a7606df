/*
 * Wraps a platform service behind a private interface. On Android it uses a proxy that forwards
 * Init, Destroy and user registration to a Java object through JNI. On other platforms no service
 * is created, so every public method does nothing. Init must be called first, because it is what
 * creates the service.
 */
using UnityEngine;

namespace Services.MRGS
{
    public sealed class MRGS
    {
        private IMRGSService mService;

        public MRGS()
        {

        }

        public void Init()
        {
            // Instantiate runs before the forwarded call so the Android service exists; repeated
            // calls reuse the same proxy.
            Instantiate();

            if (mService != null)
            {
                mService.Init();
            }
        }

        public void Destroy()
        {
            if (mService != null)
            {
                mService.Destroy();
            }
        }

        public void RegisterAndAuthorizeUser(string playerId)
        {
            if (mService != null)
            {
                mService.RegisterAndAuthorizeUser(playerId);
            }
        }

        private void Instantiate()
        {
            // Creates the Android proxy only on Android; constructing it needs a Java runtime,
            // so elsewhere the service stays null.
            if (mService == null && Application.platform == RuntimePlatform.Android)
            {
                mService = new MRGSAndroidProxy();
            }
        }

        private interface IMRGSService
        {
            void Init();
            void Destroy();
            void RegisterAndAuthorizeUser(string playerId);
        }

        private sealed class MRGSAndroidProxy : IMRGSService
        {
            /// <summary>
            /// Passed together with SECRET to the Java Init call.
            /// </summary>
            private const string APPLICATION_ID = "<APPLICATION_ID>";
            private const string SECRET = "<SECRET>";

            private readonly AndroidJavaObject mAndroidClass;

            public MRGSAndroidProxy()
            {
                mAndroidClass = new AndroidJavaObject("com.my.moba.mrgs.MRGSWrapper");
            }

            public void Init()
            {
                mAndroidClass.Call("Init", APPLICATION_ID, SECRET);
            }

            /// <summary>
            /// Calls the Java Destroy method before Dispose releases the proxy's reference to the
            /// Java object.
            /// </summary>
            public void Destroy()
            {
                mAndroidClass.Call("Destroy");
                mAndroidClass.Dispose();
            }

            public void RegisterAndAuthorizeUser(string playerId)
            {
                mAndroidClass.Call("RegisterAndAuthorizeUser", playerId);
            }
        }
    }
}
