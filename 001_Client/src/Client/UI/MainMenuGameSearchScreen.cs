/*
 * Runs the modal quick-match search. On activation it registers local command handlers and sends a
 * join request. When the server reports a found battle, it hides the search window, queries the
 * wait state and schedules RegularBattleCheck on the Director scheduler. Each JoinBattleState that
 * arrives goes through ProcessCurrentStateChange, which shows the accept window while the team
 * must confirm, or closes it and moves to the party lobby once heroes are being accepted. Breaks
 * and failures go through HandleBreakState, which stores the next navigation step in
 * _delayedScreenExit and runs it either at once or after the accept window's delayed hide.
 */
using Client;
using Client.UI;
using Common.MetaGame;
using UISystem;
using UnityEngine;
using System;
using Shared.Meta;
using Shared.BinarySerializer;
using Shared.Protocol;
using I2.Loc;

namespace Client.UI
{
	public class MainMenuGameSearchScreen : MainMenuBaseScreen, Network.Client.INetworkResponseListener
	{
		/// <summary>
		/// Passed as the player count when the accept window opens, and as the final accepted count
		/// when hero acceptance begins, so the window ends by showing 6 of 6.
		/// </summary>
		private const int MAX_PLAYERS_COUNT = 6;

		private GUIMatchmakingController _searchController;
		private GUIAcceptBattleController _acceptController;
		/// <summary>
		/// Holds the navigation step to run once the accept window is gone; it is reset to a no-op
		/// after each run, so an assigned step fires at most once.
		/// </summary>
		private System.Action _delayedScreenExit = () => {};
		/// <summary>
		/// Owned instance: SetupParameters copies into it instead of keeping the caller's object,
		/// and it carries the force-start flag, group membership and the last battle state seen.
		/// </summary>
		private GameSearchContext _screenContext = new GameSearchContext();

		public MainMenuGameSearchScreen(IScreenHolder screenHolder, IContextHolder contextHolder)
			:base(screenHolder, contextHolder)
		{
			_type = ScreenType.GameSearch;
			_isModal = true;
		}

		protected override BaseWindowController screenController
		{
			get
			{
				return _searchController;
			}
		}

		/// <summary>
		/// Local UTC shifted by the server delta kept in player data; used to turn the absolute
		/// team-confirm deadline into seconds remaining.
		/// </summary>
		private DateTime serverTime
		{
			get
			{
				return DateTime.UtcNow + _contextHolder.playerData.ServerTimeDelta.Get();
			}
		}

		#region ScreenController PublicMethods
		public override void Init()
		{
			base.Init();
			// Built on every Init because Hide nulls both controllers, so Init must run again
			// before the next Show.
			_searchController = new GUIMatchmakingController(_contextHolder.network, _contextHolder.playerData);
			_acceptController = new GUIAcceptBattleController();
			_acceptController.SetTitleHighlightColor(Color.clear);
			_acceptController.ChangeTitlePosition(true);
			_acceptController.Setup(null, null, null);
		}

		public override void SetupParameters<TContext>(TContext context)
        {
			base.SetupParameters(context);
			// Contexts of any other type are ignored, so _screenContext keeps whatever it held
			// before.
			GameSearchContext searchContext =  context as GameSearchContext;
			if (searchContext != null)
				_screenContext.Copy(searchContext);
		}

		public override void Activate()
        {
			base.Activate();
			// Handlers are registered before JoinBattle sends its query, so commands that follow
			// the request already find them in place.
			RegisterLocalHandlers();
			JoinBattle();
		}

		public override void Deactivate()
        {
			RemoveLocalHandlers();
			// The Exists guard lets Deactivate run even when no Director instance is present.
			if (MonoSingleton<Director>.Exists)
				MonoSingleton<Director>.Instance.Scheduler.Unschedule(RegularBattleCheck, false);
			base.Deactivate();
		}

		public override void Show()
		{
			_searchController.Setup("Looking for a game", null, null);
			_searchController.SetupCancelButton(ScriptLocalization.common.cancel_button_text, HandleSearchBackClick);
			// These subscriptions are removed in Hide; a Show without a matching Hide would attach
			// the handlers twice.
			_searchController.OnForceStartClicked += HandleForceStartClick;
			_searchController.OnStart += HandleMatchMakeStart;
			base.Show();
		}

