/*
 * Server-side battle pieces that the trusted world uses. A unit parameter folds its active
 * contributions with a binary function. An event manager keeps one lazily created list per event
 * type. Logic-info objects raise a changed flag only when their name or geometry really differs,
 * and stub singletons accept the same calls and ignore them. A command processor applies queued
 * commands and reports each result to the battle monitor. A container holds server-only state, and
 * TrustedLogic wires shared and server repositories, transport callbacks and the battle script
 * together in its constructor.
 */
using DBG;
using System.Collections.Generic;
using BattleMonitor;
using System.Collections;
using System;
using System.Linq;
using static Shared.Battle.BattleTopology;
using Geom2d;
using Shared;
using XDebug;

namespace Shared.Battle
{
	public partial class Trusted : Shared.Battle.Common
	{
		protected partial class UnitParamEvaluator<T> : UnitParameter<T>
		{
			/// <summary>
			/// Binary combiner used as a left fold: the first argument is the running result and
			/// the second is the next active value.
			/// </summary>
			public delegate T Evaluator (T val1, T val2);

			/// <summary>
			/// Leaves the default value as default(T) and takes the use mode from the caller.
			/// </summary>
			public UnitParamEvaluator (SetValueDelegate setVal, Evaluator evaluator, ParamUseMode usingMode) : this (setVal, evaluator, default(T), usingMode)
			{
			}

			/// <summary>
			/// Takes an explicit default value and always uses ParamUseMode.FirstUse.
			/// </summary>
			public UnitParamEvaluator (SetValueDelegate setVal, Evaluator evaluator, T defVal) : this (setVal, evaluator, defVal, ParamUseMode.FirstUse)
			{
			}

			public UnitParamEvaluator (SetValueDelegate setVal, Evaluator evaluator, T defVal, ParamUseMode usingMode) : base (setVal, defVal, usingMode)
			{
				mEvaluator = evaluator;
			}

			/// <summary>
			/// Folds the non-suppressed entries of mValues in list order. For example, with an
			/// evaluator that adds and the entries 3 (suppressed), 5 and 2, retVal becomes 5 and
			/// then evaluator(5, 2) = 7. If the list is empty or every entry is suppressed, this
			/// method returns default(T); it does not return the default value passed to the
			/// constructor.
			/// </summary>
			protected override T Evaluate ()
			{
				T retVal = default(T);
				// Without an evaluator no folding is possible, so any stored values are ignored.
				if (mEvaluator == null) {
					return retVal;
				}
				int count = mValues.Count;
				bool firstOp = true;
				for (int i = 0; i < count; i++) {
					var val = mValues [i];
					// Suppressed contributions stay in the list but take no part in the result.
					if (val.Suppressed) {
						continue;
					}
					// The first active value seeds the result instead of being combined with
					// default(T). This matters for evaluators such as multiplication, where a zero
					// seed would wipe out the product.
					if (firstOp) {
						firstOp = false;
						retVal = val.Value;
						continue;
					}
					retVal = mEvaluator (retVal, val.Value);
				}
				return retVal;
			}
		}

		/// <summary>
		/// Non-generic base class, so that holders for different event types can share one
		/// dictionary and be cleared together.
		/// </summary>
		protected abstract class EventHolderBase
		{
			public abstract int Count { get; }

			protected EventHolderBase ()
			{
			}

			public abstract void Clear ();
		}

		/// <summary>
		/// Stores the events of one type in the order they were raised. The static Type is read
		/// once from a throwaway instance and serves as the dictionary key in EventManager.
		/// </summary>
		protected sealed class EventHolder<EventData> : EventHolderBase
			where EventData : class, IEvent, new ()
		{
			public static readonly TEventType Type = new EventData ().EventType;

			List<EventData> _evts = new List<EventData> ();

			public EventHolder ()
			{
			}

			public override int Count {
				// Number of events raised since the last Clear.
				get {
					return _evts.Count;
				}
			}

			public EventData Get (int id)
			{
				// An index outside the range yields null instead of throwing an exception.
				if (id >= 0 && id < _evts.Count) {
					return _evts [id];
				}
				return null;
			}

			public void Rise (EventData evt)
			{
				// Appends without checking for duplicates, so the same event object can be stored
				// more than once.
				_evts.Add (evt);
			}

			public override void Clear ()
			{
				// Empties the list; the holder itself stays registered in the manager.
				_evts.Clear ();
			}
		}

		/// <summary>
		/// Maps each event type to its holder and creates holders on first use, whether that use is
		/// a raise or a read.
		/// </summary>
		protected class EventManager
		{
			/// <summary>
			/// Keyed by the EventType of the event class. Each key is expected to belong to one
			/// event class only.
			/// </summary>
			Dictionary<TEventType, EventHolderBase> _evtHolders = new Dictionary<TEventType, EventHolderBase> ();

