/*
 * Gets a session for the player and then moves the core loop on to meta-server connection, or to
 * another state given by parameters. Enter reads the stored token. With none, it asks the server
 * to create a guest account and then logs in with the returned session id; otherwise it logs in
 * directly. A successful login passes the game address, server name and key to the context and
 * then switches state. Failures go through OnFail, which turns the HTTP status and the server's
 * error code into an alert whose OK button moves on, reloads or restarts authorization. A 503
 * maintenance reply may instead open a shutdown window that re-runs authorization when refreshed.
 */
using System.Collections.Generic;
using Facebook.MiniJSON;
using HttpClient;
using System;
using Client.UI;
using UISystem;
using UnityEngine;

namespace Client.CoreLoop
{
    public class AuthorizationState : BaseState<CoreLoopStateMachine, CoreLoopState>, IParametrizedState<AuthorizationParameters>
    {
        #region Private Fields
        private const string SESSION_ID_KEY = "sessionId";
        private const string HOST_KEY = "host";
        private const string PORT_KEY = "port";
        private const string SRV_KEY = "srv";
        private const string KEY_KEY = "key";
        private const string PROTOCOL_KEY = "protocol";
        private const string RESOURCE_KEY = "resource";
        private const string CLIENT_VERSION_KEY = "client";

        /// <summary>
        /// Target state after a successful login. It is set from parameters and reset to
        /// MetaServerConnect by ReInit. The error alert's OK handler also uses it in offline mode.
        /// </summary>
        private CoreLoopState _nextState;

        /// <summary>
        /// When true, Enter shows a loading indicator and Exit hides it. It is set only through
        /// SetParameters.
        /// </summary>
        private bool _blockUI;
        /// <summary>
        /// Maintenance window currently on screen, if any. checkNotifications writes the push
        /// setting into it, and the refresh handler clears it.
        /// </summary>
        private ServerShutdownAlertController serverShutdownAlertController;
        #endregion

        /// <summary>
        /// Codes read from the "code" field of an error body. Values not listed here still cast to
        /// this enum and reach the default branch in OnFail.
        /// </summary>
        private enum ErrorSubcode
        {
            None                        = 0,

            UnknownError                = -1,
            PlayerNotFound              = -2,
            IncorrectData               = -3,
            ClientVersionOld            = -4,
            NotSupportResourceVersion   = -5,
            NotSupportProtocolVersion   = -6,
            PlayerDeleted               = -7,
            PlayerAlreadyExists         = -8,

            ServerMaintenance           = -100,
        }

        public AuthorizationState(CoreLoopStateMachine context) : base(context)
        {
        }

        #region IParametrizedState implementation
        /// <summary>
        /// Copies the target state and the UI-blocking flag for the next entry.
        /// </summary>
        void IParametrizedState<AuthorizationParameters>.SetParameters(AuthorizationParameters parameters)
        {
            _nextState = parameters.NextState;
            _blockUI = parameters.BlockUI;
        }
        #endregion

        /// <summary>
        /// Restores the default target, so a later entry without parameters goes to meta-server
        /// connection.
        /// </summary>
        public override void ReInit()
        {
            _nextState = CoreLoopState.MetaServerConnect;
            base.ReInit();
        }

        public override void Enter()
        {
            base.Enter();
            if (_blockUI)
            {
                WindowsPool.Instance.ShowLoadingIndicator("Authorization");
            }
            CheckAuthorization();
        }

        public override void Exit()
        {
            base.Exit();
            if (_blockUI)
            {
                WindowsPool.Instance.HideLoadingIndicator();
            }

            // The push-notification poll may have been scheduled from the maintenance window. It
            // is removed here so it does not keep running after the state is left.
            if (Director.Exists)
            {
                Director.Instance.Scheduler.Unschedule(checkNotifications, false);
            }
        }