		public override void Hide()
		{
			// Hide runs Deactivate itself, so the command handlers and the polling are removed
			// before the controllers are dropped.
			Deactivate();
			_searchController.OnForceStartClicked -= HandleForceStartClick;
			_searchController.OnStart -= HandleMatchMakeStart;
			if (_searchController != null && _searchController.IsActive())
				MonoSingleton<WindowsPool>.Instance.HideWindow(_searchController);
			if (_acceptController != null && _acceptController.IsActive())
				MonoSingleton<WindowsPool>.Instance.HideWindow(_acceptController);
			_searchController = null;
			_acceptController = null;
		}
		#endregion

		private void RegisterLocalHandlers()
		{
			_contextHolder.network.CommandHandler.RegisterLocalCommandHandler(MetaCommand.game, (int)GameSubCommand.leaveBattle, this, LeaveBattleHandle);
			_contextHolder.network.CommandHandler.RegisterLocalCommandHandler(MetaCommand.game, (int)GameSubCommand.createTeam, this, CreateTeam);
			_contextHolder.network.CommandHandler.RegisterLocalCommandHandler(MetaCommand.group, (int)GroupSubCommand.disolve, this, OnGroupDisolve);
			_contextHolder.network.CommandHandler.RegisterLocalCommandHandler(MetaCommand.game, (int)GameSubCommand.acceptBattleStateFailed, this, AcceptStateFailed);
		}

		private void RemoveLocalHandlers()
		{
			_contextHolder.network.CommandHandler.RemoveLocalCommandHandlers(this);
		}

		private void HandleSearchBackClick()
		{
			// With the flag cleared, LeaveBattleHandle closes the screen or reloads the party
			// instead of rejoining with force.
			_screenContext.isForceStart = false;
			_contextHolder.network.SendQuery(MetaCommand.game, (byte)GameSubCommand.leaveBattle, null, this, false, 0.0);
		}

		private void HandleForceStartClick()
		{
			// Re-enters the join flow with matchNow set, asking the server to start without
			// waiting for a full match.
			JoinBattle(true);
		}

		private void HandleMatchMakeStart(MatchMakerBasketType basketType, long avgWaitTime)
		{
			// Only records matchmaking statistics, always under the Quick battle type.
			_contextHolder.statistics.MatchMaker.BeginMatchmaking(Shared.Meta.BattleType.Quick, basketType,  avgWaitTime);
		}

		#region MatchMake
		private void JoinBattle(bool force = false)
		{
			_screenContext.isForceStart = force;
			// Players in a group may not force-start, so nothing is sent in that case; the flag
			// has already been set on the line above.
			if (_screenContext.isForceStart && _screenContext.isPlayerInGroup) {
				Log.e("Can't start with force from party!!!!!");
				return;
			}

			if (_screenContext.IsNeedToSendJoinBattleRequest())
			{
				JoinBattleRequest joinRequest = new JoinBattleRequest()
				{
					matchNow = force,
					locationId = Shared.Battle.BattleScriptType.pvp
				};
				// Group members join through joinBattleWithGroup, and solo players through
				// joinBattle.
				byte subcommand = _screenContext.isPlayerInGroup ? (byte)GameSubCommand.joinBattleWithGroup : (byte)GameSubCommand.joinBattle;
				_contextHolder.network.SendQuery(MetaCommand.game, subcommand, joinRequest, this, false, 0f)
					.ResponseHandler((msg) => 
					{
						// A forced join answered with not_ready triggers a leaveBattle query. If
						// that query answers battleFound, the found-battle path runs; for example,
						// force click → joinBattle(matchNow) → not_ready → leaveBattle →
						// battleFound → HandleGameFoundedEvent.
						if (msg.ResponseState == Error.not_ready && _screenContext.isForceStart)
						{
							_contextHolder.network.SendQuery(MetaCommand.game, (byte)GameSubCommand.leaveBattle, null, this, false, 0f)
							.ResponseHandler((msg2) =>
							{
								if (msg2.ResponseState == Error.battleFound)
									HandleGameFoundedEvent();
							});
						}
						
						// not_ready and battleFound are different states, so at most one of the
						// two branches acts on a given response.
						if (msg.ResponseState == Error.battleFound)
							HandleGameFoundedEvent();
					});
			}
		}

		/// <summary>
		/// Reached from the join response, the leave response or the createTeam command. It hides
		/// the search window, queries the wait state once right away, then leaves further checks to
		/// RegularBattleCheck.
		/// </summary>
		private void HandleGameFoundedEvent()
		{
			if (_searchController != null)
				MonoSingleton<WindowsPool>.Instance.HideWindow(_searchController);

			CheckRequest((byte)GameSubCommand.waitBattleState);
			MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(RegularBattleCheck, 1.5f);
		}

