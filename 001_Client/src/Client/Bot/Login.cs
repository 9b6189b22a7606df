/*
 * Logs a bot in over HTTP and then opens the meta server connection. The constructor immediately
 * posts a JSON login request carrying the context's session id. A successful reply supplies the
 * host, port, server and key that are passed to ConnectToFrontServer. The caller's callback runs
 * only once the meta connection is acknowledged, and the error callback only when the HTTP request
 * itself fails.
 */
using System.Collections.Generic;

using Error = Common.MetaGame.Error;

using Facebook.MiniJSON;

namespace Client.Bot
{
    class Login
    {

        public delegate void OnLoginDelegate(object sender);

        OnLoginDelegate mCallback;
        CreateGuest.OnErrorCallback mErrorCallback;

        BotClientContext mContext;

        public Login(BotClientContext ctx, OnLoginDelegate callback, CreateGuest.OnErrorCallback errorCallback)
        {
            mCallback = callback;
            mErrorCallback = errorCallback;
            mContext = ctx;
                        
            execute(
                "a41f5977c2be5ec835d4a7cdff9371de", // Protocol version identifier
                ResourceSystem.Instance.ImportantResourceHash, // List of important resources. Important means, that these client files are required to enter the meta server application
                "0.0.1"); // Current client version                        
        }

        private void execute(
            string protocol, // Protocol version identifier
            string resource, // List of important resources. Important means, that these client files are required to enter the meta server application
            string client)  // Current client version
        {
            // LoginRequest request
            var dict = new Dictionary<string, object>();
            // The session id is read from the context here, so it must be set before a Login is
            // constructed.
            dict["sessionId"] = mContext.SessionID;
            dict["protocol"] = protocol;
            dict["resource"] = resource;            
            dict["client"] = client;

            string loginRequest = Json.Serialize(dict);

            MonoSingleton<HttpClient.HttpClient>.Instance.sendPOST(
                "login", // relativeUrl,
                loginRequest, // content,
                (HttpClient.IResponse resp)=>{

                if (string.IsNullOrEmpty(resp.getError()))
                { 
                    var respJson = resp.getContent();
                    var result = Json.Deserialize(respJson) as Dictionary<string, object>;
                    // The dictionary indexers throw if a key is missing from the reply, and a
                    // reply that is not a JSON object leaves result null.
                    var host = result["host"]; 
                    var port = result["port"]; 
                    var srv = result["srv"]; 
                    var key = result["key"]; 
                    Log.i("Auth srv: {0}, key: {1}", srv, key);
                    Log.i("Resp: {0}", respJson);

                    string error = string.Empty;
                    // Host and port are joined as host:port. If the connection cannot be started,
                    // the error is only logged and neither callback runs.
                    if (!mContext.Meta.ConnectToFrontServer(host.ToString() + ":" + port.ToString(), srv.ToString(), key.ToString(), out error))
                    {
                        Log.e("Error: {0}", error);
                        return;
                    }
                    // The acknowledgement handler is assigned after ConnectToFrontServer returns
                    // and replaces any handler set earlier. It passes this Login as sender.
                    mContext.Meta.OnConnectionAcknowledge = delegate()
                    {
                        Log.i("+++ Connect pid={0} to META", mContext.PlayerID);
                        mCallback.Invoke(this);
                    };
                }
                else
                {
                    Log.e("HTTP Error occured, {0} - {1}", resp.getStatusCode(), resp.getError());
                    if (resp.getContent() != null)
                    {
                        Log.w("Resp: {0}", resp.getContent());
                    }

                    // The error callback receives a message containing the HTTP status code,
                    // together with this Login.
                    mErrorCallback.Invoke("Server offline. StatusCode=" + resp.getStatusCode(), this);
                }

            }

            );
        }
    }
}
