/*
 * Queues GET and POST requests and sends them one at a time to a base URL from a coroutine,
 * passing each result to its callback as a Response. Init reads the URL from the game config and
 * calls init, which checks the URL, trims it, marks the client ready and starts the coroutine.
 * Until that happens, both send methods log an error and drop the request. SetUrlRoot swaps the
 * base URL later without starting another coroutine. The coroutine reads _url when it dequeues
 * each request, so queued requests go to whichever root is current at that moment.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace HttpClient
{
    public class HttpClient : MonoSingleton<HttpClient>, IHttpClient
    {

        /// <summary>
        /// Set only by a successful init, and cleared on quit; while it is false, both send methods
        /// log an error and return without queuing anything.
        /// </summary>
        protected bool                          _isInit;
        protected RequestBase                   _curr = null;
        protected string                        _url = string.Empty;

        /// <summary>
        /// The send methods fill this queue and routine drains it; it is the only hand-off between
        /// callers and the coroutine.
        /// </summary>
        protected Queue<RequestBase>            _queue = new Queue<RequestBase>();
        /// <summary>
        /// The number of seconds routine waits before each check of the queue, so a request sent
        /// while the queue is idle can wait up to 0.2 s before it starts.
        /// </summary>
        protected readonly float                waitQuant = 0.2f;

        HttpClient() : base() { }

        //IHttpClient
        public void sendPOST(string command, string jsonData, System.Action<IResponse> callback)
        {
            if (!_isInit)
            {
                Log.e("Http client not inited.");
                return;
            }
            RequestPOST req = new RequestPOST(command, callback, jsonData);
            _queue.Enqueue(req);
        }
        public void sendGET(string command, Dictionary<string, object> param, System.Action<IResponse> callback)
        {
            if (!_isInit)
            {
                Log.e("Http client not inited.");
                return;
            }
            RequestGET req = new RequestGET(command, callback, param);
            _queue.Enqueue(req);
        }
        
        public override void Init()
        {
            base.Init();
            string url = Director.Instance.GameConfig.AuthServerAddress.Get();
            if (init(url,false))
                Log.i("Init Http client: " + url);
            else
                Log.e("Error init HttpClient, url: " + url);
        }

        protected void OnApplicationQuit()
        {
            StopCoroutine(routine());
            _url = string.Empty;
            _isInit = false;
            base.OnApplicationQuit();
        }

        /// <summary>
        /// Passing false starts the polling coroutine, while true only replaces the URL. Each call
        /// with false therefore starts one more coroutine draining the same queue. A rejected URL
        /// returns false and leaves the previous URL and state as they were.
        /// </summary>
        public bool init(string baseUrl,bool reinit)
        {
            if(string.IsNullOrEmpty(baseUrl))
            {
                Log.e("Empty url");
                return false;
            }

            Regex regex = new Regex(@"^(https?:\/\/)");
            if (!regex.IsMatch(baseUrl))
            {
                Log.e("Incorrect url: " + baseUrl);
                return false;
            }

            if(baseUrl.EndsWith("/"))
            {
                baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);
            }
                
            _url = baseUrl;
            _isInit = true;
            if(!reinit)
                StartCoroutine(routine());

            return _isInit;
        }

        private IEnumerator routine()
        {
            while(true)
            {
                yield return new WaitForSeconds(waitQuant);
                // Drains the whole queue before sleeping again. Each request is awaited with yield
                // return, so requests run strictly one after another, in the order they were
                // queued.
                while(_queue.Count > 0)
                {
                    _curr = _queue.Dequeue();
                    var www = _curr.getProvider(_url);
                    yield return www;

                    // A request with no callback is still sent; only the status parsing and the
                    // Response are skipped.
                    if (_curr.callback != null)
                    {
                        int statusCode = _statusCode(www);
                        Response resp = new Response(www.text, www.error, statusCode);
                        _curr.callback(resp);
                    }
                }
            }
        }

        public void SetUrlRoot(string root)
        {
            if (!init(root,true))
            {
                Log.e("Reinit fail.");
            }
        }

        /// <summary>
        /// Pulls the numeric code out of the STATUS header. For example, "HTTP/1.1 404 Not Found"
        /// has exactly one space followed by three digits, " 404", so it returns 404. It returns -1
        /// when the headers or the STATUS header are missing, when there are zero or several such
        /// groups, or when parsing fails.
        /// </summary>
        private int _statusCode(WWW www)
        {

            var statusCode = -1;

            if (www.responseHeaders == null)
            {
                Log.e("Null responce headers during request {0}", www.url);
                return statusCode;
            }

            string status;
            if (www.responseHeaders.TryGetValue("STATUS", out status))
            {
                var headerStatus = Regex.Matches(status, @"\s\d{3}");

                if (headerStatus.Count == 0 || headerStatus.Count > 1)
                {
                    Log.e("Cant find HTTP status code in response headers. Empty or more than 1 code in {0}", status);
                    return statusCode;
                }

                status = headerStatus[0].Value.Trim();
                if (int.TryParse(status, out statusCode))
                    return statusCode;

                Log.e("Failed convert to numeric type {0}", status);
                return -1;
            }

            Log.e("Cant find STATUS header in responce headers in {0}", www.url);
            return statusCode;
        }
    }
}
