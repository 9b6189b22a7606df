/*
 * Drives the synchronous team lobby where players pick heroes before a battle, using the window
 * and _stateContext inherited from LobbyState. Enter sets a countdown from the server's hero
 * confirmation time, sends one CHECK_HERO query, starts the periodic RegularCheck poll and loads
 * the lobby scene. Every poll answer and every parameter change goes through
 * ProcessCurrentStateChange, which stores the new JoinBattleState and then either updates the hero
 * screen or leaves for the main menu. Choosing a hero, whether by button or when the countdown
 * ends, sends CHOOSE_HERO and then the rune set and summoner power. The switch to BattleLoading
 * happens when the player's battle server info changes, and Exit undoes each subscription that
 * Enter made.
 */
namespace Client.CoreLoop
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Client.UI;
    using Common.MetaGame;
    using Network;
    using Shared;
    using Shared.BinarySerializer;
    using Shared.Meta;
    using Shared.Protocol;
    using UnityEngine;
    using UISystem;
    using I2.Loc;

    public class SyncLobbyState : LobbyState
    {
        /// <summary>
        /// Team player ids in server order, filled once from the first WaitAcceptHeroes or
        /// WaitStartBattle answer. A player's index here is their teammate slot on the screen, and
        /// IndexOf gives -1 for an id that is not in the list.
        /// </summary>
        private List<long> _playersId = new List<long>();
        /// <summary>
        /// Seconds left until hero confirmation, counted down in Update. Values derived from server
        /// time are truncated to whole seconds: a confirm time 45.7 s after the server time gives
        /// 45.
        /// </summary>
        private float _timeToStart;
        /// <summary>
        /// Stays false until a battle state has been processed after the last parameter change, so
        /// the first state is handled even when it equals the stored one.
        /// </summary>
        private bool _isStateProcessed;

        public SyncLobbyState(CoreLoopStateMachine context)
            : base(context)
        {
        }

        public override void Enter()
        {
            // With no battle state in the parameters, the countdown falls back to 30 seconds.
            if (_stateContext != null && _stateContext.BattleState != null)
            {
                var timeToStart = UnixTime.UnixTimeToDateTime(_stateContext.BattleState.heroConfirmTime) - _context.ServerTime;
                _timeToStart = (int)timeToStart.TotalSeconds;
            }
            else
            {
                _timeToStart = 30;
            }

            // A change of the battle server info is what moves this state on to battle loading,
            // through OnBattleServerChanged.
            _context.PlayerData.BattleServerInfo.Bind(OnBattleServerChanged);

            // Asks once right away, so the screen does not wait for the first scheduled poll.
            CheckRequest((byte)BattleSubCommand.CHECK_HERO);

            Director.Instance.Scheduler.ScheduleUpdate(RegularCheck,1.5f);
            _context.OnApplicationPauseEvent += OnApplicationPause;
            _context.OnLevelWasLoadedEvent += OnLevelWasLoaded;
            LoadLobbyScene();

        }

        public override void Exit()
        {
            base.Exit();
            _playersId.Clear();
            // The unschedule is skipped when the Director no longer exists.
            if (Director.Exists)
            {
                Director.Instance.Scheduler.Unschedule(RegularCheck);
            }

            _context.PlayerData.BattleServerInfo.Detach(OnBattleServerChanged);
            _context.OnApplicationPauseEvent -= OnApplicationPause;
            _context.OnLevelWasLoadedEvent -= OnLevelWasLoaded;
        }

        private void OnApplicationPause(bool value)
        {
            // On resume, the countdown is recomputed from server time instead of keeping the
            // locally decremented value.
            if (value != true && _stateContext.BattleState != null)
            {
                var timeToStart = UnixTime.UnixTimeToDateTime(_stateContext.BattleState.heroConfirmTime) - _context.ServerTime;
                _timeToStart = (int)timeToStart.TotalSeconds;
            }
        }

        protected override void OnParametersChanged()
        {
            // Clearing the flag forces the new parameters' battle state to be processed even if it
            // equals the stored one.
            _isStateProcessed = false;
            ProcessCurrentStateChange(_stateContext.BattleState);
        }

        protected void RegularCheck()
        {
            if (_stateContext.BattleState != null)
            {
                // Only these two states are polled, each with its own subcommand; any other state,
                // or a null state, sends nothing.
                if (_stateContext.BattleState.state == JoinBattleState.State.WaitAcceptHeroes)
                {
                    CheckRequest((byte)BattleSubCommand.CHECK_HERO);
                }

                if (_stateContext.BattleState.state == JoinBattleState.State.WaitStartBattle)
                {
                    CheckRequest((byte)MetaQueries.BATTLE_CHECK);
                }
            }
        }

        private void CheckRequest(byte subcommand)
        {
            NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.BATTLE, subcommand, null, this).ResponseHandler(HandleRegularResponse);
        }

        private void HandleRegularResponse(ClientMessage msg)
        {
            // BATTLEBUSY is treated like success and its data is still read as a battle state. Too
            // few team users is ignored so polling goes on, and any other error sends the player
            // to the main menu.
            if (msg.IsOk || msg.ResponseState == Error.BATTLEBUSY)
            {
                CheckWaitingCallback(msg.ResponseData);
            }
            else if (msg.ResponseState == Error.TEAM_NO_MINUIMUM_USERS)
            {
                return;
            }
            else
            {
                HandleBreakState(false);
            }
        }

        private void HandleBreakState(bool inMachMackingPool)
        {
            _context.SwitchToMainMenu();
        }


        public override void StartBattle()
        {
            AcceptLobby();
        }

        public override void AcceptLobby()
        {
            // A DescriptionId of 0 means no hero is selected, and then nothing is sent.
            int heroId = _guiSelectHeroScreenController.SelectedCellInfo().DescriptionId;

            if (heroId != 0)
            {
                // The ready button is disabled before the request, so it cannot be pressed again
                // while the answer is pending.
                _guiSelectHeroScreenController.SetReadyButtonInteractable(false);
                SetHero(heroId);
            }
        }

        private void RuneChanged(short selectedRuneSetID)
        {

            SetRunesRequest req = new SetRunesRequest();
            req.runeSetId = selectedRuneSetID;
            // Only the response state is logged; a failed rune request changes nothing in this
            // state.
            NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.BATTLE, (byte)BattleSubCommand.SET_RUNES, req, this).ResponseHandler((runeMsg) =>
                {
                    Log.i(runeMsg.ResponseState + string.Empty);
                });
        }

        private void SetHero(int heroID)
        {
            SetHeroRequest req = new SetHeroRequest();
            req.heroId = (short)heroID;
            NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.BATTLE, (byte)BattleSubCommand.CHOOSE_HERO, req, this).ResponseHandler((msg) =>
            {
                if (msg.ResponseState == Error.HERO_BUSY)
                {
                    // When another player already holds the hero, a warning alert is shown and the
                    // screen is restored only after the player confirms it.
                    var heroBusyWarning = GUIAlertController.CreateWarningAlert(ScriptLocalization.warnings.hero_is_taken_title, ScriptLocalization.warnings.hero_is_taken_text, ScriptLocalization.common.ok_button_text, () =>
                    {
                        Log.i("Error.HeroBusy");
                        // restore state
                        var heroId = msg.RequestData as SetHeroRequest;
                        // The requested hero id is read back from the request data. Its selection
                        // is cleared, the screen is redrawn from the last stored battle state, and
                        // then the local player's teammate slot is cleared.
                        _guiSelectHeroScreenController.ClearSelection(heroId.heroId);
                        _guiSelectHeroScreenController.SetReadyButtonInteractable(false);
                        HandleWaitAcceptHeroes(_stateContext.BattleState.heroConfirmTime,
                            _stateContext.BattleState.playerViewHero, _stateContext.BattleState.playerSelectHero);
                        _guiSelectHeroScreenController.ClearTeammateInfo(_playersId.IndexOf(_context.PlayerData.PlayerID.Get()));
                    });
                    MonoSingleton<WindowsPool>.Instance.ShowWindow(heroBusyWarning, UISystem.Constants.WindowsPriority.Blocker);
                }
                else if (msg.IsOk)
                {
                    var isOwnCard = heroID == _context.PlayerData.PlayerID.Get();
                    // On success, the selected cell's rune set and summoner power are sent, the
                    // local slot is shown as confirmed, and the cells are locked against further
                    // picks.
                    RuneChanged(_guiSelectHeroScreenController.SelectedCellInfo().RuneSetID);
                    SummonersPowerChanged(_guiSelectHeroScreenController.SelectedCellInfo().DescriptionId,
                        _guiSelectHeroScreenController.SelectedCellInfo().summonerPowerID);
                    _guiSelectHeroScreenController.UpdateTeammateInfo(_guiSelectHeroScreenController.SelectedCellInfo().DescriptionId,
                        _playersId.IndexOf(_context.PlayerData.PlayerID.Get()), true, isOwnCard);
                    _guiSelectHeroScreenController.LockCellsOnPlayerReady();
                    SendEndBattleLobbyStatistic(_stateContext.Type, _stateContext.BattleState.battleId);
                }
            });
        }

        private void LoadLobbyScene()
        {
            ResourceSystem.Instance.LoadLevelAsync("__Lobby", false);
            // The statistic uses the battle id from the battle state when there is one, and
            // otherwise the id from the parameters.
            SendBeginBattleLobbyStatistic(_stateContext.Type, _context.StatisticProv.CommonStatistic.PopTimeTracking("beginBattleLobby"),
                _stateContext.BattleState != null ? _stateContext.BattleState.battleId : _stateContext.BattleId);
        }

        private void HandleWaitAcceptHeroes(long time, SelectedHero[] playerViewedHero, SelectedHero[] playerSelectHero)
        {
            // Each battle state update also resets the countdown from the server's confirmation
            // time.
            var timeToStart = UnixTime.UnixTimeToDateTime(time) - _context.ServerTime;
            _timeToStart = (int)timeToStart.TotalSeconds;

            bool isSelectedHero = false;
            bool isOwnCard = false;

            // Each viewed-hero entry updates its player's slot. It is marked own when the player
            // is the local one, and confirmed when the same player also appears in
            // playerSelectHero.
            for (var i = 0; i < playerViewedHero.Length; i++)
            {
                isSelectedHero = false;
                isOwnCard = false;

                if (_context.PlayerData.PlayerID.Get() == playerViewedHero[i].playerId)
                {
                    isOwnCard = true;
                }

                for (var j = 0; j < playerSelectHero.Length; j++)
                {
                    if (playerViewedHero[i].playerId == playerSelectHero[j].playerId)
                    {
                        isSelectedHero = true;
                        break;
                    }
                }

                if (_guiSelectHeroScreenController != null)
                {
                    _guiSelectHeroScreenController.UpdateTeammateInfo(playerViewedHero[i].heroId,
                        _playersId.IndexOf(playerViewedHero[i].playerId), isSelectedHero, isOwnCard);
                }

                Log.i("Hero selected by " + playerViewedHero[i].playerId + "and id " + playerViewedHero[i].heroId);
            }

            //нужно заблокировать выбор для тех, кто уже выбрался
            short[] selectedHeroes = new short[playerSelectHero.Length];

            // For example, viewed [(p1, hero 5), (p2, hero 7)] with selected [(p2, hero 7)] shows
            // p1's slot with unconfirmed hero 5 and p2's with confirmed hero 7, and passes [7]
            // here.
            for (int i = 0; i < playerSelectHero.Length; i++)
            {
                selectedHeroes[i] = playerSelectHero[i].heroId;
            }
            
            if (_guiSelectHeroScreenController != null)
            {
                _guiSelectHeroScreenController.UpdateSelectedHeroes(selectedHeroes);
            }
        }

        /// <summary>
        /// Empty override: rune changes reported through this two-argument hook send nothing. The
        /// rune set is sent only by the one-argument RuneChanged after a hero is chosen.
        /// </summary>
        protected override void RuneChanged(short heroId,short runeSetID)
        {
        }

        private void ProcessBattle()
        {
            // Accepts the battle on the server; the answer is only logged, and leaving this state
            // waits for the battle server info change.
            NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.BATTLE, (byte)BattleSubCommand.ACCEPTBATTLEREQ, null, this).ResponseHandler((msg) =>
            {
                Log.i("Error = " + msg.ResponseState);
                if (msg.IsOk)
                {
                    AcceptBattleResponse resp = msg.ResponseData as AcceptBattleResponse;
                    Log.i(resp.battleId + " " + resp.battleNode);
                }
            });
        }

        protected override void TeammateClicked(int id, int index)
        {
            // A teammate click only sends a statistic.
            SendSetHeroStatistic(id, false, 0, _stateContext.Type, _stateContext.BattleId);
        }

        protected override void HeroClicked(int id)
        {
            // The local selection is shown at once, before the server answers the VIEW_HERO query.
            _guiSelectHeroScreenController.SelectedHeroChanged(id, _playersId.IndexOf(_context.PlayerData.PlayerID.Get()), false, true);
            SetHeroRequest req = new SetHeroRequest();
            req.heroId = (short)id;
            NetworkLayer.Instance.MetaNetwork.SendQuery(MetaCommand.BATTLE, (byte)BattleSubCommand.VIEW_HERO, req, this).ResponseHandler((msg) =>
            {
                // A busy hero is only logged, success sends a statistic, and any other error
                // returns to the main menu.
                if (msg.ResponseState == Error.HERO_BUSY)
                {
                    Log.i("Hero busy, sorry");
                }
                else if (msg.IsOk)
                {
                    SendSetHeroStatistic(id, true, 1, _stateContext.Type, _stateContext.BattleState.battleId);
                }
                else
                {
                    //handle error
                    _context.SwitchToMainMenu();
                }
            });
        }

        protected override void CreateLobbyWindow()
        {
            string hint = I2.Loc.ScriptLocalization.Get("lobby/invitation_sync_text");
            // The return button is disabled, so this window offers no way back out of the lobby.
            _guiSelectHeroScreenController = new GUISelectHeroScreenController(UISystem.Constants.WindowType.GUI_3_4_beforebattle_screen, 3, _context.PlayerData.HeroData.Get(), false, hint);
            
            _guiSelectHeroScreenController.DisableReturnButton();
        }

        private void CheckWaitingCallback(IDataStruct resp)
        {
            // The response data is cast to JoinBattleState and passed on to
            // ProcessCurrentStateChange.
            JoinBattleState state = resp as JoinBattleState;
            Log.i("CheckTeamCallback {0}, pid {1}", state.state, _context.PlayerData.PlayerID.Get());
            ProcessCurrentStateChange(state);
        }

        private void ProcessCurrentStateChange(JoinBattleState battleState)
        {
            // Parameters without a battle state leave it to the first poll's answer.
            if (battleState == null)
            {
                return;
            }
            Log.i("@@@ Battle state: {0}", battleState.state);
            // Work is done when no state is stored yet, when the new state differs by Equal, or
            // when nothing has been processed since the last parameter change.
            if (_stateContext.BattleState == null || !_stateContext.BattleState.Equal(battleState) || !_isStateProcessed)
            {
                _stateContext.BattleState = battleState;

                // Break means the battle start was cancelled, so the player goes back to the main
                // menu.
                if (_stateContext.BattleState.state == JoinBattleState.State.Break)
                {
                    Log.e("Battle start breaked, retry");
                    HandleBreakState(false);
                }
                else if (_stateContext.BattleState.state == JoinBattleState.State.WaitAcceptHeroes)
                {
                    Log.i("CheckHero");
                    // Filled only while empty, so slot indices stay fixed for the whole lobby.
                    if (_playersId.Count == 0)
                    {
                        _playersId.AddRange(battleState.team.players.Select(p => p.id));
                    }
                    //submit hero selecting
                    HandleWaitAcceptHeroes(_stateContext.BattleState.heroConfirmTime, battleState.playerViewHero, battleState.playerSelectHero);
                }
                else if (_stateContext.BattleState.state == JoinBattleState.State.WaitStartBattle)
                {
                    Log.i("WaitStartBattle");
                    if (_playersId.Count == 0)
                    {
                        _playersId.AddRange(battleState.team.players.Select(p => p.id));
                    }
                    HandleWaitAcceptHeroes(_stateContext.BattleState.heroConfirmTime,battleState.playerViewHero,battleState.playerSelectHero);
                }
                else if (_stateContext.BattleState.state == JoinBattleState.State.ProcessBattle) //все готовы
                {
                    Log.i("ProcessBattle");
                    ProcessBattle();
                }

                // Marks the state as handled, so repeated identical poll answers are skipped until
                // the state or the parameters change.
                _isStateProcessed = true;
            }
        }

        public override void Update(float time)
        {
            if (_guiSelectHeroScreenController != null)
            {
                // The countdown runs only while positive. The frame that takes it to zero or below
                // calls StartBattle once, and a countdown that starts at zero or below never
                // triggers StartBattle here.
                if (_timeToStart > 0)
                {
                    _timeToStart -= UnityEngine.Time.deltaTime;
                    _guiSelectHeroScreenController.SetTimeToStart(_timeToStart);
                    if (_timeToStart <= 0)
                    {
                        StartBattle();
                    }
                }
            }
        }

        private void OnBattleServerChanged(ServerInfo info)
        {
            // The loading context always uses BattleType.GVG, whatever type the lobby parameters
            // hold.
            _context.HandleBattleStart();
            var battleLoadingContext = new BattleLoadingContext
            {
                BattleId = _stateContext.BattleId,
                SceneName = _stateContext.SceneName,
                SelectedHeroes = _stateContext.SelectedHeroes,
                Type = BattleType.GVG
            };
            StateMachine.SwitchStateWithParameters(CoreLoopState.BattleLoading, battleLoadingContext);
        }
    }
}
