/*
 * Top-level client state machine that also acts as the shared context for its states. It holds
 * player data, the current BattleStateMachine, the last rewards response and service references.
 * Application events (level loaded, pause, quit, Update, FixedUpdate) enter here and are relayed
 * to event listeners, the current state and the battle machine. Meta network disconnects are
 * recorded, offered to the current state through IMetaNetworkDisconnectHandler, and by default
 * send the client to Loading; the disconnect alert is then shown on the next level load.
 * SwitchState caches the new state as ICoreLoopState so the per-frame calls reach it.
 */
using System;
using UnityEngine;
using Common.MetaGame;
using Shared;
using Shared.Meta;
using Shared.Protocol;
using Network;
using Network.Client;
using Client.UI;
using UISystem;
using I2.Loc;
using Services.Statistic;
using Services.PushNotifications;
using Services.Network;

namespace Client.CoreLoop
{
	public class CoreLoopStateMachine: FiniteStateMachine<CoreLoopState>, INetworkResponseListener
	{
		/// <summary>
		/// Updated on each level load before listeners run, so they see the new name.
		/// </summary>
		public string	CurrentSceneName; 
		public BattleResultsStorage BattleResultsStorage = new BattleResultsStorage();

		/// <summary>
		/// Refreshed after every SwitchState; it is null when the new state does not implement
		/// ICoreLoopState, and then Update and FixedUpdate skip it.
		/// </summary>
		private ICoreLoopState 		_currentCoreLoopState;
		/// <summary>
		/// Read by BattleRewardsState to fill its window and cleared when that state exits.
		/// </summary>
		public Shared.Protocol.Rewards.RewardsResponse 		lastBattleRewardsResponse;
		/// <summary>
		/// Created by BattleLoadingState and nulled by DestroyBattleState. While it is set, it is
		/// ticked every frame and meta request-timeout alerts are suppressed.
		/// </summary>
		public Battle.BattleStateMachine BattleStateMachine;

		private ClientMetaNetworkHandler _metaNetworkHandler;

		private PlayerData _playerData;
		private FacebookWrapper _fbWrapper;

		/// <summary>
		/// Every event starts with an empty delegate, so each can be raised without a null check
		/// even with no subscribers.
		/// </summary>
		public event Action		OnInitializationEnded = delegate { };
		public event ValueChangedDelegate<string>	OnLevelWasLoadedEvent = delegate { };
		public event ValueChangedDelegate<bool> 	OnApplicationPauseEvent = delegate { };
		public event Action 	OnApplicationQuitEvent = delegate { };
        public Shared.MissionsData		MissionsData;
		public Shared.Battle.Common.SummonersPowerDescriptions 	SummonersPower;

		/// <summary>
		/// These service fields are not assigned in the constructor; they must be set before
		/// AcknoledgeComplete, RegisterAccountComplete or the Facebook callbacks use them.
		/// </summary>
		public IPushNotificationManager	PushNotificationManager;
		public IStatisticProvider		StatisticProv;
        public Services.Support.ISupportService	SupportService;

		public Shared.Battle.Common.Descriptions		Descriptions;
		internal PingGeoNodesService 	PingGeoNodesService;

		/// <summary>
		/// Set by OnMetaDisconnect and consumed by the next OnLevelWasLoaded; null or empty means
		/// no disconnect is pending.
		/// </summary>
		private string									_disconnectText;

		/// <summary>
		/// The task queue goes to the meta network handler; Facebook callbacks are wired to
		/// statistics and player data.
		/// </summary>
		public CoreLoopStateMachine(SheduledTaskQueue taskQueue)
		{

			_playerData = new PlayerData();
			_metaNetworkHandler = new ClientMetaNetworkHandler(_playerData, taskQueue);
			_fbWrapper = new FacebookWrapper();
			_fbWrapper.OnFBLogInCompleted = HandleOnFBLogicCompleted;
			_fbWrapper.OnFBRequestDidShow = HandleOnFBRequestDidShow;
			_fbWrapper.OnFBInviteRequestDidShow = HandleOnFBInviteDidShow;
			_fbWrapper.OnFBInviteRequestShow = HandleOnFBInviteShow;
		}