        #region HTTP
        /// <summary>
        /// Entry point of the flow, also re-run by the maintenance refresh and by the
        /// recreate-guest handler. A null or empty stored token means there is no account yet.
        /// </summary>
        void CheckAuthorization()
        {
            string sessionId = _context.PlayerData.PlayerToken.Get();
            if (string.IsNullOrEmpty(sessionId))
            {
                CreateGuest();
            }
            else
            {
                Login(sessionId);
            }
        }

        void CreateGuest()
        {
            Log.i("<b>Firs launch. Guest account will be create</b>");

            Dictionary<string, object> param = null;
            param = new Dictionary<string, object>();
            // The guest account is tied to the device identifier, which is sent as a request
            // parameter.
            param["device"] = SystemInfo.deviceUniqueIdentifier;

            // The reply goes to OnRegisterAccountResponse, which stores the new session and then
            // calls Login with it.
            HttpClient.HttpClient.Instance.sendGET("/create_guest/", param, OnRegisterAccountResponse);
        }

        void Login(string sessionId)
        {
            Log.i("<b>Login start </b>");
            var srvAddress = Director.Instance.GameConfig.AuthServerAddress.Get();
            var buildVersion = Director.Instance.GameConfig.BuildVersion.Get();

            string port = srvAddress.Substring(srvAddress.LastIndexOf(":") + 1);
            string host = srvAddress.Substring(0, srvAddress.LastIndexOf(":"));

            // The login body is a JSON object with the session id, a protocol identifier, the hash
            // of important resources and the build version. OnFail shows a single old-version
            // message for all three version-related subcodes.
            var request = new Dictionary<string, object>();
            request.Add(SESSION_ID_KEY, sessionId);
            request.Add(PROTOCOL_KEY, "a41f5977c2be5ec835d4a7cdff9371de");
            request.Add(RESOURCE_KEY, ResourceSystem.Instance.ImportantResourceHash);
            request.Add(CLIENT_VERSION_KEY, buildVersion);

            // "login" is a relative path on the HTTP client's current URL root, which
            // LoadExternalConfig sets back to the auth server address.
            HttpClient.HttpClient.Instance.sendPOST("login", Json.Serialize(request), OnLoginResponse);
        }

        void OnRegisterAccountResponse(IResponse response)
        {
            bool request_fail = string.IsNullOrEmpty(response.getError());
            if (request_fail /* == HTTP and Network success*/)
            {
                string reply = response.getContent();
                Dictionary<string, object> data = Json.Deserialize(reply) as Dictionary<string, object>;

                // The reply must contain sessionId as a string and playerId as a JSON integer,
                // which the parser yields as long. A missing key or a different type throws here.
                string sessionId = (string) data[SESSION_ID_KEY];
                long playerId = 0;
                playerId = (long) data["playerId"];
                Log.i("<b>Player token saved as " + sessionId + " playerId = " + playerId.ToString() + "</b>");
                // The context records the session and player id before Login starts with that same
                // session id.
                _context.RegisterAccountComplete(sessionId, playerId);
                Login(sessionId);
            }
            else
            {
                Log.e("HTTP Error occured, {0} - {1}", response.getStatusCode(), response.getError());
                // An alert is shown only when the failed response has a body.
                // RegisterAccountFailed is called either way.
                if (response.getContent() != null)
                {
                    OnFail(I2.Loc.ScriptLocalization.errors.unexpected_error_title, response);
                    Log.i(response.getContent());
                }
                _context.RegisterAccountFailed();
            }
        }