			public EventManager ()
			{
			}

			/// <summary>
			/// Creates and registers the holder if it is missing, so this method never returns
			/// null. If two event classes report the same EventType, the cast at the end throws
			/// InvalidCastException for the class that was registered second.
			/// </summary>
			EventHolder<EventData> GetEvents<EventData> () where EventData : class, IEvent, new ()
			{
				EventHolderBase rets = null;
				if (!_evtHolders.TryGetValue (EventHolder<EventData>.Type, out rets)) {
					rets = new EventHolder<EventData> ();
					_evtHolders.Add (EventHolder<EventData>.Type, rets);
				}
				return (EventHolder<EventData>)rets;
			}

			/// <summary>
			/// Appends the event to the holder for its type; the events are kept until Clear is
			/// called.
			/// </summary>
			public void Rise<EventData> (EventData evt) where EventData : class, IEvent, new ()
			{
				var holder = GetEvents<EventData> ();
				if (holder != null) {
					holder.Rise (evt);
				}
			}

			/// <summary>
			/// Clears every holder but keeps them in the dictionary, so later raises reuse them.
			/// </summary>
			public void Clear ()
			{
				foreach (var itr in _evtHolders) {
					itr.Value.Clear ();
				}
			}

			/// <summary>
			/// Lazy iterator. Reading events of a type that has never been raised creates an empty
			/// holder for it.
			/// </summary>
			public IEnumerable<EventData> Events<EventData> () where EventData : class, IEvent, new ()
			{
				var holder = GetEvents<EventData> ();
				if (holder == null) {
					yield return null;
				}
				int i = 0;
				// Count is read again on each step, so events raised while a caller is enumerating
				// are also yielded.
				while (i < holder.Count) {
					yield return holder.Get (i);
					++i;
				}
			}
		}

		/// <summary>
		/// Logic-info base that tracks two flags. IsAlive starts true and IsChanged starts false.
		/// Setters raise IsChanged only when a value really differs, and the flag stays set until a
		/// consumer calls ClearChanged.
		/// </summary>
		protected class TrustedLogicInfoData : Shared.Battle.Common.LogicInfo, ITrustedLogicInfo, ITrustedLogicInfoUpdate
		{
			protected TrustedLogicInfoData (LogicInfoType infoType) : base (infoType)
			{
				// Both constructors run the same initialisation, so every instance starts alive
				// and unchanged.
				Init ();
			}

			protected TrustedLogicInfoData (LogicInfoType infoType, IDSource<ILogicInfo> idSource, ID<ILogicInfo> ownerId) : base (infoType, idSource, ownerId)
			{
				Init ();
			}

            public bool IsAlive { get; protected set; }

            public bool IsChanged { get; protected set; }

			void Init ()
			{
				IsAlive = true;
				IsChanged = false;
			}

			/// <summary>
			/// Called by the consumer after it has picked up the changes; a later real change sets
			/// the flag again.
			/// </summary>
			public void ClearChanged ()
			{
				IsChanged = false;
			}

			/// <summary>
			/// Only clears IsAlive; removing the object is left to whoever checks the flag.
			/// </summary>
			public void ReadyToDie ()
			{
				IsAlive = false;
			}

			/// <summary>
			/// Comparing first keeps IsChanged false when the same name is set again.
			/// </summary>
			protected void SetNameInternal (string name)
			{
				if (Name != name) {
					Name = name;
					IsChanged = true;
				}
			}

			/// <summary>
			/// Returns the object itself as its own data snapshot.
			/// </summary>
			public virtual Shared.Battle.ILogicInfo GetData ()
			{
				return this;
			}
		}

		protected class TrustedLogicInfo : TrustedLogicInfoData
		{
			protected TrustedLogicInfo (LogicInfoType infoType, IDSource<ILogicInfo> idSource, ID<ILogicInfo> ownerId) : base (infoType, idSource, ownerId)
			{
			}
		}

		/// <summary>
		/// No-op geometry. UpdateOrigin and SetContext ignore their arguments, so Center and
		/// Direction keep their default values and the name is never changed.
		/// </summary>
		protected abstract class TrustedLogicGeometryStub : TrustedLogicInfoData, ITrustedLogicGeometry
		{
			protected TrustedLogicGeometryStub (LogicInfoType infoType) : base (infoType)
			{
			}

			protected TrustedLogicGeometryStub (LogicInfoType infoType, IDSource<ILogicInfo> idSource, ID<ILogicInfo> ownerId) : base (infoType, idSource, ownerId)
			{
			}

			public Geom2d.Vector Center { get; protected set; }

			public Geom2d.Vector Direction { get; protected set; }