		#region Application Eventsevents

		/// <summary>
		/// Listeners run first. A pending disconnect then switches to Loading, shows a blocking
		/// alert with a retry button, and clears the text so the alert appears only once.
		/// </summary>
		public void OnLevelWasLoaded(string levelName)
		{
			CurrentSceneName = levelName;
			OnLevelWasLoadedEvent(levelName);
			if(!String.IsNullOrEmpty(_disconnectText))
			{
				SwitchState(Client.CoreLoop.CoreLoopState.Loading);
				var window = GUIAlertController.CreateErrorAlert(ScriptLocalization.errors.server_disconnect_title, ScriptLocalization.errors.server_disconnect_text, ScriptLocalization.common.retry_button_text, OnDisconnectAlertRetry);
				WindowsPool.Instance.ShowWindow(window, UISystem.Constants.WindowsPriority.Blocker);
				Log.e(_disconnectText);
				_disconnectText = string.Empty;
			}
			
		}

        /// <summary>
        /// Retry re-enters the Loading state.
        /// </summary>
        private void OnDisconnectAlertRetry()
        {
					SwitchState(Client.CoreLoop.CoreLoopState.Loading);
        }

		public void OnApplicationPause(bool value)
		{
			OnApplicationPauseEvent(value);
		}

		/// <summary>
		/// Player data is saved before quit listeners run and before the switch to the
		/// ApplicationQuit state.
		/// </summary>
		public void OnApplicationQuit()
		{
			_playerData.Save();
			OnApplicationQuitEvent();
			SwitchState(Client.CoreLoop.CoreLoopState.ApplicationQuit);
		}

		#endregion

		/// <summary>
		/// New players (Conversions bit 0 clear) need only the "START" bundle, others need all
		/// bundles; if the required bundles are missing, or meta is not connected, the client goes
		/// to Loading instead. For example, a connected new player without "START" goes to Loading.
		/// </summary>
		public void SwitchToMainMenu()
		{
			if(Network.NetworkLayer.Instance.IsMetaConnected)
			{ 		
				if(ShouldLoadStartBundlesOnly() && ResourceSystem.Instance.IsBundleBallAvailable("START"))
				{
					SwitchState(Client.CoreLoop.CoreLoopState.MainMenu);	
				}
				else if(!ShouldLoadStartBundlesOnly() && ResourceSystem.Instance.AreAllBundlesAvailable())
				{
					SwitchState(Client.CoreLoop.CoreLoopState.MainMenu);	
				}
				else SwitchState(Client.CoreLoop.CoreLoopState.Loading);	
			}	
			else SwitchState(Client.CoreLoop.CoreLoopState.Loading);	
		}
		
		/// <summary>
		/// Makes the same decision as SwitchToMainMenu.
		/// </summary>
		public void SwitchToMainMenuWithParameters()
		{
			if(Network.NetworkLayer.Instance.IsMetaConnected)
			{ 		

				if(ShouldLoadStartBundlesOnly() && ResourceSystem.Instance.IsBundleBallAvailable("START"))
				{
					SwitchState(Client.CoreLoop.CoreLoopState.MainMenu);	
				}
				else if(!ShouldLoadStartBundlesOnly() && ResourceSystem.Instance.AreAllBundlesAvailable())
				{
					SwitchState(Client.CoreLoop.CoreLoopState.MainMenu);	
				}
				else SwitchState(Client.CoreLoop.CoreLoopState.Loading);	
			}	
			else SwitchState(Client.CoreLoop.CoreLoopState.Loading);	
		}

		/// <summary>
		/// OnInitializationEnded fires on any switch made while the current state is Init, before
		/// the base class changes state; the ICoreLoopState cast runs after the switch so it sees
		/// the new state.
		/// </summary>
		public override void SwitchState(CoreLoopState nextStateType, bool force = false)
		{
			if(_currentStateType == Client.CoreLoop.CoreLoopState.Init)
			{
				OnInitializationEnded();
			}
			base.SwitchState(nextStateType, force);
			_currentCoreLoopState = _currentState as ICoreLoopState;
		}

