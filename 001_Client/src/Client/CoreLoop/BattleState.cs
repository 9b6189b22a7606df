/*
 * Runs the battle phase of the core loop and decides where the player goes when the battle state
 * machine exits. Enter hooks onBattleExit and the application-quit event and Exit unhooks them, so
 * exit routing is live only while this state is current. For a finished PvP battle it sends
 * statistics and asks the server for rewards. For Async and Pve battles it sends the local
 * player's results. Both paths store the reply in _context.lastBattleRewardsResponse before moving
 * to BattleRewards, Loading or the main menu. Results that cannot be sent are kept in
 * BattleResultsStorage.
 */
using Client.Battle;
using Client.UI;
using Common;
using Common.MetaGame;
using I2.Loc;
using Network;
using Network.Client;
using Services.Statistic;
using Shared.Battle;
using Shared.Meta;
using Shared.Protocol;
using Shared.Protocol.Rewards;
using System;
using UISystem;
using static UISystem.Constants;
using UnityEngine;

namespace Client.CoreLoop
{
	public class BattleState : BaseState<CoreLoopStateMachine, CoreLoopState>, ICoreLoopState, INetworkResponseListener, IMetaNetworkDisconnectHandler, IParametrizedState<BattleContext>
	{
		/// <summary>
		/// Set through SetParameters before use; the statistics calls read its Type and
		/// SelectedHeroes, and Exit clears it.
		/// </summary>
		private BattleContext _stateContext;

		public BattleState(CoreLoopStateMachine context) : base(context)
		{
		}

		private void _context_OnApplicationQuitEvent()
		{
			// Turns an application quit into a battle disconnect tagged ApplicationQuit, which
			// onBattleExit then ignores.
			_context.BattleStateMachine.Disconnect(BattleStateMachine.ExitReason.ApplicationQuit, false);
		}

		private void downloadBundlesIfNeeded()
		{
			// Starts loading any missing resource bundles in the background while the battle runs;
			// no completion callback is given.
			if (!ResourceSystem.Instance.AreAllBundlesAvailable())
			{
				ResourceSystem.Instance.LoadAllBundles(null);
			}
		}

		public override void Enter()
		{
			_context.BattleStateMachine.OnExit = onBattleExit;
			_context.OnApplicationQuitEvent += _context_OnApplicationQuitEvent;
			downloadBundlesIfNeeded();
		}

		public override void Exit()
		{
			// Restores the device's normal screen sleep behaviour once the battle is left.
			Screen.sleepTimeout = SleepTimeout.SystemSetting;
			// Clearing the callback stops a later battle exit from routing through this state
			// after it has been left.
			_context.BattleStateMachine.OnExit = null;
			_context.DestroyBattleState();
			_context.OnApplicationQuitEvent -= _context_OnApplicationQuitEvent;
			_stateContext = null;
		}

		private void onBattleExit(BattleStateMachine.ExitReason exitReason)
		{
			switch (exitReason)
			{
			// A PvP result is only reported for statistics, and rewards are then fetched from the
			// server. Other battle types upload their own result first.
			case BattleStateMachine.ExitReason.BattleFinished:
				if (_context.BattleStateMachine.BattleType == BattleType.Pvp)
				{
					sendSyncPvpStat(_context.BattleStateMachine.BattleResult);
					checkRewardsFromServer();
				}
				else
				{
					trySendResultToServerAndGetRewards(_context.BattleStateMachine.BattleResult);
				}
				break;
			case BattleStateMachine.ExitReason.ServerFatalError:
			case BattleStateMachine.ExitReason.ConnectTimeout:
			case BattleStateMachine.ExitReason.Unknown:
			{
				// Rewards are checked only after the player closes the blocking connection-error
				// alert.
				Action alertClickHandler = delegate
				{
					checkRewardsFromServer();
				};
				GUIAlertController alertController = GUIAlertController.CreateErrorAlert(ScriptLocalization.errors.server_connection_failed_title, ScriptLocalization.errors.server_connection_failed_text, ScriptLocalization.common.ok_button_text, alertClickHandler);
				MonoSingleton<WindowsPool>.Instance.ShowWindow(alertController, UISystem.Constants.WindowsPriority.Blocker);
				break;
			}
			case BattleStateMachine.ExitReason.Manual:
				_context.SwitchToMainMenu();
				break;
			case BattleStateMachine.ExitReason.ApplicationQuit:
				// No navigation on quit; the quit handler has already disconnected the battle.
				break;
			default:
				Log.e("Battle finished with reason: {0}", new object[]
				{
					exitReason
				});
				break;
			}
		}

