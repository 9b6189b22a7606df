/*
 * Runs an asynchronous battle entirely on the client. A trusted (authoritative) logic and an
 * untrusted (client) logic share one SharedData, and an in-process transport passes the trusted
 * side's events straight to the untrusted side. A nest object advances through Connecting,
 * BeforeBattle, InBattle and AfterBattle on successive Service calls. It builds the battle only
 * after ReadyForBattle is called in BeforeBattle, and reports the result once the battle logic
 * finishes. The PvE variant wraps the battle script in an extension that relays script events to a
 * listener and can freeze ticking while a dialog is open. The opponent's team is made of random
 * heroes that copy the runes and summoner power ids of the player's heroes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Network.Core;
using Network.Client;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using static Shared.Battle.Trusted;
using Shared.Meta;
using Shared.Protocol;
using Shared.Pool;

namespace Client.Battle
{
	/// <summary>
	/// Exposes two static factories that return nests for asynchronous PvP or PvE battles; the
	/// nested types below hold all the behavior.
	/// </summary>
	public class Mixed : Shared.Battle.Common
	{
		public Mixed() 
		{ }

		public static BattleNest CreateAsyncPvpBattleNest(IDLong<IClient> playerID, MissionInfo missionInfo, PlayerData selectedHeroes,
			IBattleEventListener battleEventListener, ILogicInfoPresenterProxy lipProxy, long battleId)
		{
			return new AsyncPvpBattleNest(playerID, missionInfo, selectedHeroes, battleEventListener, lipProxy, battleId);
		}

		public static BattleNest CreateAsyncPveBattleNest(IDLong<IClient> playerID, MissionInfo missionInfo, PlayerData selectedHeroes, 
			IBattleEventListener battleEventListener, IPVEBattleEventListener pveListener, ILogicInfoPresenterProxy lipProxy, long battleId)
		{
			return new AsyncPveBattleNest(playerID, missionInfo, selectedHeroes, battleEventListener, pveListener, lipProxy, battleId);
		}

		/// <summary>
		/// Hosts both logic halves in one process. Each ISupportProfile member forwards exactly one
		/// tick phase to the trusted logic, the untrusted logic or the base class.
		/// </summary>
		protected class AsyncBattle : Shared.Battle.Common.AnyBattle, IBattle, ISupportProfile
		{
			private BattleTopology.PlayerRole mUserRole;

			/// <summary>
			/// Builds the basic battle script from the topology and delegates to the protected
			/// constructor, which PVEBattle calls directly with its own script.
			/// </summary>
			public AsyncBattle(BattleTopology battleTopology, BattleTopology.PlayerRole role, MapData mapData, Descriptions descriptions, IBattleEventListener battleEventListener, 
				IEnumerable<AiTemplateDescData> templateDescriptions, PlayerDataSet selectedHeroes, SummonersPowerDescriptions summonersPower, ILogicInfoPresenterProxy lipProxy)
				: this( Shared.Battle.Trusted.ConstructBasicBattleScript( battleTopology ), role, mapData, descriptions, battleEventListener, templateDescriptions, 
					selectedHeroes, summonersPower, lipProxy )
			{
			}

			protected AsyncBattle(IBattleScript battleScript, BattleTopology.PlayerRole role, MapData mapData, Descriptions descriptions, IBattleEventListener battleEventListener, 
				IEnumerable<AiTemplateDescData> templateDescriptions, PlayerDataSet selectedHeroes, SummonersPowerDescriptions summonersPower, ILogicInfoPresenterProxy lipProxy)
			{
				mUserRole = role;
				// One transport object is handed to both logics, so whatever the trusted side
				// sends reaches the untrusted side's receive handlers in the same call.
				VoidTransport transp = new VoidTransport( battleScript.Topology, role );
				SizelessCommandSet commandSet = new SizelessCommandSet();
				commandSet.Init( new IDSourceImpl<ICommand>() );
				// The same predictor goes into SharedData and into the untrusted logic, so both
				// see one prediction state.
				Predictor predictor = new Predictor( commandSet );
				mSharedData = new SharedData( battleScript.Topology, mapData, predictor );
				lipProxy = null;
				mTrustedLogic = Trusted.ConstructTrustedLogic( battleScript, mSharedData, transp, mapData, descriptions, true, BattleMonitor.Manager.AssumeServerRole(), templateDescriptions, selectedHeroes, summonersPower, lipProxy );
				mUntrustedLogic = Untrusted.ConstructUntrustedLogic( role, battleEventListener, mSharedData, predictor, transp, BattleMonitor.Manager.AssumeClientRole(), descriptions, summonersPower, mapData.MissionConstants );
				// The world exposed by the base class is the trusted logic's world.
				SetWorld( mTrustedLogic.World );
				// This must follow construction of both logics: FakeConnect raises OnConnect only
				// for handlers registered up to now, and a handler added later would never see the
				// connect.
				transp.FakeConnect();
			}

			/// <summary>
			/// Battle time is the end of the current tick interval held in the shared data.
			/// </summary>
			Time IBattle.Time { get { return mSharedData.mTickTime.End; } }
			BattleTopology.PlayerRole IBattle.UserRole { get { return mUserRole; } }

			/// <summary>
			/// Tears down in reverse order of construction, so the shared data is destroyed only
			/// after both logics that were given it.
			/// </summary>
			void IBattle.Destroy()
			{
				mUntrustedLogic.Destroy();
				mTrustedLogic.Destroy();
				mSharedData.Destroy();
			}

			void ISupportProfile.Trusted_ProcessBattleScript() { mTrustedLogic.ProcessBattleScript(); }
			void ISupportProfile.Untrusted_SyncFromServer() { mUntrustedLogic.SyncFromServer(); }
			void ISupportProfile.Trusted_ProcessAbilities() { mTrustedLogic.ProcessAbilities(); }
			void ISupportProfile.Trusted_CollectCommands() { mTrustedLogic.CollectCommands(); }
			void ISupportProfile.Untrusted_ProcessStrategies() { mUntrustedLogic.ProcessStrategies(); }
			void ISupportProfile.Trusted_ProcessStrategies() {mTrustedLogic.ProcessStrategies(); }
			void ISupportProfile.Untrusted_SendCommands() { mUntrustedLogic.SendCommands(); }
			void ISupportProfile.Trusted_ProcessCommands() { mTrustedLogic.ProcessCommands(); }
			void ISupportProfile.Global_RefreshEntities() { RefreshEntities(); }
			void ISupportProfile.Untrusted_DestroyEntities() { mUntrustedLogic.DestroyEntities(); }
			void ISupportProfile.Trusted_DestroyEntities() { mTrustedLogic.DestroyEntities(); }
			void ISupportProfile.Trusted_PostProcessBattleScript() { mTrustedLogic.PostProcessBattleScript(); }
			void ISupportProfile.Trusted_ProcessStatistics() { mTrustedLogic.ProcessStatistics(); }
			void ISupportProfile.Trusted_SendSyncWorld() { mTrustedLogic.SendSyncWorld(); }
			void ISupportProfile.Trusted_ResetEvents() { mTrustedLogic.ResetEvents(); }
			void ISupportProfile.Untrusted_NotifyEnvironment() { mUntrustedLogic.NotifyEnvironment(); }
			void ISupportProfile.Trusted_ProcessCheats() { mTrustedLogic.ProcessCheats(); }

			/// <summary>
			/// Write-only; the dashboard is kept in the shared data, where both logics can reach
			/// it.
			/// </summary>
			public IDashboard Dashboard { set { mSharedData.mDashboard = value; } }

			protected override void OnProfiled(string canonicalName, double dTime)
			{
			}

			void ISupportProfile.BeginProfile()
			{
                
			}
			void ISupportProfile.EndProfile()
			{
                
			}

			/// <summary>
			/// Prepares interpolation only while the battle is unfinished. The method is virtual so
			/// PVEBattle can also block it.
			/// </summary>
			public virtual void VisualTick(DeltaTime dTime)
			{
				if (!mSharedData.mBattleFinished)
				{
					mUntrustedLogic.PrepareInterpolation( dTime );
				}
			}

			private Dictionary<Action, string> mMethodsNames = new Dictionary<Action, string>();
			
		}

		/// <summary>
		/// Blocks both simulation ticks and visual ticks while the extension's StopTheWorld flag is
		/// set, so nothing advances while a world-stopping dialog is open.
		/// </summary>
		protected class PVEBattle : AsyncBattle
		{
			private readonly PVEExtension mPVE;

			/// <summary>
			/// Creates the extension here so that one instance is passed into the PVE battle script
			/// and also kept in mPVE. The private constructor exists to receive that instance.
			/// </summary>
			public PVEBattle(BattleTopology battleTopology, BattleTopology.PlayerRole role, MapData mapData, Descriptions descriptions, IBattleEventListener battleEventListener, 
				IPVEBattleEventListener pveListener, IEnumerable<AiTemplateDescData> templateDescriptions, PlayerDataSet selectedHeroes, SummonersPowerDescriptions summonersPower, ILogicInfoPresenterProxy livProx)
				: this( battleTopology, new PVEExtension( pveListener ), role, mapData, descriptions, battleEventListener, templateDescriptions, selectedHeroes, summonersPower, livProx )
			{
			}

			private PVEBattle(BattleTopology battleTopology, PVEExtension pve, BattleTopology.PlayerRole role, MapData mapData, Descriptions descriptions, IBattleEventListener battleEventListener, 
				IEnumerable<AiTemplateDescData> templateDescriptions, PlayerDataSet selectedHeroes, SummonersPowerDescriptions summonersPower, ILogicInfoPresenterProxy livProx)
				: base( Shared.Battle.Trusted.ConstructPVEBattleScript( battleTopology, pve ), role, mapData, descriptions, battleEventListener, templateDescriptions, 
					selectedHeroes, summonersPower, livProx )
			{
				mPVE = pve;
			}

			public override void Tick(DeltaTime deltaTime)
			{
				if (!mPVE.StopTheWorld)
				{
					base.Tick( deltaTime );
				}
			}

			public override void VisualTick(DeltaTime dTime)
			{
				if (!mPVE.StopTheWorld)
				{
					base.VisualTick( dTime );
				}
			}
		}

		/// <summary>
		/// Connects the PVE battle script to the external listener. It turns script events into
		/// listener calls and turns a dialog the user closes into a script command.
		/// </summary>
		private class PVEExtension : IPVEUserInputHandler, IPVEBattleScriptExtension
		{
			private IPVEBattleScript mCore;
			private readonly IPVEBattleEventListener mExternalListener;
			private bool mStopTheWorld;
			private string mCurDialogID;

			public PVEExtension(IPVEBattleEventListener externalListener)
			{
				mExternalListener = externalListener;
			}

			/// <summary>
			/// Stores the script, which SendCommand later uses, and registers this object as the
			/// listener's input handler.
			/// </summary>
			void IPVEBattleScriptExtension.Init(IPVEBattleScript pveBattleScript)
			{
				mCore = pveBattleScript;

				mExternalListener.SetPVEUserInputHandler( this );
			}

			/// <summary>
			/// Dispatches on the concrete event type; any event type not matched here is silently
			/// ignored.
			/// </summary>
			void IPVEBattleScriptExtension.Send(PVEBattleScriptEvent baseEvent)
			{
				if (baseEvent is PVEBattleScriptEvents.ShowDialog)
				{
					PVEBattleScriptEvents.ShowDialog e = baseEvent as PVEBattleScriptEvents.ShowDialog;
					// A new dialog replaces the stored id and freeze flag, so only the most
					// recently shown dialog can be closed.
					mStopTheWorld = e.StopTheWorld;

					mCurDialogID = e.Dialog.ID;

					mExternalListener.ShowDialog( e.Dialog );
				}
				else
				if (baseEvent is PVEBattleScriptEvents.AddPVEFX)
				{
					PVEBattleScriptEvents.AddPVEFX e = baseEvent as PVEBattleScriptEvents.AddPVEFX;
					mExternalListener.AddPVEFX( e.FX );
				}
				else
				if (baseEvent is PVEBattleScriptEvents.RemovePVEFX)
				{
					PVEBattleScriptEvents.RemovePVEFX e = baseEvent as PVEBattleScriptEvents.RemovePVEFX;
					mExternalListener.RemovePVEFX( e.FXID );
				}
				else
				if (baseEvent is PVEBattleScriptEvents.QuestInfo)
				{
					PVEBattleScriptEvents.QuestInfo e = baseEvent as PVEBattleScriptEvents.QuestInfo;
					mExternalListener.UpdatePVEQuest(e);
				}
			}

			/// <summary>
			/// Only the id of the current dialog clears the freeze and is forwarded; null or stale
			/// ids do nothing. Example: after ShowDialog "A" and then "B", closing "A" is ignored
			/// and closing "B" unfreezes the world.
			/// </summary>
			void IPVEUserInputHandler.CloseDialog(string dialogID)
			{
				if (dialogID != null && dialogID == mCurDialogID)
				{
					mStopTheWorld = false;
					mCurDialogID = null;

					SendCommand( new PVEBattleScriptCommands.CloseDialog( dialogID ) );
				}
			}

			protected void SendCommand(PVEBattleScriptCommand cmd)
			{
				mCore.SendCommand( cmd );
			}

			public bool StopTheWorld { get { return mStopTheWorld; } }
		}

		#region VoidTransport
		/// <summary>
		/// In-process transport for a single client. Trusted-side events are delivered locally,
		/// while commands and tick data from the untrusted side are never carried anywhere.
		/// </summary>
		private class VoidTransport : ITrustedSideTransportHandler, IUntrustedSideTransport, ITrustedSideTransport, IBaseUnknown, IUntrustedSideTransportHandler
		{
			private BattleTopology.PlayerRole mClientRole;
			public VoidTransport(BattleTopology topology, BattleTopology.PlayerRole clientRole)
			{
				mClientRole = clientRole;
			}

			/// <summary>
			/// Starting each delegate as an empty handler lets it be invoked even when nothing has
			/// subscribed.
			/// </summary>
			private Action<LogicMessage> mOnReceiveEvent = delegate { };
			private Action<BattleTopology.PlayerRole> mOnConnect = delegate { };
			private Action<BattleTopology.PlayerRole> mOnDisconnect = delegate { };

			event Action<BattleTopology.PlayerRole> ITrustedSideTransport.OnConnect { add { mOnConnect += value; } remove { mOnConnect -= value; } }
			event Action<BattleTopology.PlayerRole> ITrustedSideTransport.OnDisconnect { add { mOnDisconnect += value; } remove { mOnDisconnect -= value; } }
			event Action<LogicMessage> IUntrustedSideTransport.OnReceiveEvent { add { mOnReceiveEvent += value; } remove { mOnReceiveEvent -= value; } }

			TImplementator IBaseUnknown.QueryImplementator<TImplementator>() { return this as TImplementator; }

			IEnumerable<IClientInfo> ITrustedSideTransport.EnumerateClientInfo(IWorld provider)
			{
				yield break;
			}

			/// <summary>
			/// Reports exactly one client: the user's role.
			/// </summary>
			IEnumerable<BattleTopology.PlayerRole> ITrustedSideTransport.EnumerateClients()
			{
				yield return mClientRole;
			}

			void ITrustedSideTransport.SendTickData()
			{
			}

			/// <summary>
			/// Messages addressed to the user's role are delivered. Others are released right away
			/// because no receiver exists for them, and a null message is skipped.
			/// </summary>
			void ITrustedSideTransport.SendEvent(BattleTopology.PlayerRole receiver, LogicMessage msg)
			{
				if (mClientRole == receiver)
					DoSendEvent( msg );
				else if (msg != null)
					msg.Release();
			}

			void ITrustedSideTransport.BroadcastEvent(LogicMessage msg)
			{
				DoSendEvent( msg );
			}

			/// <summary>
			/// Untrusted-side commands are not forwarded anywhere by this transport.
			/// </summary>
			void IUntrustedSideTransport.SendCommands(IWorld provider, ICommandQueue commands)
			{
			}

			IEnumerable<TrustedLogicTickData> IUntrustedSideTransport.EnumerateTrustedLogicTicks()
			{
				yield break;
			}

			void ITrustedSideTransport.Close() { }
			void IUntrustedSideTransport.Close() { }

			public bool IsSharedTransport { get { return true; } }

			public void FakeConnect()
			{
				mOnConnect( mClientRole );
			}

			/// <summary>
			/// Null messages are dropped rather than passed to handlers.
			/// </summary>
			private void DoSendEvent(LogicMessage msg)
			{
				if (msg != null)
					mOnReceiveEvent( msg );
			}

			public Guid BattleId { get { return Guid.Empty; } }
		}
		#endregion

		#region BattleNest
		/// <summary>
		/// PvP nest: uses the async PvP topology and builds a plain AsyncBattle. AI templates are
		/// loaded at the moment the battle is constructed.
		/// </summary>
		protected class AsyncPvpBattleNest : AsyncBattleNest
		{
			public AsyncPvpBattleNest(IDLong<IClient> playerID, MissionInfo missionInfo, PlayerData selectedHeroes, IBattleEventListener bel, ILogicInfoPresenterProxy lipProxy, long battleId) 
				: base(Shared.Meta.BattleType.PVP, Shared.Battle.BattleTopology.AsyncPVPTopology( playerID ), playerID, missionInfo, selectedHeroes, bel, lipProxy, battleId )
			{
			}

			protected override AsyncBattle ConstructBattle(MapData mapData, Descriptions descriptions, SummonersPowerDescriptions summonersPower, PlayerDataSet playerHeroesSet)
			{
				return new AsyncBattle( mTopology, mRole, mapData, descriptions, mBattleEventListener, ResourceSystem.LoadAiTemplatesData(),
					playerHeroesSet, summonersPower, mLIP_Proxy );
			}
		}

		/// <summary>
		/// PvE nest: keeps the PvE listener so ConstructBattle can pass it on to the PVEBattle it
		/// creates.
		/// </summary>
		protected class AsyncPveBattleNest : AsyncBattleNest
		{
			private readonly IPVEBattleEventListener mPveBattleEventListener;

			public AsyncPveBattleNest(IDLong<IClient> playerID, MissionInfo missionInfo, PlayerData selectedHeroes, IBattleEventListener bel, IPVEBattleEventListener pveListener, ILogicInfoPresenterProxy lipProxy, long battleId)
				: base( Shared.Meta.BattleType.PVE, Shared.Battle.BattleTopology.AsyncPVETopology( playerID ), playerID, missionInfo, selectedHeroes, bel, lipProxy, battleId )
			{
				mPveBattleEventListener = pveListener;
			}

			protected override AsyncBattle ConstructBattle(MapData mapData, Descriptions descriptions, SummonersPowerDescriptions summonersPower, PlayerDataSet playerHeroesSet)
			{
				return new PVEBattle( mTopology, mRole, mapData, descriptions, mBattleEventListener, mPveBattleEventListener,
					ResourceSystem.LoadAiTemplatesData(), playerHeroesSet, summonersPower, mLIP_Proxy );
			}
		}

		protected abstract class AsyncBattleNest : BattleNest
		{
			private bool mClientIsReady;
			protected Shared.Meta.BattleType mBattleType;
			protected BattleTopology mTopology;
			protected BattleTopology.PlayerRole mRole;
			protected MissionInfo mMissionInfo;
			private MapData mMapData;
			private Descriptions mDescriptions;
			private PlayerDataSet mPlayerHeroSet;
			private SummonersPowerDescriptions mSummonersPower;
			private AsyncBattle mBattle;
			/// <summary>
			/// Milliseconds since the Unix epoch at construction; used to compute the battle
			/// duration that is reported at the end.
			/// </summary>
			private long mCreateTime;
			private long mBattleId;


			protected IBattleEventListener mBattleEventListener;
			protected ILogicInfoPresenterProxy mLIP_Proxy;

			/// <summary>
			/// Order matters: mRole and mDescriptions must be set before getHeroSetForAsync,
			/// because that method and addRandomHero read both fields. All resources are loaded
			/// once, here.
			/// </summary>
			protected AsyncBattleNest(Shared.Meta.BattleType battleType, BattleTopology topology, IDLong<IClient> clientRoleId, MissionInfo missionInfo, PlayerData selectedHeroes,
				IBattleEventListener battleEventListener, ILogicInfoPresenterProxy lipProxy, long battleId)
			{
				mBattleId = battleId;
				mBattleType = battleType;
				mTopology = topology;
				mRole = mTopology.GetPlayerRole( clientRoleId );
				mMissionInfo = missionInfo;
				mBattleEventListener = battleEventListener;
				mLIP_Proxy = lipProxy;
				mDescriptions = LoadDescriptions( missionInfo.PathToUnitDescription );
				mMapData = ResourceSystem.Instance.LoadMapData( missionInfo.PathToMapData );
				mSummonersPower = ResourceSystem.LoadSummonersPowerData();

				mPlayerHeroSet = getHeroSetForAsync( selectedHeroes, mTopology, mDescriptions );

				mCreateTime = UnixTime.UnixTimeMsNow();
			} 

			/// <summary>
			/// No real loading takes place, so progress jumps from 0 to 100 once BeforeBattle is
			/// reached.
			/// </summary>
			public sealed override int GetLoadingProgress(BattleTopology.PlayerRole role)
			{
				return State >= TransportState.BeforeBattle ? 100 : 0;
			}

			public sealed override void UpdateLoadingProgress(int progress)
			{
			}
			public override Network.Client.INetworkStatDataProvider StatisticsProvider 
			{
				get { 
					return null;
				}
			}

			/// <summary>
			/// Always succeeds and only enters Connecting; the next Service call moves on to
			/// BeforeBattle.
			/// </summary>
			public override bool Connect(out string error)
			{
				State = TransportState.Connecting;
				error = "Success";

				return true;
			}

			public override NetworkQualitySimulationManager CreateQualitySimulationManager()
			{
				return null;
			}

			/// <summary>
			/// Ignored outside BeforeBattle. It builds the battle and sets the flag that the next
			/// Service call consumes to start it.
			/// </summary>
			public override void ReadyForBattle()
			{
				if (State != TransportState.BeforeBattle)
					return;

				mClientIsReady = true;

				mBattle = ConstructBattle( mMapData, mDescriptions, mSummonersPower, mPlayerHeroSet );
			}

			/// <summary>
			/// Each call advances the state by at most one step, so callers must keep calling
			/// Service every frame to move through the states.
			/// </summary>
			public override void Service()
			{
				switch (State)
				{
					case TransportState.Connecting:
						State = TransportState.BeforeBattle;
						OnPreparedForBattle( mTopology, mRole, mMissionInfo, mMapData, mDescriptions, mPlayerHeroSet, mSummonersPower );

						break;

					case TransportState.BeforeBattle:
						if (mClientIsReady)
						{
							State = TransportState.InBattle;

							OnBattleStarted( mBattle );

							// The flag is cleared so a later ReadyForBattle cannot reuse it. The
							// listener is notified after OnBattleStarted, with the topology, role,
							// arena and hero set.
							mClientIsReady = false;
							mBattleEventListener.OnPreparedForBattle( new BattleDescription(mTopology.ToProtocolModel(), mRole, mTopology.GetPlayerID( mRole ), mMissionInfo.ArenaID, mPlayerHeroSet, mBattleId) );
						}
						break;

					case TransportState.InBattle:
						// Polls the battle every call and finishes only once its logic reports
						// that it is done.
						if (mBattle.IsFinished)
						{
							State = TransportState.AfterBattle;

							StatisticsModel battleStats = mBattle.StatisticsSummary.SerializeSummary( true );
							// The duration passed in is now minus mCreateTime. Example: created at
							// 1000 ms and finished at 61000 ms gives 60000 ms.
							BattleResult c_BattleResult = BattleStatisticsParser.PrepareBattleResult(0L, mBattleType, mTopology, mBattle.StatisticsSummary, UnixTime.UnixTimeMsNow() - mCreateTime);

							OnBattleFinished( c_BattleResult );
							OnDisconnected("Battle logic finished", CloseReason.Normal);
						}
						break;
				}
			}

			/// <summary>
			/// The Disconnected check ensures a repeated Destroy does not fire OnDisconnected a
			/// second time.
			/// </summary>
			public override void Destroy()
			{
				if (State != TransportState.Disconnected)
				{
					State = TransportState.Disconnected;
					OnDisconnected("Manual destroy", CloseReason.Normal);
				}
			}

			/// <summary>
			/// When no player heroes are given, picks three distinct random heroes with no runes
			/// and summoner power id 1. The opponent always gets three random heroes from a fresh
			/// list, so they may repeat the player's heroes, each copying the runes and summoner
			/// power of the player hero at the same index.
			/// </summary>
			private PlayerDataSet getHeroSetForAsync( PlayerData playerHeroes, BattleTopology gameTopology, Descriptions descriptions )
			{
				PlayerDataSet _playerHeroesSet = new PlayerDataSet();
				Random rnd = new Random();
				if( playerHeroes == null )
				{
					playerHeroes = new PlayerData();
					List<short> _allHeroes = allHeroes(descriptions);
					short zeroId = 1;
					addRandomHero(playerHeroes, _allHeroes, rnd, null, zeroId, true);
					addRandomHero(playerHeroes, _allHeroes, rnd, null, zeroId, true);
					addRandomHero(playerHeroes, _allHeroes, rnd, null, zeroId, true);
					// From here on playerHeroes is the generated set, so the opponent mirrors
					// these heroes.
					_playerHeroesSet.Add(mRole, playerHeroes);		
				}
				else
					_playerHeroesSet.Add(mRole, playerHeroes);

				BattleTopology.PlayerRole _opponent = gameTopology.GetPlayerRole(BattleTopology.ASYNC_OPPONENT_ID );
				PlayerData _botHeroes = new PlayerData();
				List<short> _allBotHeroes = allHeroes(descriptions);

				addRandomHero(_botHeroes, _allBotHeroes, rnd, CopyHeroRunes(playerHeroes, 0), GetSummonersPower(playerHeroes, 0), false);
				addRandomHero(_botHeroes, _allBotHeroes, rnd, CopyHeroRunes(playerHeroes, 1), GetSummonersPower(playerHeroes, 1), false);
				addRandomHero(_botHeroes, _allBotHeroes, rnd, CopyHeroRunes(playerHeroes, 2), GetSummonersPower(playerHeroes, 2), false);	

				_playerHeroesSet.Add(_opponent, _botHeroes);

				return _playerHeroesSet;
			}

			/// <summary>
			/// Returns an independent copy, so the bot's runes are not tied to the player's array.
			/// Returns null when the index is past the end or the hero has no runes.
			/// </summary>
			private byte[] CopyHeroRunes(PlayerData heroes, int heroIndex)
			{
				if (heroIndex >= heroes.Heroes.Count)
					return null;
				
				byte[] runes = heroes.Heroes[heroIndex].Runes;
				if (runes == null)
					return null;

				var arr = new byte[runes.Length];
				System.Array.Copy( runes, 0, arr, 0, arr.Length );
				return arr;
			}

			/// <summary>
			/// An index outside the hero list falls back to summoner power id 1, for example for
			/// the third bot hero when the player brought only two.
			/// </summary>
			private short GetSummonersPower(PlayerData heroes, int heroIndex)
			{
				if (heroIndex < 0 || heroIndex >= heroes.Heroes.Count)
					return 1;

				return heroes.Heroes[heroIndex].SummonersPowerId;
			}

			/// <summary>
			/// Removes the chosen entry from availableHeroes, so repeated calls on one list always
			/// pick different heroes. The AI configuration is the practice bot config or the
			/// practice player config, chosen by team.
			/// </summary>
			private void addRandomHero(PlayerData heroes, List<short> availableHeroes, Random rnd, byte[] runes, short summonersPowerId, bool isPlayerTeam)
			{
				var _config = !isPlayerTeam ? AiConfiguration.PracticeBotsConfig() : AiConfiguration.PracticePlayerConfig();
		
				var heroIndex = rnd.Next(availableHeroes.Count);
				if (runes != null)
				{
					// Each copied rune value must be below the number of runes the chosen unit
					// defines. Example: a unit with 4 runes and copied values {1, 5} fails on 5 >=
					// 4, so the hero gets an empty rune array instead.
					for (int i = 0; i < runes.Length; i++)
					{
						if (mDescriptions.UnitDescriptions[availableHeroes[heroIndex]].UnitRunes.Runes.Count <= runes[i])
						{
							heroes.Heroes.Add( new PlayerHero( availableHeroes[heroIndex], 0, 1, new byte[0] { }, summonersPowerId, _config ) );
							availableHeroes.RemoveAt( heroIndex );
							return;
						}
					}
				}

				heroes.Heroes.Add( new PlayerHero( availableHeroes[heroIndex], 0, 1, runes, summonersPowerId, _config ) );

				
				availableHeroes.RemoveAt( heroIndex );
			}


			/// <summary>
			/// Collects the ids of every unit whose class type is Hero, in the order the
			/// description dictionary enumerates them.
			/// </summary>
			private List<short> allHeroes( Descriptions descriptions )
			{
				List<short> result = new List<short>();
				foreach (var item in descriptions.UnitDescriptions)
					if (item.Value.ClassType == UnitClassType.Hero)
						result.Add( item.Key );

				return result;
			}
			/// <summary>
			/// Called from ReadyForBattle to build the battle variant that matches the nest.
			/// </summary>
			protected abstract AsyncBattle ConstructBattle(MapData mapData, Descriptions descriptions, SummonersPowerDescriptions summonersPower, PlayerDataSet playerHeroesSet);
		}
		#endregion
	}


}
