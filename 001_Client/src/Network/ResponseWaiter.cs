/*
 * Tracks named requests that wait for a server reply and drives one shared blocking spinner window
 * for them. Show registers a request, keeping the existing entry when the name is already present,
 * and displays the spinner with the given text. Hide removes a request and, if others remain,
 * redisplays the spinner with the message of the first remaining one. ProcessWaiters is polled to
 * drop expired requests and either run their timeout handler or report that one expired without a
 * handler.
 */
namespace Network
{
    using System;
    using System.Collections.Generic;
    using UISystem;
    
    public class ResponseWaiter
    {
        public class WaitData
        {
            public string Request;
            public string Message;
            public double Timeout;
            public Action Handler;
            /// <summary>
            /// Start time in milliseconds, taken from DateTime ticks when the entry is created.
            /// </summary>
            private int StartTimer;

            public WaitData(string request, string message, double timeout, Action handler)
            {
                Request = request;
                Message = message;
                Timeout = timeout;
                Handler = handler;
                StartTimer = Now;
            }

            int Now
            {
                get
                {
                    return (int)(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
                }
            }
            /// <summary>
            /// Проверка- не истек ли тайм аут
            /// </summary>
            public bool CheckTimeout()
            {
                int elapsed = Now - StartTimer;
                // Timeout is in seconds and 0 disables expiry, so a 2.5 second timeout expires
                // once 2500 ms have elapsed.
                if (Timeout > 0 && elapsed >= Timeout * 1000)
                    return true;
                return false;
            }
        }

        public ResponseWaiter()
        {
        }

        /// <summary>
        /// Установка блокировки ожидания запроса.
        /// Происходт полная блокировка экрана
        /// </summary>
        public void Show(string request, string message = "", double timeout = 0, Action timeoutHandler = null)
        {
            Log.w("Show Request: {0}", request);

            // Hiding first and then showing again lets the spinner text change even when it is
            // already on screen.
            HideWait();

            WaitData wd = GetWaitData(request);
            // A repeated request name keeps its original timeout and handler; only the displayed
            // text comes from this call.
            if (wd == null)
            {
                wd = new WaitData(request, message, timeout, timeoutHandler);
                mRequests.Add(wd);
            }
            ShowWait(message);
        }

        /// <summary>
        /// Закрытие блокировки ожидания запроса по получения ответа
        /// </summary>
        public bool Hide(string request)
        {
            WaitData wd = GetWaitData(request);
            return Hide(wd);
        }

        bool Hide(WaitData reqData)
        {
            if (reqData == null)
                return false;

            HideWait();
            // The spinner is hidden even when reqData is not in the list, and it is only shown
            // again when a request remains.
            if (mRequests.Remove(reqData))
            {
                if (mRequests.Count > 0)
                {
                    reqData = mRequests[0];
                    ShowWait(reqData.Message);
                }
                return true;
            }
            return false;
        }

        WaitData GetWaitData(string request)
        {
            foreach (var wd in mRequests)
                if (wd.Request == request)
                    return wd;
            return null;
        }

        /// <summary>
        /// This field is static, so all instances share one spinner controller, which is created on
        /// the first show.
        /// </summary>
        private static GUIWaitIndicatorController mWaitForm = null;
        private List<WaitData> mRequests = new List<WaitData>();

        private void ShowWait(string message)
        {
            var windowsPool = MonoSingleton<WindowsPool>.Instance;
            // Without a window pool nothing is shown, yet the request stays registered and can
            // still time out.
            if (windowsPool == null)
                return;
            if (mWaitForm == null)
                mWaitForm = new GUIWaitIndicatorController(Constants.WindowType.Spinner);
            mWaitForm.ChangeText(message);

            windowsPool.ShowWindow(mWaitForm, Constants.WindowsPriority.Blocker);
        }

        private void HideWait()
        {
            if (mWaitForm != null)
                mWaitForm.HideWindow();
        }

        public void Clear()
        {
            HideWait();
            mWaitForm = null;
            mRequests.Clear();
        }

        public bool ProcessWaiters()
        {
            bool blocker = false;
            if (mRequests.Count == 0)
                return blocker;
            int i = 0;
            while (i < mRequests.Count)
            {
                WaitData wd = mRequests[i];
                // After a removal the index is not advanced, because the next entry has shifted
                // into position i.
                if (wd.CheckTimeout() && Hide(wd))
                {
                    if (wd.Handler != null)
                        wd.Handler.Invoke();
                    else
                    {
                        // True means at least one request expired with no handler to recover from
                        // it.
                        blocker = true;
                        Log.e("WAIT CMD: Wait timeout. {0} (time = {1} sec)", wd.Request, wd.Timeout);
                    }
                }
                else
                    ++i;
            }
            return blocker;
        }
    }
}