			public void UpdateOrigin (Geom2d.Vector center, Geom2d.Vector direction)
			{ }

			public void SetContext (FatAlgorithmContext context)
			{ }
		}

		/// <summary>
		/// Real geometry info. The origin and the name change the state, and IsChanged is raised
		/// only on a real difference.
		/// </summary>
		protected class TrustedLogicGeometry : TrustedLogicInfoData, ITrustedLogicGeometry
		{
			protected TrustedLogicGeometry (LogicInfoType infoType, IDSource<ILogicInfo> idSource, ID<ILogicInfo> ownerId) : base (infoType, idSource, ownerId)
			{
			}

			public Geom2d.Vector Center { get; protected set; }

			public Geom2d.Vector Direction { get; protected set; }

			/// <summary>
			/// Builds the name from the root context's owner and the direct owner. For example, a
			/// root owner "A" and an owner "B" give "A: B".
			/// </summary>
			public void SetContext (FatAlgorithmContext context)
			{
				string fullName = string.Format ("{0}: {1}", context.Root ().Owner.Name, context.Owner.Name);
				SetNameInternal (fullName);
			}

			/// <summary>
			/// Center and Direction are compared separately, and a change in either one raises
			/// IsChanged. An unchanged origin leaves an earlier flag as it was.
			/// </summary>
			public void UpdateOrigin (Geom2d.Vector center, Geom2d.Vector direction)
			{
				if (Center != center) {
					Center = center;
					IsChanged = true;
				}
				if (Direction != direction) {
					Direction = direction;
					IsChanged = true;
				}
			}
		}

		/// <summary>
		/// Shared singleton for rectangle geometry. The private constructor means Instance is the
		/// only object of this class.
		/// </summary>
		protected class TrustedRectStub : TrustedLogicGeometryStub, ITrustedRectLogicGeometry
		{
			public static TrustedRectStub Instance = new TrustedRectStub ();

            public Geom2d.Quad Quad { get; protected set; }

			TrustedRectStub () : base (LogicInfoType.RectGeometry)
			{
			}

			/// <summary>
			/// Ignores the quad, so Quad stays at its default value.
			/// </summary>
			public void Update (Quad quad)
			{ }
		}

		protected class TrustedRectLogic : TrustedLogicGeometry, ITrustedRectLogicGeometry
		{
            public Geom2d.Quad Quad { get; protected set; }

			public TrustedRectLogic (IDSource<ILogicInfo> idSource, ID<ILogicInfo> ownerId) : base (LogicInfoType.RectGeometry, idSource, ownerId)
			{
			}

			/// <summary>
			/// Uses the static Quad.Equals on the old and new values, so an unchanged quad does not
			/// raise IsChanged.
			/// </summary>
			public void Update (Quad quad)
			{
				if (!Quad.Equals (Quad, quad)) {
					Quad = quad;
					IsChanged = true;
				}
			}
		}

		/// <summary>
		/// Shared singleton for circle geometry, built the same way as the rectangle stub.
		/// </summary>
		protected class TrustedCircleStub : TrustedLogicGeometryStub, ITrustedCircleLogicGeometry
		{
			public static TrustedCircleStub Instance = new TrustedCircleStub ();

			public Geom2d.Circle Circle { get; protected set; }

			TrustedCircleStub () : base (LogicInfoType.CircleGeometry)
			{
			}

			/// <summary>
			/// Ignores the circle, so Circle stays at its default value.
			/// </summary>
			public void Update (Circle circle)
			{ }
		}

		protected class TrustedCircleLogic : TrustedLogicGeometry, ITrustedCircleLogicGeometry
		{
			public Geom2d.Circle Circle { get; protected set; }

			public TrustedCircleLogic (IDSource<ILogicInfo> idSource, ID<ILogicInfo> ownerId) : base (LogicInfoType.CircleGeometry, idSource, ownerId)
			{
			}

			/// <summary>
			/// Marks a change only when the static Circle.Equals reports a difference.
			/// </summary>
			public void Update (Circle circle)
			{
				if (!Circle.Equals (Circle, circle)) {
					Circle = circle;
					IsChanged = true;
				}
			}
		}

		/// <summary>
		/// Shared singleton for circle-sector geometry.
		/// </summary>
		protected class TrustedCircleSectorStub : TrustedLogicGeometryStub, ITrustedCircleSectorLogicGeometry
		{
			public static TrustedCircleSectorStub Instance = new TrustedCircleSectorStub ();

			public Geom2d.CircleSector Sector { get; protected set; }

			TrustedCircleSectorStub () : base (LogicInfoType.CircleSectorGeometry)
			{
			}

			/// <summary>
			/// Ignores the sector, so Sector stays at its default value.
			/// </summary>
			public void Update (CircleSector sector)
			{ }
		}