		public ICoreLoopState CoreLoopState
		{
			get { return _currentCoreLoopState; }
		}

		//============================================
		#region PlayerPrefs

		public IPlayerData PlayerData
		{
			get { return _playerData; }
		}

		public IPushNotificationDataHolder PushNotificationData
		{
			get { return _playerData; }
		}

		public DateTime ServerTime
		{
			get
			{ 
				// Server time is local UTC shifted by the stored server delta; a delta of +5 s
				// gives UtcNow plus 5 s.
				return DateTime.UtcNow + PlayerData.ServerTimeDelta.Get();
			}
		}

		/// <param name="playerToken">Player token</param>
		/// <param name="playerId">Player identifier.</param>
		public void RegisterAccountComplete(string playerToken, long playerId)
		{
			// Token and id are saved before push notifications and statistics receive the id.
			_playerData.playerToken.Set(playerToken);
			_playerData.playerID.Set(playerId);
			_playerData.Save();

			PushNotificationManager.SetPlayerId(playerId);

			StatisticProv.CommonStatistic.RegisterAccountCompleted(playerId);
		}
        
		public void RegisterAccountFailed()
		{			
			StatisticProv.CommonStatistic.RegisterAccountFailed();
		}

		/// <param name="serverAdress">Server IP adress.</param>
		/// <param name="serverName">Server name.</param>
		/// <param name="serverKey">Server key.</param>
		public void LoginComplete(string serverAdress, string serverName, string serverKey)
		{
			// Builds a fresh ServerInfo and stores it in player data; this method does not call
			// Save.
			ServerInfo metaServerInfo = new ServerInfo();
			metaServerInfo.ServerAddress = serverAdress;
			metaServerInfo.ServerKey 	 = serverKey;
			metaServerInfo.ServerName 	 = serverName;
			
			_playerData.metaServerInfo.Set(metaServerInfo);
		}

		public void HandlerFirstFBRequestShow()
		{
			_playerData.HandleFirstFBRequestShow();
		}

		public void HandleBattleStart()
		{
			_playerData.HandleBattleStart();
		}
		
		public void ResetPlayerData()
		{
			_playerData.Reset();
		}
        
		public bool IsNewPlayer()
        {
			// Bit 0 of Conversions marks an existing player: Conversions 6 gives 6 & 1 = 0, a new
			// player, while 7 gives 1, not new. Without a meta connection the result is always
			// false.
			if(Network.NetworkLayer.Exists && Network.NetworkLayer.Instance.IsMetaConnected)
			{
				int convMask = 1;

				return (PlayerData.CommonData.Get().Conversions & convMask) == 0;
			}
			return false;
		}
		
		public bool ShouldLoadStartBundlesOnly()
        {
			return IsNewPlayer();
        }
		#endregion

		#region Register & Connect
		/// <summary>
		/// Uses the stored player id, so it has to run after that id is set; it also hooks the
		/// disconnect and timeout callbacks.
		/// </summary>
		public void CreateNetwork()
		{
			NetworkLayer.Instance.CreateMetaNetwork(_playerData.PlayerID.Get());
			NetworkLayer.Instance.MetaNetwork.OnDisconnect = OnMetaDisconnect;
			NetworkLayer.Instance.MetaNetwork.OnRequestTimeout = OnMetaRequestTimeout;
		}

		public IFacebookWrapper FBWrapper
		{ 
			get { return _fbWrapper; }
		}

		private void HandleOnFBRequestDidShow(int count)
		{
			StatisticProv.Facebook.BeginConnect(count);
		}

		private void HandleOnFBLogicCompleted(string email, string facebookId, bool serverStatus)
		{
			StatisticProv.Facebook.EndConnect(serverStatus, email, facebookId);
			_playerData.FBLoginComplete(true);
		}

		private void HandleOnFBInviteShow()
		{
			StatisticProv.Facebook.BeginFriendsInvite();
		}
		
		private void HandleOnFBInviteDidShow(int count, bool cancelled, string error)
		{
			StatisticProv.Facebook.EndFriendsInvite(!cancelled, error, count);
		}
		#endregion