		void ICoreLoopState.Update(float deltaTime)
		{
		}

		void ICoreLoopState.FixedUpdate(float fixedDeltaTime)
		{
		}

		private void trySendResultToServerAndGetRewards(BattleResult result)
		{
			// Two passes: the first counts the local player's entries to size the array, the
			// second copies them. For entries A, B, A with A local, the count is 2 and onlyPlayer
			// holds both A entries in order.
			int playerResultCount = 0;
			for (int i = 0; i < result.PlayerResults.Length; i++)
			{
				if (result.PlayerResults[i].PlayerId == _context.PlayerData.PlayerID.Get())
				{
					playerResultCount++;
				}
			}
			if (playerResultCount <= 0)
			{
				Log.e("Player async battle results empty", new object[0]);
				return;
			}
			BattlePlayerResult[] onlyPlayer = new BattlePlayerResult[playerResultCount];
			if (playerResultCount > 0)
			{
				int next = 0;
				for (int j = 0; j < result.PlayerResults.Length; j++)
				{
					if (result.PlayerResults[j].PlayerId == _context.PlayerData.PlayerID.Get())
					{
						onlyPlayer[next++] = result.PlayerResults[j];
					}
				}
			}
			// Stays null for any type other than Async or Pve, so the validation check below ends
			// the method.
			SaveAsyncBattleResultRequest saveAsyncBattleResultRequest = null;
			switch (result.BattleType)
			{
			case BattleType.Async:
				saveAsyncBattleResultRequest = new SaveAsyncBattleResultRequest(result.BattleType, onlyPlayer);
				break;
			case BattleType.Pve:
				saveAsyncBattleResultRequest = new SaveAsyncPveBattleResultRequest(result.BattleType, onlyPlayer, "act1", "mission1", (onlyPlayer[0].ResultType == BattleResultType.Win) ? true : false, UnityEngine.Random.Range(1, 4));
				break;
			default:
				Log.e("Incorrect async battle type: '{0}'", new object[]
				{
					result.BattleType
				});
				break;
			}
			if (saveAsyncBattleResultRequest == null || !saveAsyncBattleResultRequest.Validate())
			{
				Log.e("SaveBattleResultRequest not validated", new object[0]);
				return;
			}
			// Cleared first so the callback sees only rewards from this reply.
			_context.lastBattleRewardsResponse = null;
			if (MonoSingleton<NetworkLayer>.Instance.IsMetaConnected)
			{
				MonoSingleton<NetworkLayer>.Instance.MetaNetwork.SendQuery(MetaCommand.Game, 18, saveAsyncBattleResultRequest, this, false, 0.0).ResponseHandler(delegate(ClientMessage msg)
				{
					Error responseState = msg.ResponseState;
					if (responseState != 0)
					{
						Log.e("Can't save battle result {0}", new object[]
						{
							msg.ResponseState
						});
					}
					else
					{
						SaveAsyncBattleResultResponse saveAsyncBattleResultResponse = msg.ResponseData as SaveAsyncBattleResultResponse;
						if (saveAsyncBattleResultResponse != null)
						{
							_context.lastBattleRewardsResponse = saveAsyncBattleResultResponse.Rewards;
							// The server assigns the battle id, and it is copied onto the result
							// before statistics are sent.
							result.BattleId = saveAsyncBattleResultResponse.BattleId;
							sendAsyncModeStat(result);
						}
						else
						{
							Log.e("msg.ResponseData {0} is of type {1} instead of {2}", new object[]
							{
								msg.ResponseData,
								msg.ResponseData.GetType(),
								typeof(SaveAsyncBattleResultResponse)
							});
						}
					}
					// A missing, wrongly typed or invalid reward reply all fall back to storing
					// the results locally and going to the main menu.
					if (_context.lastBattleRewardsResponse != null && _context.lastBattleRewardsResponse.IsValid)
					{
						switchToBattleRewards();
					}
					else
					{
						Log.e("BattleRewardsResponse is broken {0}", new object[]
						{
							msg.ResponseData
						});
						saveBattleResultsAndTrySendLater(onlyPlayer, result.BattleType);
					}
				});
			}
			else
			{
				// With no meta connection the results go straight to local storage to be sent
				// later.
				saveBattleResultsAndTrySendLater(onlyPlayer, result.BattleType);
			}
		}