		protected class TrustedCircleSectorLogic : TrustedLogicGeometry, ITrustedCircleSectorLogicGeometry
		{
			public Geom2d.CircleSector Sector { get; protected set; }

			public TrustedCircleSectorLogic (IDSource<ILogicInfo> idSource, ID<ILogicInfo> ownerId) : base (LogicInfoType.CircleSectorGeometry, idSource, ownerId)
			{
			}

			/// <summary>
			/// Marks a change only when the static CircleSector.Equals reports a difference.
			/// </summary>
			public void Update (CircleSector sector)
			{
				if (!CircleSector.Equals (Sector, sector)) {
					Sector = sector;
					IsChanged = true;
				}
			}
		}

		/// <summary>
		/// Turns the queued client commands into trusted commands and applies them to the world.
		/// </summary>
		protected class Implementator
		{
			public Implementator ()
			{ }

			public void Process (ITrustedWorldController world, Shared.Battle.Common.ICommandSet commands)
			{
				// Each command from PopAll is converted into a server-side command before it is
				// applied.
				foreach (var itr in commands.PopAll()) {
					var trustedCmd = ServerSideCommands.GetTrustedCommand (world, itr);
					// The assert only reports a null command; the following check skips it so the
					// loop goes on with the next command.
					Diagnostics.Assert (trustedCmd != null, "Command is null");
					if (trustedCmd != null) {
						// The result of Apply is passed on unchanged to the monitor report.
						var applyRet = trustedCmd.Apply (world);
						// This cast requires the world controller to implement IServerWorld as
						// well; otherwise it throws InvalidCastException.
						var serverWorld = (IServerWorld)world;
						// Reports the target, the command type, and the start and length of the
						// period in milliseconds, but only when the monitor is valid.
						if (serverWorld.BattleMonitor.IsValid) {
							serverWorld.BattleMonitor.UnitCommand (trustedCmd.Target.SerializeTo (), trustedCmd.Type.ToString (),
								trustedCmd.Period.Start.MilliSeconds, trustedCmd.Period.Length.MilliSeconds, applyRet);
						}
					}
				}
			}
		}

		/// <summary>
		/// Server-only battle state. The lists and tables start empty, and the repositories and
		/// selectors are built in the constructor.
		/// </summary>
		protected class ServerOnlyData
		{
			public List<IUnitSpawner> mSpawners = new List<IUnitSpawner> ();
			public List<Ability> mAbilities = new List<Ability> ();
			public List<TDispatch> mTDispatches = new List<TDispatch> ();
			public List<FDispatch> mFDispatches = new List<FDispatch> ();
			public List<BaseStatus> mStatuses = new List<BaseStatus> ();
			public TriggerSet mGlobalTriggers = new TriggerSet ();
			public TriggerDebugSet mDebugTriggers = new TriggerDebugSet ();
			public ClientDB mClients;
			public IUnitRepository mUnits;
			public IDispatchRepository mDispatches;
			public BaseCircleObjectSet<IUnitImpl> mUnitGeometrySelector;
			public IObjectSelector<Shared.Battle.IUnit> mBaseSelector;
			public IObjectSelector<IUnitImpl> mSelector;
			public GeometryManager<IUnitImpl> mGeometryManager;
			public List<AbstractCheatCode> mCheatCodes = new List<AbstractCheatCode> ();
			public Implementator mImplementator = new Implementator ();
			public BattleScript mBattleScript;
			public EventManager mEventManager = new EventManager ();
			public Statistics.StatisticsEventManager mStatEvents;
			public IFogOfWar mFogOfWar;
			public ImmutableRulesTable mImmutableRules = new ImmutableRulesTable ();
			/// <summary>
			/// These counters start at 0. The GenNewId methods pre-increment them, so the first id
			/// of each kind is 1.
			/// </summary>
			public int mIdForNextEntity;
			public int mIdForNextTrigger;
			public int mIdForNextAlgorithm;
			public int mIdForNextVisualObject;

			public HealthRegenerationSystem mHealthRegenerationSystem;
            public GUIDebugSendMessageConsumer SendMessageConsumer;
            public Sender mXDebug;
			public AiTrusted.ITrustedResources aiResources;