        private void OnLoginResponse(IResponse response)
        {
            Log.i("<b>Login end </b>");
            var request_fail = string.IsNullOrEmpty(response.getError());
            if (request_fail /* == HTTP and Network success*/)
            {
                string reply = response.getContent();
                Dictionary<string, object> data = Json.Deserialize(reply) as Dictionary<string, object>;

                // host and port are required, and the indexer throws if either is absent. srv and
                // key are optional and become empty strings when missing. For example, host "h"
                // and port 7000 give "h:7000".
                object host = data[HOST_KEY];
                object port = data[PORT_KEY];
                object srv  = null;
                data.TryGetValue(SRV_KEY, out srv);
                object key  = null;
                data.TryGetValue(KEY_KEY, out key);

                string game_address = host + ":" + port;

                _context.LoginComplete(game_address, srv != null?srv.ToString():string.Empty, key != null? key.ToString():string.Empty);
                Log.i(response.getContent());
                // LoginComplete runs before the switch, so the context holds the address, server
                // name and key by the time the next state's Enter runs.
                StateMachine.SwitchState(_nextState, false);
            }
            else
            {
                Log.e("HTTP Error occured, {0} - {1}", response.getStatusCode(), response.getError());
                // With no body, the failure is only logged; no alert or retry follows, and the
                // state stays entered.
                if (response.getContent() != null)
                {
                    Log.i(response.getContent());
                    OnFail("Login failed", response);
                }
            }
        }