		private void saveBattleResultsAndTrySendLater(BattlePlayerResult[] onlyPlayerResults, BattleType battleType)
		{
			// Switches to the main menu before the results are added to storage and saved.
			_context.SwitchToMainMenu();
			_context.BattleResultsStorage.AddResultAndSave(onlyPlayerResults, battleType);
		}

		/// <summary>
		/// Routes by the server's reward reply: no connection or an error reply goes to Loading, a
		/// valid reply goes to BattleRewards, and any other reply goes to the main menu.
		/// </summary>
		private void checkRewardsFromServer()
		{
			if (!MonoSingleton<NetworkLayer>.Instance.IsMetaConnected)
			{
				StateMachine.SwitchState(CoreLoopState.Loading, false);
			}
			else
			{
				MonoSingleton<NetworkLayer>.Instance.MetaNetwork.SendQuery(MetaCommand.Game, 17, null, this, false, 0.0).ResponseHandler(delegate(ClientMessage msg)
				{
					Error responseState = msg.ResponseState;
					if (responseState != 0)
					{
						Log.e("Can't check battle rewards {0}", new object[]
						{
							msg.ResponseState
						});
						StateMachine.SwitchState(CoreLoopState.Loading, false);
					}
					else
					{
						_context.lastBattleRewardsResponse = (msg.ResponseData as RewardsResponse);
						if (_context.lastBattleRewardsResponse != null && _context.lastBattleRewardsResponse.IsValid)
						{
							switchToBattleRewards();
						}
						else
						{
							Log.e("BattleRewardsResponse is of wrong type {0}", new object[]
							{
								msg.ResponseData
							});
							_context.SwitchToMainMenu();
						}
					}
				});
			}
		}

		private void sendSyncPvpStat(BattleResult result)
		{
			_context.StatisticProv.BattleStatistic.EndSyncBattle(_context.BattleStateMachine.BattleDesc.PlayersData.GetPlayerRoleHeroes(_context.BattleStateMachine.BattleDesc.Role), _context.PlayerData.PlayerID.Get(), result, _stateContext.Type, _context.BattleStateMachine.AllDescriptions, _context.BattleStateMachine.SummonersPower);
		}

		private void sendAsyncModeStat(BattleResult result)
		{
			_context.StatisticProv.BattleStatistic.EndAsyncBattle(_stateContext.SelectedHeroes, _context.PlayerData.PlayerID.Get(), result, _stateContext.Type, _context.BattleStateMachine.AllDescriptions, _context.BattleStateMachine.SummonersPower);
		}

		private void switchToBattleRewards()
		{
			// Checked again because this can run inside a network callback after the connection
			// has dropped; in that case Loading is shown instead of rewards.
			if (MonoSingleton<NetworkLayer>.Instance.IsMetaConnected)
			{
				_context.SwitchState(CoreLoopState.BattleRewards, false);
			}
			else
			{
				_context.SwitchState(CoreLoopState.Loading, false);
			}
		}

		bool IMetaNetworkDisconnectHandler.OnMetaDisconnect(PhotonSystemMessage msg)
		{
			return false;
		}

		void IParametrizedState<BattleContext>.SetParameters(BattleContext parameters)
		{
			_stateContext = parameters;
		}
	}
}
