/*
 * Subscribes to common player data and connects to the meta server using the address, server name
 * and key saved in PlayerData. The arrival of common data, not the connection acknowledgement,
 * drives the next move. A non-zero BattleId triggers a battle-info query that either resumes the
 * battle through SyncLobby or falls back to the next state; otherwise the state moves on directly,
 * through SwitchToMainMenu when that is the target. The connection is timed with Begin/End calls
 * on the meta statistics.
 */
using Network;
using Network.Client;
using Client.UI;
using Common.MetaGame;
using Shared.Meta;
using Shared.Protocol;
using UISystem;

namespace Client.CoreLoop
{
    /// <summary>
    /// Connects to the meta server with the address from login, then either goes to the next state
    /// (the main menu unless the parameters name another) or resumes a battle the player is still in.
    /// </summary>
    public class MetaServerConnectionState : BaseState<CoreLoopStateMachine, CoreLoopState>, INetworkResponseListener, IParametrizedState<MetaServerConnectionParameters>
    {
        #region Private Fields
        /// <summary>
        /// Defaults to MainMenu through ReInit. It is compared against MainMenu to choose
        /// SwitchToMainMenu over a plain switch.
        /// </summary>
        private CoreLoopState _nextState;
        #endregion

        public MetaServerConnectionState(CoreLoopStateMachine context) : base(context)
        {

        }

        #region IParametrizedState implementation
        void IParametrizedState<MetaServerConnectionParameters>.SetParameters(MetaServerConnectionParameters parameters)
        {
            _nextState = parameters.NextState;
        }
        #endregion

        public override void ReInit()
        {
            _nextState = CoreLoopState.MainMenu;
            base.ReInit();
        }

        public override void Enter()
        {
            _context.PlayerData.CommonData.Bind(OnCommonPlayerDataChanged);

            _context.CreateNetwork();
            var network = NetworkLayer.Instance.MetaNetwork;
            // Set before connecting; the handler clears it after the first acknowledgement.
            network.OnConnectionAcknowledge = OnConnectionAcknowledge;
            string address, serverName, serverKey, error;

            address = _context.PlayerData.MetaServerInfo.Get().ServerAddress;
            serverName = _context.PlayerData.MetaServerInfo.Get().ServerName;
            serverKey = _context.PlayerData.MetaServerInfo.Get().ServerKey;
            error = string.Empty;
            // The statistics key is the address and server name joined by ':'. The same key is
            // passed to EndConnectMeta, whether the connection succeeds or fails.
            _context.StatisticProv.Meta.BeginConnectMeta(_context.PlayerData.MetaServerInfo.Get().ServerAddress + ":" + _context.PlayerData.MetaServerInfo.Get().ServerName);
            // Only an immediate connect failure is handled here. The alert's OK button records a
            // failed connection and moves to _nextState without meta.
            if (!network.ConnectToFrontServer(address, serverName, serverKey, out error))
            {
                Log.e("{0}: {1}", "Metaserver connection failed", error);

                var alert = GUIAlertController.CreateErrorAlert(I2.Loc.ScriptLocalization.errors.server_connection_failed_title, I2.Loc.ScriptLocalization.errors.server_connection_failed_text, I2.Loc.ScriptLocalization.common.ok_button_text, () =>
                   {
                    _context.StatisticProv.Meta.EndConnectMeta(_context.PlayerData.MetaServerInfo.Get().ServerAddress + ":" + _context.PlayerData.MetaServerInfo.Get().ServerName, false);
                    StateMachine.SwitchState(_nextState, false);
                   });
                WindowsPool.Instance.ShowWindow(alert, UISystem.Constants.WindowsPriority.Blocker);
            }
        }
        

        public override void Exit()
        {
            // Drops command handlers registered with this listener for the meta command and stops
            // listening to common data.
            NetworkLayer.Instance.MetaNetwork.CommandHandler.RemoveLocalCommandHandlers(this, MetaCommand.COMMAND, 0);
            _context.PlayerData.CommonData.Detach(OnCommonPlayerDataChanged);
        }

        void OnConnectionAcknowledge()
        {
            NetworkLayer.Instance.MetaNetwork.OnConnectionAcknowledge = null;

            _context.AcknoledgeComplete();
        }

        void OnCommonPlayerDataChanged(CommonData data)
        {
            Log.i("Player context BattleId = " + data.BattleId);
            Log.i("Player context WaitMakeTeam = " + data.WaitMakeTeam);
            if (data.BattleId != 0)
            {
                // A response that is OK or BATTLE_NOT_READY carries a JoinBattleState. Any other
                // error gives up on the battle and continues as if there were none.
                NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.QUERY, (int)QueryID.QI_BATTLE_INFO, null, this).ResponseHandler((msg) =>
                {
                    if (msg.IsOk || msg.ResponseState == Error.BATTLE_NOT_READY)
                    {
                        // is waiting to battle start
                        CheckWaitingCallback(msg.ResponseData);
                    }
                    else if (_nextState == CoreLoopState.MainMenu)
                    {
                        _context.SwitchToMainMenu();
                    }
                    else
                    {
                        StateMachine.SwitchState(_nextState, false);
                    }
                });

                // This is only logged; the battle query above still decides the transition.
                if (data.WaitMakeTeam)
                {
                    Log.e("Player can't be in battle and makeTeam state at the same time");
                }
            }
            else if (_nextState == CoreLoopState.MainMenu)
            {
                _context.SwitchToMainMenu();
            }
            else
            {
                StateMachine.SwitchState(_nextState, false);
            }

            // Recorded as successful once common data arrives, whichever branch was taken; the
            // query response may still be pending.
            _context.StatisticProv.Meta.EndConnectMeta(_context.PlayerData.MetaServerInfo.Get().ServerAddress + ":" + _context.PlayerData.MetaServerInfo.Get().ServerName, true);
        }

        void CheckWaitingCallback(Shared.BinarySerializer.IDataStruct resp)
        {
            var state = resp as JoinBattleState;
            if (state != null)
            {
                Log.i("CheckWaitingCallback {0}, pid {1}", state.state, _context.PlayerData.PlayerID.Get());
                ProcessCurrentStateChange(state);
            }
            else
            {
                Log.e("CheckWaitingCallback state is NULL!");
            }
        }

        /// <summary>
        /// REJECTED_BY_SERVER goes back to the normal next state. Every other join state resumes
        /// the battle in SyncLobby with a PVP context on the 3x3 battle scene.
        /// </summary>
        void ProcessCurrentStateChange(JoinBattleState state)
        {
            if (state.state == JoinBattleState.State.REJECTED_BY_SERVER)
            {
                Log.e("Battle start breaked, retry");
                StateMachine.SwitchState(_nextState, false);
            }
            else
            {
                var battleInfo = new LobbyContext();
                battleInfo.BattleState = state;
                battleInfo.Type = BattleType.PVP;
                battleInfo.SceneName = "BattleScene_3x3";

                StateMachine.SwitchStateWithParameters<LobbyContext>(CoreLoopState.SyncLobby, battleInfo, false);
            }
        }
    }
}