        /// <summary>
        /// Parses the optional JSON error body, then picks a message. Statuses 502, 503 and 404 are
        /// decided by the HTTP status first; every other status is decided by the server subcode.
        /// If parsing fails, the subcode stays None and the description stays empty.
        /// </summary>
        void OnFail(string title, IResponse response)
        {
            int http_status   = response.getStatusCode();
            string content    = response.getContent();
            var errorString   = string.Empty;
            var errorSubCode  = ErrorSubcode.None;
            Dictionary<string, object> data = null;
            if (!string.IsNullOrEmpty(content))
            {
                // If the server has returned an error, it returns a data structure - an object with two keys:
                // {"desc":"Server maintenance", "code":-100}
                try
                {
                    data = Json.Deserialize(content) as Dictionary<string, object>;
                    if (data != null)
                    {
                        object temp;
                        if (data.TryGetValue("desc", out temp))
                        {
                            errorString = (string)temp;
                        }

                        if (data.TryGetValue("code", out temp))
                        {
                            // code may arrive as any JSON type; ToString followed by int.Parse
                            // turns -100 into ServerMaintenance. A non-numeric value throws, is
                            // caught below, and leaves the subcode None while any desc already
                            // read is kept.
                            errorSubCode = (ErrorSubcode)int.Parse(temp.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.e("Exception occured during parse response {0} | {1}", content, e);
                }
            }

            // Used for PlayerNotFound and PlayerDeleted. It resets player data and restarts the
            // token check, which creates a guest if the token is then empty.
            Action recreateGuestHandler = () => 
            {
                _context.ResetPlayerData();
                CheckAuthorization();
            };
            switch (http_status)
            {
                case 502: // Bad gateway
                    showDefaultErrorMessage(I2.Loc.ScriptLocalization.errors.server_offline_title, I2.Loc.ScriptLocalization.errors.server_offline_text);
                    break;
                case 503: // Service unavailable
                    // Only the maintenance subcode tries the schedule window. If the body has no
                    // usable schedule, or the current time falls inside a working interval, the
                    // generic unavailable text with status, subcode and description is shown
                    // instead.
                    if (errorSubCode == ErrorSubcode.ServerMaintenance)
                    {
                        if(!showServerMaintehnanceError(data))
                        {
                            showDefaultErrorMessage(title, string.Format(I2.Loc.ScriptLocalization.Get("authorization/server_temporary_unavailable_text "), http_status, errorSubCode, errorString));
                        }
                    }
                    else
                    {
                        showDefaultErrorMessage(title, string.Format(I2.Loc.ScriptLocalization.Get("authorization/server_temporary_unavailable_text "), http_status, errorSubCode, errorString));
                    }
                    break;
                case 404: //Server not Found
                    showDefaultErrorMessage(I2.Loc.ScriptLocalization.errors.http_not_found_title, I2.Loc.ScriptLocalization.errors.http_not_found_text);
                    break;
                default:
                    switch (errorSubCode)
                    {
                        case ErrorSubcode.PlayerNotFound:
                            showDefaultErrorMessage(I2.Loc.ScriptLocalization.errors.player_not_found_title, I2.Loc.ScriptLocalization.errors.player_not_found_text, recreateGuestHandler);
                            break;
                        case ErrorSubcode.IncorrectData:
                            // The stored player id is formatted into the message text.
                            var playerId = _context.PlayerData.PlayerID.Get();
                            var text = string.Format(I2.Loc.ScriptLocalization.errors.incorrect_data_text, playerId);
                            showDefaultErrorMessage(I2.Loc.ScriptLocalization.errors.incorrect_data_title, text);
                            break;
                        case ErrorSubcode.ClientVersionOld:
                        case ErrorSubcode.NotSupportResourceVersion:
                        case ErrorSubcode.NotSupportProtocolVersion:
                            showDefaultErrorMessage(I2.Loc.ScriptLocalization.errors.old_version_title, I2.Loc.ScriptLocalization.errors.old_version_text);
                            break;
                        case ErrorSubcode.PlayerDeleted:
                            showDefaultErrorMessage(I2.Loc.ScriptLocalization.errors.account_deleted_title, I2.Loc.ScriptLocalization.errors.account_deleted_text, recreateGuestHandler);
                            break;
                        case ErrorSubcode.PlayerAlreadyExists:
                            showDefaultErrorMessage(I2.Loc.ScriptLocalization.errors.player_already_exists_title, I2.Loc.ScriptLocalization.errors.player_already_exists_text);
                            break;
                        default:
                            showDefaultErrorMessage(I2.Loc.ScriptLocalization.errors.unexpected_error_title, I2.Loc.ScriptLocalization.errors.unexpected_error_text);
                            break;
                    }
                break;
            }
        }

        /// <summary>
        /// The OK action depends on the mode. In offline mode it moves on to _nextState whatever
        /// the error was. Otherwise it runs the given callback, or, with none, restarts the core
        /// loop from Loading, which leads back to Authorization. An empty errorInfo is replaced
        /// with the generic unexpected-error text.
        /// </summary>
        private void showDefaultErrorMessage(string title, string errorInfo, Action confirmCallback = null)
        {
            if(string.IsNullOrEmpty(errorInfo))
            {
                errorInfo = I2.Loc.ScriptLocalization.errors.unexpected_error_text;
            }
            GUIAlertController alert;
            alert = GUIAlertController.CreateErrorAlert(title, errorInfo, I2.Loc.ScriptLocalization.common.ok_button_text, delegate
            {
                if (Director.Instance.GameConfig.OfflineMode)
                {
                    StateMachine.SwitchState(_nextState, false);
                }
                else if (confirmCallback != null)
                {
                    confirmCallback();
                }
                else
                {
                    StateMachine.SwitchState(CoreLoopState.Loading, false);
                }
            });
            WindowsPool.Instance.ShowWindow(alert, UISystem.Constants.WindowsPriority.Blocker);
        }

        /// <summary>
        /// Returns true when a maintenance window was shown, and false when the caller should show
        /// the generic message. Each dayschedules entry has a "start" of the form HH:MM, placed on
        /// today's UTC date, and a "duration" in hours. Entries are checked in order, and the first
        /// one that decides wins. Example with start 12:00 and duration 2: at 10:00 the window
        /// shows 12:00 and the method returns true; at 13:00 it returns false; at 15:00 the loop
        /// moves to the next entry.
        /// </summary>
        private bool showServerMaintehnanceError(Dictionary<string, object> content)
        {
            try
            {
                DateTime now = DateTime.UtcNow;

                object listObject;
                if (content != null && content.TryGetValue("dayschedules", out listObject))
                {
                    List<object> daySchedules = listObject as List<object>;
                    if(daySchedules != null && daySchedules.Count > 0)
                    {
                        DateTime closestDate = now;
                        for (int i = 0; i < daySchedules.Count; i++)
                        {
                            Dictionary<string, object> schedule = daySchedules[i] as Dictionary<string, object>;

                            // Getting a start data and turn off duration from Server Maintenance response
                            object startObject    = null;
                            object durationObject = null;
                            // An entry is skipped when it lacks start or duration, or when its
                            // start does not split into exactly two parts. An entry that is not a
                            // dictionary leaves schedule null, throws, and ends in the catch below
                            // with false.
                            if (schedule.TryGetValue("start", out startObject) && schedule.TryGetValue("duration", out durationObject))
                            {
                                int serverDurationOff = Convert.ToInt32(durationObject);
                                string serverStartString = startObject as string;

                                // Getting a next server turn On/Off date
                                if(!string.IsNullOrEmpty(serverStartString))
                                {
                                    string[] parsedString = serverStartString.Split(':');
                                    
                                    if (parsedString.Length == 2)
                                    {
                                        int serverStartHour    = Convert.ToInt32(parsedString[0]);
                                        int serverStartMinutes = Convert.ToInt32(parsedString[1]);

                                        var newServerTurnOffDate = now.Date.AddHours(serverStartHour).AddMinutes(serverStartMinutes); // turn ON date
                                        var newServerTurnOnDate  = newServerTurnOffDate.AddHours(serverDurationOff); //turn OFF data
                                        
                                        // Only the first entry sets the fallback: its start moved
                                        // to tomorrow. If the first entry does not parse, the
                                        // fallback stays at the current time.
                                        if(i == 0)
                                        {
                                            closestDate = newServerTurnOffDate.AddDays(1);
                                        }

                                        int startMinutes = serverStartHour + serverDurationOff;
                                        if (now < newServerTurnOffDate)         // compare a server time with  turn ON on
                                        {
                                            showServerMaintehnanceWidget(newServerTurnOffDate);
                                            return true;
                                        }
                                        else if (now > newServerTurnOffDate && now < newServerTurnOnDate)  // compare server time with turn off date
                                        {
                                            Log.d("Server should be working. Current time is {0} Working interval: {1} — {2}", now, newServerTurnOffDate, newServerTurnOnDate);
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                        // Reached when no entry decided, for example when every window is already
                        // over. The window then shows the fallback date from the first entry.
                        showServerMaintehnanceWidget(closestDate); // FIX daySchedules time cat be < UTC time if player trying login later then server Turn On
                        return true;
                    }
                }

            }catch (Exception e)
            {
                // Any conversion or parse error is logged and treated as having no schedule, so
                // OnFail falls back to the generic text.
                Log.e("showServerMaintehnanceError: " + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// The date given is the time shown to the player. The current notification setting is
        /// passed so the window can display it.
        /// </summary>
        private void showServerMaintehnanceWidget(DateTime turnOnDate)
        {
            serverShutdownAlertController = new ServerShutdownAlertController(turnOnDate, _context.PushNotificationManager.NotificationsSettingState);
            serverShutdownAlertController.OnShouldRefresh = onServerShutdownAlertShouldRefresh;
            serverShutdownAlertController.OnShouldRequestPushNotifications = onServerShutdownPushNotificationsEnable;
            WindowsPool.Instance.ShowWindow(serverShutdownAlertController, UISystem.Constants.WindowsPriority.Blocker);
        }

        /// <summary>
        /// Closes the window and drops the handler and reference, so checkNotifications stops
        /// updating it. Authorization then restarts from the token check.
        /// </summary>
        private void onServerShutdownAlertShouldRefresh()
        {
            WindowsPool.Instance.HideWindow(serverShutdownAlertController);
            serverShutdownAlertController.OnShouldRefresh = null;
            serverShutdownAlertController = null;

            CheckAuthorization();
        }
        
        /// <summary>
        /// After the permission request, checkNotifications is scheduled with 1.0f so the window
        /// picks up the changed setting. Exit unschedules it.
        /// </summary>
        private void onServerShutdownPushNotificationsEnable()
        {
            _context.PushNotificationManager.RequestNotifications();
            Director.Instance.Scheduler.ScheduleUpdate(checkNotifications, 1.0f);
        }

        private void checkNotifications()
        {
            // The window may already be closed by a refresh while the poll is still scheduled.
            if(serverShutdownAlertController != null)
            {
                serverShutdownAlertController.PushNotificationsState = _context.PushNotificationManager.NotificationsSettingState;
            }
        }

        #endregion
    }
}