		private void CreateTeam(Error code, IDataStruct response)
		{
			// A team-created command with ok is treated like a found battle.
			if (code == Error.ok)
				HandleGameFoundedEvent();
		}

		private void LeaveBattleHandle(Error code, IDataStruct response)
		{
			// Non-ok results are ignored. A FriendsGroupInfo payload returns the player to the
			// Party screen; otherwise a pending force start rejoins, and anything else closes this
			// screen.
			if (code == Error.ok)
			{
				if(response is FriendsGroupInfo)
					_screenHolder.Reload(ScreenType.Party);
				else if (_screenContext.isForceStart)
					JoinBattle(true);
				else
					_screenHolder.HideScreen(_type);
			}
		}
		//обработка выхода из подгруппы если она была расформированна
		private void OnGroupDisolve(Error code, IDataStruct response)
		{
			// The warning appears only while the search window is active; confirming it closes
			// this screen.
			if (code == Error.ok && _searchController.IsActive())
			{
				GUIAlertController alert = GUIAlertController.CreateWarningAlert(ScriptLocalization.warnings.group_not_found_title, ScriptLocalization.warnings.group_not_found_text, ScriptLocalization.common.ok_button_text, () =>
					{
						_screenHolder.HideScreen(_type);
					});
				MonoSingleton<WindowsPool>.Instance.ShowWindow(alert, UISystem.Constants.WindowsPriority.Blocker);
			}
		}

		private void AcceptStateFailed(Error code, IDataStruct response)
		{
			if(code == Error.ok)
			{
				// The boolean tells whether the player is still in the matchmaking pool, and it
				// selects the exit path in HandleBreakState.
				ObjectValueBoolean battleState = response as ObjectValueBoolean;
				Log.i("AcceptStateFailed, state {0}", battleState.value);
				HandleBreakState(battleState.value);
			}
		}

		private void HandleBreakState(bool inMachMackingPool)
		{
			// Polling stops first so no further state checks overlap the exit.
			MonoSingleton<Director>.Instance.Scheduler.Unschedule(RegularBattleCheck, false);
			_delayedScreenExit = () => 
			{
				// Still in the pool: rejoin and reshow the search window. Grouped: reload the
				// party screen. Otherwise: close this screen.
				if (inMachMackingPool)
				{
					JoinBattle();
					MonoSingleton<WindowsPool>.Instance.ShowWindow(_searchController);
				}else if(_screenContext.isPlayerInGroup)
					_screenHolder.Reload(ScreenType.Party);
				else
					_screenHolder.HideScreen(_type);
			};
			// Passing 0 makes the accept window's final update show no accepted players before it
			// closes.
			TryHideAcceptWindow(0);
		}
		#endregion
		#region WaitBattle
		/// <summary>
		/// Only WaitAcceptTeam and WaitAcceptHeroes are polled; other states rely on pushed commands or
		/// responses.
		/// </summary>
		protected void RegularBattleCheck()
		{
			// BattleState stays null until the first state response arrives, so nothing is polled
			// before then.
			if(_screenContext.BattleState != null)
			{
				if (_screenContext.BattleState.state == JoinBattleState.State.WaitAcceptTeam)
					CheckRequest((byte)GameSubCommand.waitBattleState);
				if (_screenContext.BattleState.state == JoinBattleState.State.WaitAcceptHeroes)
					CheckRequest((byte)GameSubCommand.checkFinishBattleLobby);
			}
		}

		private void CheckRequest(byte subcommand)
		{
			// Sends no payload, and every response is routed to HandleRegularResponse.
			_contextHolder.network.SendQuery(MetaCommand.game, subcommand, null, this, false, 0f)
				.ResponseHandler((msg) => 
					{
					    HandleRegularResponse(msg);
					});
		}

		private void HandleRegularResponse(Network.ClientMessage msg)
		{
			// ok and teamNotReady both carry a JoinBattleState to process. noBattle is ignored, so
			// polling continues, and any other error is handled as a break outside the pool.
			if (msg.IsOk || msg.ResponseState == Error.teamNotReady)
				CheckWaitingCallback(msg.ResponseData);
			else if(msg.ResponseState != Error.noBattle)
				HandleBreakState(false);			
		}
		#endregion