		#region MetaCommandHandlers
		public void DestroyBattleState()
		{
			// Resets the battle server info to an empty ServerInfo so the next PvP connect cannot
			// reuse the old server.
			_playerData.battleServerInfo.Set(new ServerInfo());
			BattleStateMachine = null;
		}
		
		public void AcknoledgeComplete()
		{
			// Global handlers are re-registered on each acknowledge because OnMetaDisconnect
			// unregisters them.
			_metaNetworkHandler.RegisterGlobalHandlers();

			PushNotificationManager.OnConnectionAcknowledge();
			PingGeoNodesService.OnConnectionAcknowledge();

			MetaNetwork meta = NetworkLayer.Instance.MetaNetwork;
			// request meta config
			meta.SendQuery(MetaCommand.COMMAND_CONFIG, 18, null, this);
            // request push notification Id 
            meta.SendQuery(MetaCommand.COMMAND_CONFIG, 7, null, this);

			// Every query here passes this machine as its response listener.
			meta.SendQuery(MetaCommand.COMMAND_AUTHENTICATION, 5, null, this);

			PlatformType platform = Conversions.PlatformConversions.GetPlatformFromRuntimePlatform(Application.platform);
			// out user info
			meta.SendQuery(MetaCommand.COMMAND_AUTHENTICATION, 8, new ClientInfoRequest() { Platform = platform }, this);
            StatisticIdRequest statisticRequest = new StatisticIdRequest(StatisticProv.CommonStatistic.UserID,
                StatisticProv.CommonStatistic.SessionID);
			// send device statistic ID
			meta.SendQuery(MetaCommand.COMMAND_AUTHENTICATION, 7, statisticRequest, this);
		}
		#endregion

		void OnMetaDisconnect(PhotonSystemMessage msg)
		{
			// Only connection timeouts are reported to statistics, using the server as
			// "address:name".
			if (msg.status == PhotonSystemMessage.StatusConnection.ConnectionTimedOut)
			{
				StatisticProv.Meta.EndConnectMeta(PlayerData.MetaServerInfo.Get().ServerAddress+":"+PlayerData.MetaServerInfo.Get().ServerName, false);
			}
			_metaNetworkHandler.UnregisterGlobalHandlers();
			// The text uses the disconnect reason when the message type is DisconnectReason, and
			// the connection status otherwise.
			string msgText = string.Format("Meta disconnected with reason: {0}", (msg.type == PhotonSystemMessage.Type.DisconnectReason ? msg.reason.ToString() : msg.status.ToString()));
			_disconnectText = msgText;
			bool proceed = true;

			// A state that is not a disconnect handler leaves proceed true, so the client switches
			// to Loading; a handler returning false keeps the current state.
			IMetaNetworkDisconnectHandler handler = CurrentState as IMetaNetworkDisconnectHandler;
			if(handler != null)
			{
				proceed = handler.OnMetaDisconnect(msg);
			}

			if(proceed)
			{
                SwitchState(Client.CoreLoop.CoreLoopState.Loading);
			}
		}

		void OnMetaRequestTimeout()
		{
			// Timeouts are ignored while a battle machine exists; otherwise a blocking alert is
			// shown whose retry button has no callback.
			if(BattleStateMachine != null)
				return;
			var window = GUIAlertController.CreateErrorAlert(ScriptLocalization.errors.network_busy_title, ScriptLocalization.errors.network_busy_text, ScriptLocalization.common.retry_button_text, null);
			WindowsPool.Instance.ShowWindow(window, UISystem.Constants.WindowsPriority.Blocker);
		}

		public void FixedUpdate(float time)
		{
			// The core-loop state is ticked before the battle machine in both FixedUpdate and
			// Update.
			if(CoreLoopState != null)
				CoreLoopState.FixedUpdate(time);

			if(BattleStateMachine != null)
				BattleStateMachine.FixedUpdate(time);			
		}

		public void Update(float time)
		{
			if(CoreLoopState != null)
				CoreLoopState.Update(time);

			if(BattleStateMachine != null)
			BattleStateMachine.Update(time);			
		}

        
	}
}
