/*
 * Connects one bot to a battle server through a BattleNest and plays the client side of a battle
 * with no UI. The constructor connects at once. On success it subscribes five nest events; on
 * failure it only logs, so no callback ever fires. During preparation it reports full loading and
 * readiness; on start it hands the battle and AI generator to the begin callback; on finish it
 * destroys the nest; on disconnect it calls the disconnect callback and unsubscribes.
 */
using Client;
using Client.Battle;

using Shared;
using Shared.Battle;
using Shared.Meta;
using Shared.Protocol;
using static Shared.Battle.Common;

namespace Client.Bot
{
	class ConnectBattle
	{
		BattleNest mBattleNest;

		BattleTopology mTopology;
		BattleTopology.PlayerRole mRole;

		OnBattleCreated mCallback;
		OnBattleDisconnect mDisconnect;

		Client.Battle.IBattle mBattle;

		AcceptBattleResponse mCnnData;

		long mPlayerId;

		BotAICommandGenerator mAIGen;

		public ConnectBattle(BotAICommandGenerator gen, long playerId, BattleNest battleNest, AcceptBattleResponse cnn, OnBattleCreated callback, OnBattleDisconnect discn)
		{
			mPlayerId = playerId;

			mBattleNest = battleNest;

			mCallback = callback;
			mDisconnect = discn;
			
			mAIGen = gen;

			// Handlers are attached only after a successful connect.
			Connect(cnn); //start connect with BattleServer
		}

		protected bool Connect(AcceptBattleResponse cnn)
		{
			mCnnData = cnn;

			string error;

			if (mBattleNest.Connect(out error))
			{
				mBattleNest.Disconnected += OnDisconnected;
				mBattleNest.LoadingProgressRefreshed += OnLoadingProgressRefreshed;
				mBattleNest.PreparedForBattle += OnPrepareForBattle;
				mBattleNest.BattleFinished += OnBattleFinished;
				mBattleNest.BattleStarted += OnBattleStarted;

				return true;
			}

			Log.e("Cant connect {0}", error);
			return false;
		}

		private void Cleanup()
		{
			mBattleNest.Disconnected -= OnDisconnected;
			mBattleNest.LoadingProgressRefreshed -= OnLoadingProgressRefreshed;
			mBattleNest.BattleFinished -= OnBattleFinished;
			mBattleNest.BattleStarted -= OnBattleStarted;
			mBattleNest.PreparedForBattle -= OnPrepareForBattle;
		}

		private void OnDisconnected(string msg, Network.Core.CloseReason reason)
		{
			Log.w("OnDisconnected {0}", msg);

			// mBattle is still null if the connection drops before OnBattleStarted, and that null
			// is passed on.
			mDisconnect(mBattle, mBattleNest, reason);

			Cleanup();
		}

		private void OnLoadingProgressRefreshed(BattleTopology.PlayerRole role, int progress)
		{
			Log.i("Refresh client {0} loading progress to {1}", role, progress);
		}

		/// <summary>
		/// Only topology and role are stored; with nothing to load, progress jumps to 100 and
		/// readiness is sent right away.
		/// </summary>
		private void OnPrepareForBattle(BattleTopology topology, BattleTopology.PlayerRole clientRole, MissionInfo missionInfo, MapData mapData, Shared.Battle.Common.Descriptions descriptions, PlayerDataSet playerHeroSet, SummonersPowerDescriptions summonersPower)
		{
			Log.i("OnPrepareForBattle {0}:{1}", mCnnData.battleId, mPlayerId);

			mTopology = topology;
			mRole = clientRole;

			mBattleNest.UpdateLoadingProgress(100);
			mBattleNest.ReadyForBattle();
		}

		private void OnBattleFinished(BattleResult battleResult)
		{
			Log.i("OnBattleFinished {0} : {1}", mCnnData.battleId, mPlayerId);

			// No unsubscribing happens here; Cleanup runs only from OnDisconnected.
			mBattleNest.Destroy();
		}

		private void OnBattleStarted(Client.Battle.IBattle battle)
		{
			Log.i("OnBattleStarted {0} : {1}", mCnnData.battleId, mPlayerId);

			mBattle = battle;

			mCallback(mBattle, mAIGen);
		}

		/// <summary>
		/// Signatures of the owner callbacks passed in the constructor.
		/// </summary>
		public delegate void OnBattleCreated(Client.Battle.IBattle battle, BotAICommandGenerator gen);

		public delegate void OnBattleDisconnect(Client.Battle.IBattle battle, BattleNest battleNet, Network.Core.CloseReason reason);
	}
}