		#region AcceptTeam
		private void HandleAcceptState(int acceptTime, long[] acceptedUsers, int playersInBattle)
		{
			// The window is configured only on the first call while it is inactive; later calls
			// just refresh the accepted count.
			if(!_acceptController.IsActive())
			{
				_acceptController.SetPlayersCount(playersInBattle);
				_acceptController.SetupAcceptButton("Accept", HandleAcceptClicked);
				_acceptController.SetTime(acceptTime);
				MonoSingleton<WindowsPool>.Instance.ShowWindow(_acceptController);
			}
			_acceptController.UpdateAcceptedHeroes(acceptedUsers.Length);
		}

		private void HandleAcceptClicked()
		{
			_contextHolder.network.SendQuery(MetaCommand.game, (byte)GameSubCommand.acceptBattle, null, this, false, 0f)
				.ResponseHandler(msg =>
				{
					Log.i("AcceptTeam response {0}", msg);
					// On an accept timeout, the attached state is processed like a polled one,
					// which drives the break or next-state handling.
					if(msg.ResponseState == Error.teamAcceptTimeout)
					{
						CheckWaitingCallback(msg.ResponseData);
						Log.i("AcceptTeamTimeout hide window!");
					}
					// Statistics are recorded for every response, with success counted only when
					// the state is ok.
					_contextHolder.statistics.MatchMaker.AcceptMatch(_screenContext.Type, msg.ResponseState == Error.ok, _screenContext.BattleState.battleId);
					_contextHolder.statistics.CommonStatistic.PushTimeTracking("beginBattleLobby");
				});
		}
		#endregion

		private void CheckWaitingCallback(IDataStruct resp)
		{
			// The response is expected to be a JoinBattleState.
			JoinBattleState battleState = resp as JoinBattleState;
			Log.i("CheckTeamCallback {0}, pid {1}", battleState.state, _contextHolder.playerData.PlayerID.Get());
			ProcessCurrentStateChange(battleState);
		}

		private void ProcessCurrentStateChange(JoinBattleState battleState)
		{
			// States equal to the stored one are skipped, so repeated polls do not reopen windows.
			// The new state is stored before any branch reads it.
			if(_screenContext.BattleState == null || _screenContext.BattleState.Equal(battleState) == false)
			{
				_screenContext.BattleState = battleState;
				if(_screenContext.BattleState.state == JoinBattleState.State.Break)
				{
					Log.e("Battle start breaked, retry");
					HandleBreakState(false);
				} else if (_screenContext.BattleState.state == JoinBattleState.State.WaitAcceptTeam)
				{
					// The deadline minus server time gives the countdown; for example, a deadline
					// 12.7 s ahead yields 12 after the int cast.
					TimeSpan acceptTime = Shared.UnixTime.UnixTimeToDateTime(_screenContext.BattleState.teamConfirmTime) - serverTime;
					Log.i("WaitAcceptTeam");
					HandleAcceptState((int)acceptTime.TotalSeconds, _screenContext.BattleState.playerAcceptTeam, MAX_PLAYERS_COUNT);
				}else if (_screenContext.BattleState.state == JoinBattleState.State.WaitAcceptHeroes)
				{
					// The lobby transition waits until the accept window has shown all players
					// accepted and then closed after 0.65 s.
					_delayedScreenExit = () => 
					{
						_contextHolder.GoToPartyLobby(_screenContext);
					};
					TryHideAcceptWindow(MAX_PLAYERS_COUNT, 0.65f);
				}					
			}
		}

		private void TryHideAcceptWindow(int acceptCount = 0, float delay = 0.5f)
		{
			// If the window is open, its final count is shown and the hide is scheduled after the
			// delay, with the stored exit running afterwards; otherwise the exit runs immediately.
			if (_acceptController.IsActive())
			{
				_acceptController.FinalUpdate(acceptCount);
				MonoSingleton<Director>.Instance.Scheduler.Schedule(DelayedAcceptWindowHide, delay);
			}else
			{
				_delayedScreenExit();
				_delayedScreenExit = () => {};
			}
		}

		private void DelayedAcceptWindowHide()
		{
			// The window is hidden before the stored exit runs, then the exit is reset to a no-op.
			MonoSingleton<WindowsPool>.Instance.HideWindow(_acceptController);
			_delayedScreenExit();
			_delayedScreenExit = () => {};
		}

	}
}
