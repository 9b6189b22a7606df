/*
 * Requests a new guest account over HTTP as soon as it is constructed. On success it hands the
 * player id and session id to the finish callback; on error it hands a message to the error
 * callback. Both callbacks receive this instance as sender, so a caller can tell which request
 * answered.
 */
using System.Collections.Generic;
using Facebook.MiniJSON;
using HttpClient;

namespace Client.Bot
{
    public class CreateGuest
    {
        private OnCreateGuest mFinishCallback;
        private OnErrorCallback mErrorCallback;


        public CreateGuest(OnCreateGuest finishCallback, OnErrorCallback errorCallback)
        {
            this.mFinishCallback = finishCallback;
            this.mErrorCallback = errorCallback;

            // The GET starts from the constructor, so creating the object is the whole call and
            // there is no separate start step.
            this.execute();

        }

        void execute()
        {

            var myObject = this;

            Dictionary<string, object> data = null;

            data = new Dictionary<string, object>();

            MonoSingleton<HttpClient.HttpClient>.Instance.sendGET("/create_guest/", data, resp =>
            {
                if (string.IsNullOrEmpty(resp.getError()))
                {
                    var responseStr = resp.getContent();
                    Log.i(responseStr);
                    var respDict = Json.Deserialize(responseStr) as Dictionary<string, object>;
                    // The reply must be a JSON object with a string sessionId and an integer
                    // playerId. MiniJSON yields integers as long, which is why the cast to long
                    // holds.
                    var sessionId = (string)respDict["sessionId"];
                    var playerId = (long)respDict["playerId"];

                    this.mFinishCallback(playerId, sessionId, myObject);

                    Log.i("sessionId: {0}, pid: {1}", sessionId, playerId);
                }
                else
                {
                    Log.e("HTTP Error occured, {0} - {1}", resp.getStatusCode(), resp.getError());
                    if (resp.getContent() != null)
                    {
                        Log.i(resp.getContent());
                    }

                    // Any non-empty error, whatever the status code, is reported to the caller as
                    // the server being offline.
                    this.mErrorCallback("Server offline. StatusCode=" + resp.getStatusCode(), myObject);
                }
            });
        }

        public delegate void OnCreateGuest(long playerId, string sessionID, object sender);

        public delegate void OnErrorCallback(string error, object sender);

    }
}