			/// <summary>
			/// Order matters here: the unit and dispatch repositories are built first, because the
			/// selectors and the geometry manager are created over them.
			/// </summary>
			public ServerOnlyData (BattleScript battleScript, 
			                       Shared.Battle.Common.IUnitRepositorySource baseUnits, 
			                       Shared.Battle.Common.IDispatchRepositorySource baseDispatches, 
			                       IServerWorld world, 
			                       EntityDomainImpl.IUnitEventNotifier unitEventNotifier, 
			                       IBattleServerMonitor monitor,
			                       MapData.FogOfWarType fogOfWarType)
			{
				mBattleScript = battleScript;
				mStatEvents = new Statistics.StatisticsEventManager (world);
				mClients = new ClientDB (world, battleScript.Topology, monitor);
				mUnits = EntityDomainImpl.ConstructUnitRepository (world, unitEventNotifier, baseUnits);
				mDispatches = EntityDomainImpl.ConstructDispatchRepository (world, baseDispatches);
				mBaseSelector = new ObjectSelector<Shared.Battle.IUnit> (mUnits.Interfaces);
				mSelector = new ObjectSelector<IUnitImpl> (mUnits);
				mGeometryManager = new GeometryManager<IUnitImpl> (mUnits.Interfaces, mDispatches.Interfaces);
				// BrushOnly maps use the fog of war without a distance check; every other type
				// uses the standard FogOfWar.
				mFogOfWar = (fogOfWarType == MapData.FogOfWarType.BrushOnly) ? new FogOfWarNoDistanceCheck() : (IFogOfWar)new FogOfWar();
				mHealthRegenerationSystem = new HealthRegenerationSystem ();
				mXDebug = new Sender ();

                // Registers a debug message consumer with the sender, so messages from mXDebug
                // reach the GUI debug channel.
                SendMessageConsumer = new GUIDebugSendMessageConsumer(world);
                mXDebug.AddConsumer(SendMessageConsumer);
			}

			/// <summary>
			/// Empties only the spawner, ability, dispatch, status and cheat-code lists.
			/// Repositories, triggers, clients and id counters are left untouched.
			/// </summary>
			public void Cleanup ()
			{
				mSpawners.Clear ();
				mAbilities.Clear ();
				mTDispatches.Clear ();
				mFDispatches.Clear ();
				mStatuses.Clear ();
				mCheatCodes.Clear ();
			}
		}

