/*
 * First core-loop step: optionally fetches an external config, merges it into GameConfig and then
 * always proceeds to Init. The HTTP client's URL root is borrowed for the request and restored in
 * the response handler.
 */
using HttpClient;

namespace Client.CoreLoop
{
    public class LoadExternalConfig : BaseState<CoreLoopStateMachine, CoreLoopState>
    {
        public LoadExternalConfig(CoreLoopStateMachine context) : base(context)
        {
        }

        public override void Enter()
        {
            base.Enter();
            // The logger is set up from the built-in config here and re-initialized after any
            // override.
            Battle.RegisterLogger.init(GameConfig.GetInstance());

            // With no external URL configured, there is no request and the state goes straight to
            // Init.
            if (string.IsNullOrEmpty(GameConfig.GetInstance().ExternalConfigUrl.Get()))
            {
                Log.i("Skip loading external config.");
                StateMachine.SwitchState(CoreLoopState.Init, false);
                return;
            }
            Log.i("Load external config begin ...");
            // The URL root is pointed at the config URL, and the GET uses an empty path, so the
            // root itself is requested.
            HttpClient.HttpClient.Instance.SetUrlRoot(GameConfig.GetInstance().ExternalConfigUrl.Get());
            HttpClient.HttpClient.Instance.sendGET(string.Empty, null, _onLoadExternalConfigResponse);
        }

        void _onLoadExternalConfigResponse(HttpClient.IResponse response)
        {
            Log.i("Load external config end");
            // The root is restored to the auth server address on success or failure, because
            // AuthorizationState later sends relative paths such as "login".
            HttpClient.HttpClient.Instance.SetUrlRoot(GameConfig.GetInstance().AuthServerAddress.Get());
            bool request_fail = string.IsNullOrEmpty(response.getError());
            if (request_fail /* == HTTP and Network success*/)
            {
                // The raw body is merged into the config, and the logger is re-initialized so it
                // sees the overridden values.
                GameConfig.GetInstance().Override(response.getContent());
                Battle.RegisterLogger.reinit(GameConfig.GetInstance());
            }
            else
            {
                Log.e("HTTP Error occured, {0} - {1}", response.getStatusCode(), response.getError());
                if (response.getContent() != null)
                {
                    Log.i(response.getContent());
                }
            }
            // A failed download is only logged; startup continues with the built-in config.
            StateMachine.SwitchState(CoreLoopState.Init, false);
        }
    }
}