		protected partial class TrustedLogic : Shared.Battle.Common.ITrustedLogic,
		                                       Shared.Battle.Common.IDynamicData,
		                                       Shared.Battle.Common.IWorld,
		                                       IDSource<IEntity>,
		                                       IDSource<ITrigger>,
		                                       IDSource<Algorithm>,
		                                       IDSource<IVisualObject>,
		                                       IServerWorldProvider,
		                                       EntityDomainImpl.IUnitEventNotifier,
		                                       IServerWorld,
		                                       IDebugEventSupport,
		                                       ITrustedWorldController,
		                                       IWorldView
		{
			ResourceRequirements mResourceRequirements = new ResourceRequirements ();
			SharedData mSharedData;
			ServerOnlyData mServerData;
			ITrustedSideTransport mTransport;
			IBattleServerMonitor mMonitor;
			Shared.Battle.Common.Descriptions mDescriptions;
			MissionConstants mMissionConstants;
			Shared.Battle.Common.SummonersPowerDescriptions mSummonersPower;
			PlayerDataSet mHeroes;
			Shared.Battle.Common.ResourcesUsageCollector mResourcesUsageCollector;
			DeltaTime mBattleFinishDelayTime;
			ITrustedLogicInformer mLogicInformer;

			/// <summary>
			/// Per-client connection flag; it is not used in the code shown here.
			/// </summary>
			bool isFirftPlayerConnected;

			/// <summary>
			/// AI pause state kept per player role.
			/// </summary>
			readonly Dictionary<PlayerRole, bool> aiPaused = new Dictionary<PlayerRole, bool>();

			static AbilsSelector gt;

			/// <summary>
			/// Wiring order: the shared data gets the world, then its repositories get the
			/// handlers. ServerOnlyData builds its repositories over the shared ones, and its
			/// client database must exist before OnActiveHeroChanged is subscribed. The environment
			/// role is connected at Time.Zero before the battle script initialises, and the AI
			/// resources are built last because they need both data sets.
			/// </summary>
			public TrustedLogic (
				SharedData sharedData,
				BattleScript battleScript,
				ITrustedSideTransport transport,
				MapData mapData,
				Shared.Battle.Common.Descriptions descriptions,
				IBattleServerMonitor monitor,
				IEnumerable<AiTemplateDescData> templateDescriptions,
				PlayerDataSet playersData,
				Shared.Battle.Common.SummonersPowerDescriptions summonersPower,
				ILogicInfoPresenterProxy lipProxy)
			{
				mMonitor = monitor;
				mDescriptions = descriptions;
				mMissionConstants = mapData.MissionConstants;
				mSummonersPower = summonersPower;
				mHeroes = playersData;
				mResourcesUsageCollector = new ResourcesUsageCollector (
					new DescriptionsWrapper (descriptions)
			                                                        );
				mSharedData = sharedData;
				mSharedData.SetWorld (this);
				mSharedData.mUnits.OnAdded += OnAddUnit;
				mSharedData.mUnits.OnBeforeRemove += OnBeforeRemoveUnit;
				mSharedData.mDispatches.OnAdded += OnAddDispatch;
				mSharedData.mDispatches.OnBeforeRemove += OnBeforeRemoveDispatch;
				mServerData = new ServerOnlyData (battleScript, mSharedData.mUnits, mSharedData.mDispatches, this, this, mMonitor, mapData.FogOfWar);
				mServerData.mClients.OnActiveHeroChanged += OnActiveHeroChanged;
				mServerData.mUnits.OnAdded += OnAddUnitImpl;
				mServerData.mUnits.OnBeforeRemove += OnRemovingUnitImpl;
				mServerData.mDispatches.OnAdded += OnAddDispatchImpl;
				mServerData.mDispatches.OnBeforeRemove += OnRemovingDispatchImpl;

				mTransport = transport;
				// Without a presenter proxy, logic info is sent to a stub collector instead of a
				// real one.
				if (lipProxy != null) {
					mLogicInformer = new TrustedLogicInfoCollector (lipProxy);
				}
				else {
					mLogicInformer = new LogicInfoCollectorStub ();
				}

				mTransport.OnConnect += OnConnect;
				mTransport.OnDisconnect += OnDisconnect;
				mServerData.mClients.Connect (mServerData.mBattleScript.Topology.GetEnviromentRole (), Time.Zero);

				battleScript.Init (this, mapData, playersData);
				// Fixed delay of 15 seconds before the battle finishes.
				mBattleFinishDelayTime = DeltaTime.FromSeconds (15d);

				mServerData.aiResources = AiTrusted.BuildStaticResources (mTransport.IsSharedTransport, this, mapData, mSharedData, mServerData, templateDescriptions);
			}

			#region EntityDomainImpl.IUnitEventNotifier

			void EntityDomainImpl.IUnitEventNotifier.OnCreated (IUnitImpl unit)
			{}

			/// <summary>
			/// On death, the unit's abilities are completed, all of its statuses are cancelled, and
			/// the owning client is informed.
			/// </summary>
			void EntityDomainImpl.IUnitEventNotifier.OnDie (IUnitImpl unit, bool byTimer)
			{
				CompleteAbilitiesByDeath (unit.Id, byTimer);
				unit.LogicSet.CancelAllStatuses (true);

				// A role may have no client, and then no notification is sent.
				var client = mServerData.mClients.Find (unit.Role);
				if (client != null) {
					client.ControllableHeroes.InformAboutDeath (unit);
				}
			}

			void EntityDomainImpl.IUnitEventNotifier.OnRevived (IUnitImpl unit)
			{
				// Revival informs only the owning client, if one exists; abilities and statuses
				// are not touched here.
				var client = mServerData.mClients.Find (unit.Role);
				if (client != null) {
					client.ControllableHeroes.InformAboutRevive (unit);
				}
			}

			#endregion
			
			#region IWorldView

			ID<LogicTick> IWorldView.TickId {
				get {
					return mSharedData.mTickId;
				}
			}

			TimeSpan IWorldView.TickSpan {
				get {
					return mSharedData.mTickTime;
				}
			}

			Time IWorldView.TickStart {
				get {
					return mSharedData.mTickTime.Start;
				}
			}

			Time IWorldView.TickEnd {
				get {
					return mSharedData.mTickTime.End;
				}
			}

			/// <summary>
			/// Server time is reported as the end of the current tick, the same value as TickEnd.
			/// </summary>
			Time IWorldView.ServerTime {
				get {
					return mSharedData.mTickTime.End;
				}
			}

			Shared.Battle.Common.Descriptions IWorldView.Descriptions {
				get {
					return mDescriptions;
				}
			}

			Shared.Battle.Common.ISummonersPowerDescriptions IWorldView.SummonersPower {
				get {
					return mSummonersPower;
				}
			}

			IDashboard IWorldView.Dashboard {
				get {
					return mSharedData.mDashboard;
				}
			}

			Shared.Battle.IUnit IWorldView.FindUnit (ID<IEntity> id)
			{
				return mServerData.mUnits.Find (id);
			}

			Shared.Battle.IDispatch IWorldView.FindDispatch (ID<IEntity> id)
			{
				return mServerData.mDispatches.Find (id);
			}

			Shared.Battle.Common.UnitRespawnTimes IWorldView.RespawnTimes {
				get {
					return mSharedData.RespawnTimes;
				}
			}

			#endregion

			#region Shared.Battle.Common.IWorld

			System.Random Common.IWorld.Random {
				get {
					return mSharedData.mRandom;
				}
			}

			Shared.Battle.Common.ICommandSet Shared.Battle.Common.IWorld.CommandSet {
				get {
					return mSharedData.mCommandQueue;
				}
			}

			BattleTopology Shared.Battle.Common.IWorld.Topology {
				get {
					return mServerData.mBattleScript.Topology;
				}
			}

			Shared.Battle.Common.IObjectSelector<Shared.Battle.IUnit> Shared.Battle.Common.IWorld.BaseSelector {
				get {
					return mServerData.mBaseSelector;
				}
			}

			Shared.Battle.Common.IStatisticsSummary Shared.Battle.Common.IWorld.StatSummary {
				get {
					return mSharedData.mStatSummary;
				}
			}

			IGeometryManager Shared.Battle.Common.IWorld.GeometryManager {
				get {
					return mServerData.mGeometryManager;
				}
			}

			Shared.Battle.Common.IMovement Shared.Battle.Common.IWorld.Movement {
				get {
					return mSharedData.Movement;
				}
			}

			Shared.Battle.Common.Ai.IResources Shared.Battle.Common.IWorld.AiResources {
				get {
					return mServerData.aiResources;
				}
			}
			#endregion

			#region IDSource

			/// <summary>
			/// Each kind of id has its own counter, so an entity and a trigger can have the same
			/// number.
			/// </summary>
			int IDSource<IEntity>.GenNewId ()
			{
				return ++mServerData.mIdForNextEntity;
			}

			int IDSource<ITrigger>.GenNewId ()
			{
				return ++mServerData.mIdForNextTrigger;
			}

			int IDSource<Algorithm>.GenNewId ()
			{
				return ++mServerData.mIdForNextAlgorithm;
			}

			int IDSource<IVisualObject>.GenNewId ()
			{
				return ++mServerData.mIdForNextVisualObject;
			}

			#endregion

			#region Trusted.IServerWorldProvider

			IServerWorld IServerWorldProvider.World { get { return this; } }

			IBattleServerMonitor IServerWorld.BattleMonitor {
				get {
					return mMonitor;
				}
			}

			ResourcesUsageCollector IServerWorld.ResourcesUsageCollector {
				get {
					return mResourcesUsageCollector;
				}
			}

			/// <summary>
			/// Returns null when the owner is missing or dead, or when the owner does not accept
			/// the effect. The rotation is the angle of the vector from the owner to the caster, in
			/// degrees. It stays 0 when there is no caster or when both are at nearly the same
			/// position.
			/// </summary>
			FxObject IServerWorld.CreateFxObject (string castByAbility, ResourceID effectId, ID<IEntity> ownerId, ID<IEntity> casterId, DeltaTime lifeTime, bool externalControlled)
			{
				var owner = Provider.FindUnit (ownerId);
				if (owner != null
				    && owner.IsAlive) {
					float rotationAngle = 0.0f;
					IUnitImpl caster = null;

					var data = Shared.Battle.Common.ResourceFactory.Instance.Build<
						           Shared.Battle.Common.FxObjectResData> (effectId);
					// Looks up the caster and returns the resource-usage reference for the effect
					// prefab, both in one call.
					ResourcesUsageCollector.IResourceRef useRef = GetResourceRef (castByAbility, casterId, data.PrefabId, ref caster);
					if (caster != null) {
						var dir = caster.Position - owner.Position;
						// A near-zero direction has no meaningful angle, so the rotation keeps its
						// default of 0.
						if (!dir.NearZero ()) {
							rotationAngle = dir.ToDegreesAngle;
						}
					}

					var fxEffect = new FxObject (this,
						               new ID<IVisualObject> (this),
						                            ownerId,
						                            effectId,
						                            externalControlled,
						                            rotationAngle,
						                            lifeTime,
						                            useRef
					               );

					// The effect is returned only if the owner accepted it; otherwise the method
					// falls through to null.
					if (owner.AddEffect (fxEffect)) {
						return fxEffect;
					}
				}

				return null;
			}

			/// <summary>
			/// Same owner checks and null results as CreateFxObject, but without any rotation. The
			/// count and maxCount values are passed through to the UI object.
			/// </summary>
			UIObject IServerWorld.CreateUIObject ( string castByAbility, ID<IEntity> ownerId , ID<IEntity> casterId, Shared.Battle.Common.IUIActionData effectData, Time ttl, byte count,  byte maxCount)
			{
				var owner = Provider.FindUnit (ownerId);
				if (owner != null && owner.IsAlive) {
					IUnitImpl caster = null;
					var data = Shared.Battle.Common.ResourceFactory.Instance.Build<Shared.Battle.Common.UIObjectResData> (effectData.EffectId);
					ResourcesUsageCollector.IResourceRef useRef = GetResourceRef (castByAbility, casterId, data.EffectId, ref caster);
                    var uiEffect = new UIObject (this,
                                                        new ID<IVisualObject> (this),
                                                        ownerId,
                                                         useRef, 
                                                        effectData,
                                                         ttl,
						                                count,
						                                maxCount);

					if (owner.AddEffect (uiEffect)) {
						return uiEffect;
					}
				}

				return null;
			}


			/// <summary>
			/// Builds static and dynamic dispatch data from the effect and the trajectory, and
			/// hands them to the dispatch repository.
			/// </summary>
			IDispatchImpl IServerWorld.CreateDispatchObject (IUnitImpl caster, string castByAbility, ResourceID effectId, Trajectory trajectory)
			{
				var dispatchData = new NewDispatchDataProvider (effectId, trajectory);
				return mServerData.mDispatches.Construct (dispatchData.DispatchSData, dispatchData.DispatchDData, trajectory, caster, castByAbility);              
			}

			void IServerWorld.AddSpawner (IUnitSpawner spawner)
			{
				// Null spawners are ignored and never stored.
				if (spawner != null) {
					mServerData.mSpawners.Add (spawner);
				}
			}

			/// <summary>
			/// Returns the first spawner of the requested type that is not dead and has the
			/// matching id. Dead spawners are skipped even when their id matches.
			/// </summary>
			TSpawner IServerWorld.FindSpawner<TSpawner> (ID<SpawnPointData> id)
			{
				var spawners = mServerData.mSpawners;
				for (int i = 0; i < spawners.Count; i++) {
					var spawner = spawners [i] as TSpawner;
					if (spawner != null && !spawner.IsDead && spawner.Id == id) {
						return spawner;
					}
				}

				return null;
			}

			/// <summary>
			/// Lazy iterator over the live list. Unlike FindSpawner, it also yields dead spawners.
			/// </summary>
			IEnumerable<TSpawner> IServerWorld.Spawners<TSpawner> ()
			{
				var spawners = mServerData.mSpawners;
				for (int i = 0; i < spawners.Count; i++) {
					var spawner = spawners [i] as TSpawner;
					if (spawner != null) {
						yield return spawner;
					}
				}
			}

			void IServerWorld.SetStrategy (IUnitImpl unit, Shared.Battle.Common.IStrategy strategy)
			{
				if (unit != null) {
					SetStrategy (unit, strategy);
				}
			}

			/// <summary>
			/// Creep, tower, template and AI-normal strategies come from the AI resources; every
			/// other type goes to Factory.CreateStrategy. A null unit is ignored.
			/// </summary>
			void IServerWorld.SetStrategy (Shared.Battle.Common.StrategyType StrategyType, int strategyTemplateId, AiConfiguration aiConfig, BattleTopology.PlayerRole owner, IUnitImpl unit)
			{
				if (unit != null) {
					Shared.Battle.Common.IStrategy strategy;
					switch (StrategyType) {
					case Shared.Battle.Common.StrategyType.Creep:
						strategy = mServerData.aiResources.BuildCreepStrategy (owner, unit);
						break;
					case Shared.Battle.Common.StrategyType.Tower:
						strategy = mServerData.aiResources.BuildTowerStrategy (owner, unit);
						break;
					case Shared.Battle.Common.StrategyType.TemplateStrategyPveCompany:
						strategy = mServerData.aiResources.BuildStrategyTemplatePveCompany (owner, unit, Provider);
						break;
					case Shared.Battle.Common.StrategyType.AiStrategyNormal:
						strategy = mServerData.aiResources.BuildStrategyAiNormal (owner, unit, aiConfig);
						break;
					case Shared.Battle.Common.StrategyType.TemplateStrategy:
						strategy = mServerData.aiResources.BuildTemplateStrategy (strategyTemplateId, owner, unit);
						break;
					default:
						strategy = Factory.CreateStrategy (StrategyType, owner, unit);
						break;
					}
					SetStrategy (unit, strategy);
				}
			}

			IClientDB IServerWorld.ClientDB {
				get {
					return mServerData.mClients;
				}
			}

			EventManager IServerWorld.EventManager {
				get {
					return mServerData.mEventManager;
				}
			}

			ImmutableRulesTable IServerWorld.ImmutableRules {
				get {
					return mServerData.mImmutableRules;
				}
			}

			/// <summary>
			/// The ability is stored only if it is not null and its Start returns true. Start is
			/// never called on a null ability.
			/// </summary>
			bool IServerWorld.AddAbility (Ability ability)
			{
				if (ability != null && ability.Start ()) {
					mServerData.mAbilities.Add (ability);
					return true;
				}
				return false;
			}

			#endregion
		}
	}
}
