/*
 * Runs the client side of a networked battle. SyncBattleNest walks a network session through its
 * protocol states, and on StartBattle it creates an UntrustedSideTransport and a SyncClient, whose
 * UntrustedLogic holds the client's view of units and dispatches. Server ticks queued in the
 * transport are drained by SyncFromServer. Each raw message there is wrapped through the
 * ModelFactory constructors registered by ExtendProtoModels and processed against UntrustedLogic:
 * it creates entities, feeds update chunks, syncs time or fires blueprints for the UI. Each tick,
 * ProcessStrategies lets every unit's strategy component push commands into the shared queue, with
 * HumanInput and its MicroAI state machine turning the local hero's joystick and attack events
 * into MoveTo and TryCastAbility commands. SendCommands then ships the queue back through the
 * transport, while between ticks PrepareInterpolation moves each entity's view time so positions
 * are sampled inside the chunk being applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Client.Battle;
using Client.Visual;
using Shared.BinarySerializer;
using Shared;
using Shared.Pool;
using Shared.Protocol;
using Shared.Battle;
using BattleMonitor;
using Network.Client;
using Network.Core;
using Geom2d;
using UISystem;

namespace Client.Battle
{
	/// <summary>
	/// Container for the client battle types, all nested here as protected members; its static
	/// helpers convert between joystick buttons and ability slots, build the logic and the network
	/// nest, and register message wrappers.
	/// </summary>
	public class Untrusted : Shared.Battle.Common
	{
		/// <summary>
		/// Maps an ability slot to the joystick button that drives it; any slot type or id outside
		/// the handled cases gives NONE.
		/// </summary>
		public static JoystickButtonType GetButtonType(AbilitySlotType slotType, int slotId)
		{
			JoystickButtonType butonType = JoystickButtonType.NONE;

			if (slotType == AbilitySlotType.Active)
			{
				// Only Active ids 0 to 3 map, and the id is cast straight to the enum, so Active
				// slot n becomes the button whose numeric value is n; GetSlot reverses this cast.
				if (slotId >= 0 && slotId <= 3)
				{
					butonType = (JoystickButtonType)slotId;
				}
			}
			else if (slotType == AbilitySlotType.SummonersPower)
			{
				// Only slot 0 of SummonersPower has a button, SPECIAL; other ids of that type fall
				// through to NONE.
				if (slotId == 0)
				{
					butonType = JoystickButtonType.SPECIAL;
				}
			}

			return butonType;
		}

		/// <summary>
		/// Reverse of GetButtonType: NONE gives Invalid with slotTypeId left at -1, SPECIAL gives
		/// SummonersPower slot 0, and every other button becomes an Active slot whose id is the
		/// button's numeric value, with no range check.
		/// </summary>
		public static AbilitySlotType GetSlot(JoystickButtonType buttonType, out int slotTypeId)
		{
			slotTypeId = -1;
			if (buttonType == JoystickButtonType.NONE)
			{
				return AbilitySlotType.Invalid;
			}
			else if (buttonType == JoystickButtonType.SPECIAL)
			{
				slotTypeId = 0;
				return AbilitySlotType.SummonersPower;
			}
			else
			{
				slotTypeId = (int)buttonType;
				return AbilitySlotType.Active;
			}
		}

		/// <summary>
		/// The arguments are narrowed with "as" to SharedData, Predictor and
		/// IUntrustedSideTransport, so an argument of any other implementation reaches the
		/// UntrustedLogic constructor as null.
		/// </summary>
		public static Shared.Battle.Common.IUntrustedLogic ConstructUntrustedLogic(Shared.Battle.BattleTopology.PlayerRole role, IBattleEventListener battleEvetnListener, Shared.Battle.Common.ISharedDataHandler sharedData, Shared.Battle.Common.IPredictorHandler predictor, Shared.Battle.Common.IUntrustedSideTransportHandler transport, BattleMonitor.IBattleClientMonitor monitor, Shared.Battle.Common.Descriptions descriptions, Shared.Battle.Common.SummonersPowerDescriptions summonersPower, MissionConstants missionConstants)
		{
			return new Untrusted.UntrustedLogic(role, battleEvetnListener, sharedData as SharedData, predictor as Predictor, transport as IUntrustedSideTransport, monitor, descriptions, summonersPower, missionConstants);
		}

		/// <summary>
		/// The parameter order differs from the SyncBattleNest constructor, which takes the player
		/// id after the secret key.
		/// </summary>
		public static BattleNest CreateSyncBattleNest(Shared.IDLong<IClient> playerID, string serverAddr, string appName, string secretKey, IBattleEventListener battleEventListener, ILogicInfoPresenterProxy lipProxy)
		{
			return new Untrusted.SyncBattleNest(serverAddr, appName, secretKey, playerID, battleEventListener, lipProxy);
		}

		/// <summary>
		/// Registers a pooled wrapper for each shared protocol type, pairing it with the client
		/// class that processes it; OnReceiveEvent looks these up by the runtime type of a raw
		/// message, so a type missing here is logged as unprocessed.
		/// </summary>
		public static void ExtendProtoModels()
		{
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.SyncTimeMessage, SyncTimeMessage>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.StatisticsMessage, StatisticsMessage>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.HPChange, Blueprints.HPChange>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.TryCastResult, Blueprints.TryCastResult>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.KillUnit, Blueprints.KillUnit>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.TowerPing, Blueprints.TowerPing>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.StartSpawnMinions, Blueprints.StartSpawnMinions>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.MoveCameraToPoint, Blueprints.MoveCameraToPoint>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.ReturnCameraToPlayer, Blueprints.ReturnCameraToPlayer>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.EndBattle, Blueprints.EndBattle>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.PlayerPing, Blueprints.PlayerPing>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.PositionPing, Blueprints.PositionPing>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.DebugBlueprints.DebugUniversalBlueprint, DebugBlueprints.DebugUniversalBlueprint>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.UnitCreateMessage, UnitCreateMessage>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.UnitOnCreateMessage, UnitOnCreateMessage>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.DispatchCreateMessage, DispatchCreateMessage>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.DispatchOnCreateMessage, DispatchOnCreateMessage>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.UnitRespawnTimesMessage, UnitRespawnTimesMessage>());
			// The shared EntityUpdateMessage is wrapped by UntrustedEntityUpdateMessage, which
			// routes chunks to the matching dispatch or unit.
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.EntityUpdateMessage, UntrustedEntityUpdateMessage>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.RefreshAIPolicyMessage, RefreshAIPolicyMessage>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.ChangeControllableUnitSetMessage, ChangeControllableUnitSetMessage>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.LogicMessages.DisconnectMessage, DisconnectMessage>());
			ModelFactory.Extend(new ModelWrapperWithPool<Shared.Battle.Blueprints.CheatResponce, Blueprints.CheatResponceBluePrint>());
		}

		/// <summary>
		/// Battle object created by SyncBattleNest when the battle starts; it owns the shared data,
		/// a remote trusted-logic object and the UntrustedLogic, and forwards visual ticks and
		/// destruction to them.
		/// </summary>
		protected class SyncClient : AnyBattle, IBattle
		{
			Shared.Battle.BattleTopology.PlayerRole mUserRole;
			Shared.Battle.BattleTopology mTopology;
			IBattleClientMonitor mMonitor;
			Dictionary<Action, string> mMethodsNames = new Dictionary<Action, string>();

			public SyncClient(Shared.Battle.BattleTopology battleTopology, Shared.Battle.BattleTopology.PlayerRole role, Shared.Battle.MapData mapData, Descriptions descriptions, SummonersPowerDescriptions summonersPower, IBattleEventListener clientListener, IUntrustedSideTransport transport)
			{
				// The monitor is taken before anything else so its log sink, when present and
				// valid, records the whole battle; Destroy removes the same sink.
				mMonitor = Manager.AssumeClientRole();
				if (mMonitor.IsValid && mMonitor.LogSink != null)
				{
					Log.AddConsumer(mMonitor.LogSink, permanent: true);
					Log.i("Start battle monitoring using {0}", mMonitor);
				}

				mTopology = battleTopology;
				mUserRole = role;

				// One predictor, over a fresh CommandSet with its own id source, is handed both to
				// SharedData and to UntrustedLogic, so both work on the same prediction.
				var predictor = new Shared.Battle.Common.Predictor((new CommandSet()).Init(new IDSourceImpl<ICommand>()));

				mSharedData = new SharedData(battleTopology, mapData, predictor);
				mTrustedLogic = new TrustedLogicRemote();
				mUntrustedLogic = new UntrustedLogic(role, clientListener, mSharedData, predictor, transport, mMonitor, descriptions, summonersPower, mapData.MissionConstants);

				// The base battle is bound to the untrusted logic's world view, which is the
				// UntrustedLogic itself.
				SetWorld(mUntrustedLogic.World);
			}

			void IBattle.VisualTick(DeltaTime dTime)
			{
				// it is possible that battle is ended but SyncBattleNest still send data
				if (mSharedData.mBattleFinished)
				{
					return;
				}

				// Advances the interpolation of every client unit and dispatch by the frame's
				// delta time.
				mUntrustedLogic.PrepareInterpolation(dTime);
			}

			/// <summary>
			/// Tears down in dependency order: the untrusted logic first, which clears client
			/// entities and closes the transport, then the trusted logic and shared data, and
			/// finally the monitor after its log sink has been detached.
			/// </summary>
			void IBattle.Destroy()
			{
				mUntrustedLogic.Destroy();
				mTrustedLogic.Destroy();
				mSharedData.Destroy();

				if (mMonitor.IsValid && mMonitor.LogSink != null)
				{
					Log.i("Stop battle monitoring using {0}", mMonitor);
					Log.RemoveConsumer(mMonitor.LogSink);
				}

				mMonitor.Destroy();
			}

			/// <summary>
			/// Write-only; the value is stored in shared data, where UntrustedLogic reads it as
			/// IWorldView.Dashboard and for ping and lag statistics.
			/// </summary>
			public Shared.Battle.IDashboard Dashboard
			{
				// assume shared battle impl dashboard init instance
				set
				{
					mSharedData.mDashboard = value;
				}
			}

			protected override void OnProfiled(string canonicalName, double dTime)
			{
			}

			/// <summary>
			/// Reports the tick id, start and length in milliseconds to the monitor before the base
			/// tick runs.
			/// </summary>
			protected override void OnTick()
			{
				mMonitor.Tick(mSharedData.mTickId.SerializeTo(), mSharedData.mTickTime.Start.MilliSeconds, mSharedData.mTickTime.Length.MilliSeconds);
				base.OnTick();
			}

			/// <summary>
			/// The battle's current time is the end of the current tick span, not its start.
			/// </summary>
			public Time Time
			{
				get
				{
					return mSharedData.mTickTime.End;
				}
			}

			public Shared.Battle.BattleTopology.PlayerRole UserRole
			{
				get
				{
					return mUserRole;
				}
			}

			public Shared.Battle.BattleTopology Topology
			{
				get
				{
					return mTopology;
				}
			}
		}

		/// <summary>
		/// Client-side entity domain: wraps shared unit and dispatch data in objects that add
		/// interpolation, strategy and geometry for this world.
		/// </summary>
		protected class EntityDomainImpl : EntityDomain
		{
			public EntityDomainImpl()
			{}

			/// <summary>
			/// The base source is narrowed with "as" to UnitRepositorySource; any other
			/// implementation arrives at the repository constructor as null.
			/// </summary>
			public static Untrusted.IUnitRepository ConstructUnitRepository(Untrusted.IUntrustedWorld world, IUnitRepositorySource baseUnits)
			{
				UnitRepositorySource baseSource = baseUnits as UnitRepositorySource;
				return new EntityDomainImpl.UnitRepository(world, baseSource);
			}

			public static Untrusted.IDispatchRepository ConstructDispatchRepository(Untrusted.IUntrustedWorld world, IDispatchRepositorySource baseDispatches)
			{
				DispatchRepositorySource baseSource = baseDispatches as DispatchRepositorySource;
				return new EntityDomainImpl.DispatchRepository(world, baseSource);
			}

			/// <summary>
			/// Per-entity queue of update chunks: ReceiveData stores them, PrepareInterpolation
			/// moves the view time and applies every chunk whose turn has come, and NormalizedTime
			/// tells position and progress sampling how far the view time is into the current
			/// chunk.
			/// </summary>
			protected class InterpolationComponent : BaseComponent<EntityDomain.EntityData>, Untrusted.IInterpolationComponent
			{
				/// <summary>
				/// One received update: the time it spans and its serialized component data, where
				/// null data marks a chunk that only finalizes the position path.
				/// </summary>
				private class Chunk
				{
					public Chunk(DeltaTime length, byte[] data)
					{
						Length = length;
						Data = data;
					}

					public DeltaTime Length { get; private set; }

					public byte[] Data { get; private set; }
				}

				/// <summary>
				/// Keeps a view time that trails the latest known entity time by a buffer,
				/// stretching or shrinking each frame's delta so the gap moves toward the target
				/// buffer.
				/// </summary>
				protected class Interpolator
				{
					IWorld mWorld;
					Shared.Time mViewTime = Shared.Time.Zero;
					/// <summary>
					/// Largest allowed gap in milliseconds between view time and the latest time; a
					/// bigger gap makes the view time jump instead of catching up.
					/// </summary>
					readonly int mMaxDelta = 200;
					/// <summary>
					/// Gap used when the view time jumps; it is 100 ms until the first call that
					/// does not jump, which sets it to 2 * 200 / 3 = 133 ms in integer arithmetic.
					/// </summary>
					int targetInterpolationBuffer = 100;
					/// <summary>
					/// Rate factor applied to the frame delta, from 0.7 at a zero gap to 1.3 at the
					/// full 200 ms gap.
					/// </summary>
					private float k = 1f;

					public Interpolator(IWorld world)
					{
						mWorld = world;
					}

					public Shared.Time ViewTime
					{
						get
						{
							return mViewTime;
						}
					}

					public void PrepareInterpolation(DeltaTime dTime, Shared.Time fromTime, Shared.Time tillTime)
					{
						// Gap in whole milliseconds from the current view time to the newest time;
						// it decides between a jump and a scaled step.
						int timeToTillDelta = (tillTime - mViewTime).MilliSeconds;
						if (timeToTillDelta > mMaxDelta)
						{
							timeToTillDelta = targetInterpolationBuffer;
							// On a jump the frame delta is not applied; for a 300 ms gap with the
							// buffer at 133 ms the view time is set to tillTime minus 133 ms.
							mViewTime = tillTime - DeltaTime.FromMiliseconds(targetInterpolationBuffer);
						}
						else
						{
							// From here on the buffer stays at 133 ms, so later jumps land 133 ms
							// behind instead of 100 ms.
							targetInterpolationBuffer = (2 * mMaxDelta) / 3;
							if (timeToTillDelta < targetInterpolationBuffer)
							{
								// Gap below the buffer slows the view: a 33 ms gap gives k = 1 +
								// 0.3 * (33 - 133) / 133, about 0.77, so the view time advances
								// more slowly and the gap grows back toward 133 ms.
								k = 1.0f + 0.30f * (timeToTillDelta - targetInterpolationBuffer) / targetInterpolationBuffer;
							}
							else
							{
								// Gap above the buffer speeds the view up linearly: 133 ms gives k
								// = 1.0 and 200 ms gives k = 1.3, so the view catches up faster
								// the further behind it is.
								k = 1.0f + 0.30f * (timeToTillDelta - targetInterpolationBuffer) / (mMaxDelta - targetInterpolationBuffer);
							}
							mViewTime += dTime * k;
						}



						// The view time is clamped between the current chunk start and the newest
						// time; Max is applied last, so fromTime wins if it is later than
						// tillTime.
						mViewTime = Shared.Time.Min(mViewTime, tillTime);
						mViewTime = Shared.Time.Max(mViewTime, fromTime);
					}
				}

				/// <summary>
				/// Time span of the chunk currently applied; each new chunk starts at this span's
				/// end, so spans chain back to back.
				/// </summary>
				Shared.TimeSpan mCurChunkTimeSpan;
				
				IChangeableComponentManagerEx mComponentManager;
		
				IEntityTimeComponent mTimeComponent;
				IPositionComponent mPositionComponent;

				/// <summary>
				/// Bit history of applied chunks, newest in the lowest bit: 1 for a chunk with
				/// data, 0 for a position-only chunk. NormalizedTime reads bit 1, the chunk before
				/// the newest; the start value 2 sets that bit so interpolation works before any
				/// chunk arrives.
				/// </summary>
				int mDataTypeHistory = 2;
				Interpolator mInterpolator;

				/// <summary>
				/// FIFO of chunks not yet reached by the view time; ApplyData drains it in order.
				/// </summary>
				CycleQueue<Chunk> mChunkList = new CycleQueue<Chunk>();

				public InterpolationComponent(EntityData owner, IChangeableComponentManagerEx componentManager, IEntityTimeComponent timeComponent, IPositionComponent position, IWorld world) : base(owner)
				{
					mComponentManager = componentManager;
					mTimeComponent = timeComponent;
					mPositionComponent = position;
					mInterpolator = new Interpolator(world);

					// The first span is the entity's current chunk, which the assert below expects
					// to be zero length, so the first queued chunk starts at that point in time.
					mCurChunkTimeSpan = timeComponent.CurTimeChunk;

					DBG.Diagnostics.Assert(mCurChunkTimeSpan.Length.MilliSeconds == 0);

					// Subscribes to updates for this entity's components; from here on ReceiveData
					// gets every pushed chunk.
					mComponentManager.OnReceiveData += ReceiveData;
				}

				public DeltaTime ChunkLength
				{
					get
					{
						return mCurChunkTimeSpan.Length;
					}
				}

				/// <summary>
				/// Fraction of the current chunk elapsed at the view time, clamped to 0..1. For a
				/// chunk starting at 1000 ms lasting 100 ms and a view time of 1025 ms it gives
				/// 0.25. In every other case it gives 1, which samples the end of the chunk: an
				/// empty or zero-length span, or a clear bit 1 in the history.
				/// </summary>
				public float NormalizedTime
				{
					get
					{
						// Prevent of deltatime == 0 -- it mean that we did not receive data from server and interpolation 
						// component has fakeTimeSpan(0,0) -- the unit did not move anywhere
						if ((mDataTypeHistory & 2) != 0 && !mCurChunkTimeSpan.IsEmpty && mCurChunkTimeSpan.Length != DeltaTime.Zero)
						{
							DBG.Diagnostics.Assert(mCurChunkTimeSpan.Contains(mInterpolator.ViewTime), "ViewTime is out of chunk time span");
							
							// After one data chunk the history is binary 101 and bit 1 is clear,
							// so this branch needs two data chunks in a row (binary 1011) before
							// it interpolates.
							float t = (mInterpolator.ViewTime - mCurChunkTimeSpan.Start).Seconds / mCurChunkTimeSpan.Length.Seconds;

							// Round t to [0;1]

							t = Math.Max(0f, t);
							t = Math.Min(1f, t);

							return t;
						}

						return 1f;
					}
				}

				/// <summary>
				/// How far the view time trails the entity's own time; the dashboard averages it as
				/// the interpolation lag of the active unit.
				/// </summary>
				public DeltaTime Lag
				{
					get
					{
						return mTimeComponent.Time - mInterpolator.ViewTime;
					}
				}

				/// <summary>
				/// The interpolation window runs from the current chunk start to the entity time;
				/// chunks are applied after the view time moves so that ApplyData sees the new
				/// time.
				/// </summary>
				public void PrepareInterpolation(DeltaTime dTime)
				{
					mInterpolator.PrepareInterpolation(dTime, mCurChunkTimeSpan.Start, mTimeComponent.Time);

					ApplyData(mInterpolator.ViewTime);
				}

				private void ReceiveData(Shared.Battle.LogicMessages.EntityUpdateMessage.UpdateMode updateMode, DeltaTime chunkLength, byte[] data)
				{
					// Data that is not ItemChanged is queued and applied in ApplyData once the
					// view time reaches it. ItemChanged data is applied at once and start a new
					// span at the end of the current one.
					if(updateMode != Shared.Battle.LogicMessages.EntityUpdateMessage.UpdateMode.ItemChanged)
					{
						mChunkList.Enqueue(new Chunk(chunkLength, data));
					}
					else
					{
						// The new span starts where the current one ends, even if queued chunks
						// are waiting, and the changed components are processed and then cleared
						// so they are not processed twice.
						mCurChunkTimeSpan = new Shared.TimeSpan(mCurChunkTimeSpan.End, chunkLength);

						mComponentManager.ProcessChangedComponents();
						mComponentManager.ClearChangedComponents();
					}
				}

				/// <summary>
				/// Applies queued chunks while the current span has ended at or before the given
				/// time. With a span of 1000 to 1100 ms, two queued 100 ms chunks and a time of
				/// 1150 ms, only the first is applied, giving 1100 to 1200 ms, and the loop stops
				/// because 1200 is later than 1150.
				/// </summary>
				void ApplyData(Shared.Time time)
				{
					while(mChunkList.Count > 0 && mCurChunkTimeSpan.End <= time)
					{
						Chunk chunk = mChunkList.Dequeue();
						// The span moves forward before the data is applied, so any component
						// reading the span sees the chunk being applied.
						mCurChunkTimeSpan = new Shared.TimeSpan(mCurChunkTimeSpan.End, chunk.Length);

						if(chunk.Data != null)
						{
							// Deserialize, process, then clear the changed set, so each chunk's
							// changes are handled once.
							mComponentManager.DeserializeChunk(chunk.Data);
							mComponentManager.ProcessChangedComponents();
							mComponentManager.ClearChangedComponents();

							byte[] chunkData = chunk.Data;
							// The byte array goes back to BytesPool once applied, so no other
							// holder may read it after this.
							BytesPool.Free(ref chunkData);
						}
						else
						{
							// A chunk without data closes the position path instead of changing
							// components.
							mPositionComponent.FinalizeChunk();
						}

						mDataTypeHistory <<= 1;
						if (chunk.Data != null)
						{
							mDataTypeHistory += 1;
						}
					}
				}
			}

			/// <summary>
			/// Exposes an entity's position, direction and speed as sampled at the interpolation
			/// component's normalized time.
			/// </summary>
			protected class UntrustedEntityPositionComponent : BaseComponent<EntityDomain.EntityData>, Shared.Battle.IInterpolatedPosition
			{
				IPositionComponent mPosition;
				IInterpolationComponent mInterpolator;

				public UntrustedEntityPositionComponent(EntityDomain.EntityData owner, IPositionComponent position, IInterpolationComponent interpolator) : base(owner)
				{
					mPosition = position;
					mInterpolator = interpolator;
				}

				Vector Shared.Battle.IInterpolatedPosition.InterpolatedPosition
				{
					get
					{
						return mPosition.GetPosition(mInterpolator.NormalizedTime);
					}
				}
				
				Vector Shared.Battle.IInterpolatedPosition.InterpolatedDirection
				{
					get
					{
						return mPosition.GetMoveDirection(mInterpolator.NormalizedTime);
					}
				}

				Vector Shared.Battle.IInterpolatedPosition.InterpolatedSpeed
				{
					get
					{
						// Speed is the chunk's path over the chunk length; lengths under 10
						// microseconds, including zero, give a zero vector instead of a division.
						float dTime = (float)mInterpolator.ChunkLength.Seconds;
						if (dTime >= 0.00001f)
						{
							return mPosition.ChunkPath / dTime;
						}
						else
						{
							return new Vector(0.0f, 0.0f);
						}
					}
				}

				DeltaTime Shared.Battle.IInterpolatedPosition.InterpolationLag
				{
					get
					{
						return mInterpolator.Lag;
					}
				}
			}

			/// <summary>
			/// Chooses the unit's strategy when its control component changes: HumanInput when the
			/// unit is controlled by the untrusted world and belongs to this client's role,
			/// otherwise none. It raises ActiveStrategyChanged on each switch.
			/// </summary>
			protected class UntrustedStrategyComponent : EntityDomain.BaseStrategyComponent, IUntrustedStrategyComponent
			{
				readonly IUnitImpl mOwner;
				readonly IUntrustedWorld mWorld;
				private HumanInput mHumanInput;

				EntityDomain.UnitControlComponent mUnitController;

				public UntrustedStrategyComponent(UnitImpl owner, EntityDomain.UnitControlComponent unitController, IUntrustedWorld world) : base(owner.Data, owner)
				{
					unitController.SetOnChangeCallback(OnControllerUpdated);
					mUnitController = unitController;
					mOwner = owner;
					mWorld = world;
				}

				/// <summary>
				/// UntrustedLogic subscribes to this to hand the active input handler to the UI.
				/// </summary>
				public event Action<IUnitImpl> ActiveStrategyChanged;

				/// <summary>
				/// Drops the strategy and the cached HumanInput without raising
				/// ActiveStrategyChanged; UnitImpl calls it while being destroyed.
				/// </summary>
				public void Free()
				{
					mHumanInput = null;
					Strategy = null;
				}

				/// <summary>
				/// One HumanInput is created on first need and reused across later control changes
				/// until Free.
				/// </summary>
				private HumanInput InitHumanInput()
				{
					if(mHumanInput == null)
					{
						mHumanInput = new HumanInput(mWorld.Role, mWorld);
					}

					return mHumanInput;
				}

				void OnControllerUpdated(IUnitControlComponent unitController)
				{
					IStrategy newStrategy = null;

					// Both conditions must hold: untrusted control alone is not enough if the unit
					// belongs to another role.
					if(unitController.ControlledBy == WorldType.Untrusted && Owner.Role == mWorld.Role)
					{
						newStrategy = InitHumanInput();
					}

					// Compared by reference, so setting the same HumanInput again raises no event.
					if(newStrategy != Strategy)
					{
						Strategy = newStrategy;

						if(ActiveStrategyChanged != null)
						{
							ActiveStrategyChanged(mOwner);
						}
					}
				}

				#region IUntrustedStrategyComponent implementation

				public void Tick(bool paused, ICommandSet cmdSet)
				{
					IStrategy currStrategy = Strategy;

					if (currStrategy != null)
					{
						// OnNewTick runs even while paused; only ProcessStep, which pushes
						// commands, is skipped.
						currStrategy.OnNewTick(mWorld);

						if (!paused)
						{
							currStrategy.ProcessStep(mWorld, cmdSet);
						}
					}
				}

				/// <summary>
				/// Non-null only while the strategy is one that handles user input; of the
				/// strategies this component assigns, that is HumanInput.
				/// </summary>
				public IUserInputHandler InputHandler
				{
					get
					{
						return Strategy as IUserInputHandler;
					}
				}

				#endregion
			}

			/// <summary>
			/// Client wrapper of shared dispatch data, adding interpolated position and progress.
			/// </summary>
			protected sealed class DispatchImpl : DispatchWrapper, IDispatchImpl, IDispatch, IEntity, IEntityImpl, IBaseDispatchImpl
			{
				private InterpolationComponent mInterpolator;
				private UntrustedEntityPositionComponent mPosition;

				public DispatchImpl(EntityDomain.DispatchData baseDispatch, IUntrustedWorld world) : base(baseDispatch)
				{
					// The back link lets the component refresh callbacks in UntrustedLogic, which
					// use Owner.UntrustedOwner, reach this wrapper; it is set before the
					// components are built and before OnCreated runs.
					baseDispatch.UntrustedOwner = this;
					mInterpolator = new InterpolationComponent(Data, Data.ChangeableComponents, TimeComponent, PositionComponent, world);
					mPosition = new UntrustedEntityPositionComponent(Data, Data.PositionComponent, mInterpolator);

					OnCreated();
				}

				public override WorldType InWorld
				{
					get
					{
						return WorldType.Untrusted;
					}
				}

				public override IInterpolatedPosition Interpolation
				{
					get
					{
						return mPosition;
					}
				}

				/// <summary>
				/// Progress is sampled at the interpolated point inside the current chunk, not at
				/// the newest received value.
				/// </summary>
				public override float Progress
				{
					get
					{
						return Data.ProgressComponent.GetProgress(mInterpolator.NormalizedTime);
					}
				}

				/// <summary>
				/// Progress change of the current chunk per second of that chunk's length.
				/// </summary>
				public override float ProgressSpeed
				{
					get
					{
						return Data.ProgressComponent.ProgressDelta / (float)mInterpolator.ChunkLength.Seconds;
					}
				}

				// IDispatchImpl implementation

				public void PrepareInterpolation(DeltaTime dTime)
				{
					mInterpolator.PrepareInterpolation(dTime);
				}

				// IEntityImpl implementation

				public override bool IsReadyToDestroy
				{
					get
					{
						return Data.CoreComponent.IsReadyForDestroy;
					}
				}

				public override void Tick()
				{

				}
			}

			/// <summary>
			/// Client repository of unit wrappers over the shared unit source; the base data comes
			/// from the shared source, and this repository only wraps it.
			/// </summary>
			protected class UnitRepository : EntityRepository<IUnit, IUnitData, UnitData, Untrusted.IUnitImpl>, Untrusted.IUnitRepository, IEntityEnumerator<IUnit>
			{
				private Untrusted.IUntrustedWorld mWorld;

				public UnitRepository(Untrusted.IUntrustedWorld world, EntityRepositorySource<IUnitData, UnitData> baseRepository ) : base(baseRepository)
				{
					mWorld = world;
				}

				ReadOnlyCollection<IUnit> IEntityEnumerator<IUnit>.All
				{
					get
					{
						return mEntitiesView;
					}
				}

				IUnit IEntityEnumerator<IUnit>.Find(ID<IEntity> id)
				{
					return this.Find(id);
				}

				public IUnitImpl Construct(ID<IEntity> id)
				{
					return DoConstruct(id);
				}

				/// <summary>
				/// Returns no base data of its own; the UnitData is expected to exist already
				/// through UnitCreateMessage and the shared source.
				/// </summary>
				protected override UnitData ConstructBaseEntity(ID<IEntity> id)
				{
					return null;
				}

				protected override IUnitImpl ConstructEntityImpl(UnitData baseEntity)
				{
					return new EntityDomainImpl.UnitImpl(baseEntity, mWorld);
				}
				
				public IEntityEnumerator<IUnit> Interfaces
				{
					get
					{
						return this;
					}
				}

				/// <summary>
				/// The interface events are forwarded to the base repository events, so both ways
				/// of subscribing reach the same handlers.
				/// </summary>
				event System.Action<IUnitImpl> IUnitRepository.OnAdded
				{
					add
					{
						base.OnAdded += value;
					}
					remove
					{
						base.OnAdded -= value;
					}
				}

				event System.Action<IUnitImpl> IUnitRepository.OnBeforeRemove
				{
					add
					{
						base.OnBeforeRemove += value;
					}
					remove
					{
						base.OnBeforeRemove -= value;
					}
				}
			}


			/// <summary>
			/// Dispatch counterpart of UnitRepository, with the same wrapping over the shared
			/// dispatch source.
			/// </summary>
			protected class DispatchRepository : EntityRepository<IDispatch, IDispatchData, DispatchData, Untrusted.IDispatchImpl>, Untrusted.IDispatchRepository, IEntityEnumerator<IDispatch>
			{
				private Untrusted.IUntrustedWorld mWorld;

				public DispatchRepository(Untrusted.IUntrustedWorld world, EntityRepositorySource<IDispatchData, DispatchData> baseRepository) : base(baseRepository)
				{
					mWorld = world;
				}

				ReadOnlyCollection<IDispatch> IEntityEnumerator<IDispatch>.All
				{
					get
					{
						return mEntitiesView;
					}
				}

				IDispatch IEntityEnumerator<IDispatch>.Find(ID<IEntity> id)
				{
					return this.Find(id);
				}

				public IDispatchImpl Construct(ID<IEntity> id)
				{
					return DoConstruct(id);
				}

				protected override DispatchData ConstructBaseEntity(ID<IEntity> id)
				{
					return null;
				}

				protected override IDispatchImpl ConstructEntityImpl(DispatchData baseEntity)
				{
					return new EntityDomainImpl.DispatchImpl(baseEntity, mWorld);
				}

				public IEntityEnumerator<IDispatch> Interfaces
				{
					get
					{
						return this;
					}
				}

				event System.Action<IDispatchImpl> IDispatchRepository.OnAdded
				{
					add
					{
						base.OnAdded += value;
					}
					remove
					{
						base.OnAdded -= value;
					}
				}

				event System.Action<IDispatchImpl> IDispatchRepository.OnBeforeRemove
				{
					add
					{
						base.OnBeforeRemove += value;
					}
					remove
					{
						base.OnBeforeRemove -= value;
					}
				}
			}

			/// <summary>
			/// Client wrapper of shared unit data, adding interpolation, a strategy component and a
			/// circle in the geometry selector that follows the unit's position.
			/// </summary>
			protected sealed class UnitImpl : UnitWrapper, IUnitImpl, IUnit, IEntity, IBaseUnitImpl, IEntityImpl
			{
				InterpolationComponent mInterpolator;
				UntrustedEntityPositionComponent mPosition;

				UntrustedStrategyComponent mStrategy;

				Geom2d.CircleObject<IUnitImpl> mGeometry;

				public UnitImpl(UnitData baseUnit, IUntrustedWorld world) : base(baseUnit)
				{
					// Set first, like in DispatchImpl, so component callbacks that resolve the
					// owner see this wrapper.
					baseUnit.UntrustedOwner = this;
					mInterpolator = new InterpolationComponent(Data, Data.ChangeableComponents, TimeComponent, PositionComponent, world);
					mPosition = new UntrustedEntityPositionComponent(Data, Data.PositionComponent, mInterpolator);
					mStrategy = new UntrustedStrategyComponent(this, Data.ControlComponent, world);
					// The circle is sized from the unit data and tagged with this wrapper, so
					// geometry queries return the wrapper.
					mGeometry = world.GeometrySelectorCore.CreateObject(Data.Size, this);

					// Each position change moves the geometry circle, keeping selector queries in
					// step with the data.
					Data.PositionComponent.PositionChanged += RefreshPosition;
					Data.HealthComponent.OnDieRevive += OnDieRevive;

					OnCreated();
				}

				/// <summary>
				/// Death and revival are forwarded to the strategy component, which passes them on
				/// to its strategy.
				/// </summary>
				private void OnDieRevive(bool isAlive)
				{
					if(mStrategy != null)
					{
						if (isAlive)
						{
							mStrategy.OnRevive();
						}
						else
						{
							mStrategy.OnDie();
						}
					}
				}

				public override WorldType InWorld
				{
					get
					{
						return WorldType.Untrusted;
					}
				}

				void RefreshPosition(Vector position)
				{
					mGeometry.Position = position;
				}

				public IUntrustedStrategyComponent Strategy
				{
					get
					{
						return mStrategy;
					}
				}

				public override IInterpolatedPosition Interpolation
				{
					get
					{
						return mPosition;
					}
				}

				// IUnitImpl implementation

				public void PrepareInterpolation(DeltaTime dTime)
				{
					mInterpolator.PrepareInterpolation(dTime);
				}

				// IEntityImpl implementation

				public override bool IsReadyToDestroy
				{
					get
					{
						return Data.CoreComponent.IsReadyForDestroy;
					}
				}

				public override void Tick()
				{
				}

				/// <summary>
				/// Unsubscribes before destroying the circle, so no later position change writes
				/// into a destroyed object; then frees the strategy and lets the base finish.
				/// </summary>
				protected override void OnDestroying()
				{
					Data.PositionComponent.PositionChanged -= RefreshPosition;
					mGeometry.Destroy();

					mStrategy.Free();

					base.OnDestroying();
				}

			}
		}

		/// <summary>
		/// Strategy for a unit this client controls: joystick and attack-button events set up
		/// MicroAI state, and each ProcessStep turns that state into MoveTo and TryCastAbility
		/// commands.
		/// </summary>
		protected class HumanInput : IStrategy, IUserInputHandler
		{
			/// <summary>
			/// Size of the per-button arrays indexed by (int)JoystickButtonType for buttons from
			/// ATTACK through SPECIAL.
			/// </summary>
			private const int HeroAbilityCount = 5;
			/// <summary>
			/// Team id left out when checking whether any enemy team can see the controlled unit.
			/// </summary>
			private const int NeutralTeamId = 3;

			/// <summary>
			/// A pending button event, stored so it can be replayed on later ticks, plus an
			/// optional callback for when the cast is sent; the default value is the empty "Null"
			/// state.
			/// </summary>
			private struct CastCallbackStructure
			{
				public Action<JoystickButtonType, ITargetSelector> CastSendCallback;
				public JoystickButtonEventArgs JoysticArgs;
				public DefaultAttackButtonEventArgs AttackArgs;
				public JoystickButtonType ActionType;

				public static CastCallbackStructure Null
				{
					get
					{
						return default(CastCallbackStructure);
					}
				}

				public CastCallbackStructure(JoystickButtonEventArgs args, JoystickButtonType actionType, Action<JoystickButtonType, ITargetSelector> castSendCallback)
				{
					CastSendCallback = castSendCallback;
					AttackArgs = null;
					JoysticArgs = args;
					ActionType = actionType;
				}

				public CastCallbackStructure(DefaultAttackButtonEventArgs args)
				{
					CastSendCallback = null;
					JoysticArgs = null;
					AttackArgs = args;
					ActionType = JoystickButtonType.ATTACK;
				}

				/// <summary>
				/// Invokes the callback, if any, with the action type and the selector used; the
				/// attack constructor sets no callback.
				/// </summary>
				public void CastSended(ITargetSelector targetSelector)
				{
					if (CastSendCallback != null)
					{
						CastSendCallback(ActionType, targetSelector);
					}
				}

				/// <summary>
				/// Empty when neither joystick nor attack args are stored, which is the case for
				/// default(CastCallbackStructure).
				/// </summary>
				public bool isNull()
				{
					return JoysticArgs == null && AttackArgs == null;
				}
			}
			
			private IWorld _world;
			private MicroAI _microAI;
			private bool _isAutoattackEnable;
			/// <summary>
			/// Target selector per button, rebuilt from the slot's data whenever the slot's ability
			/// changes.
			/// </summary>
			private TargetSelector[] _targetSelectors;
			/// <summary>
			/// Per button, the time after which the slot's selector is re-read; Time.Zero means
			/// nothing is pending.
			/// </summary>
			private Time[] _abilitySlotReplaceTime;
			/// <summary>
			/// The ability press waiting to be sent; it is replayed each tick while castable and
			/// cleared when ProcessStep sends the cast.
			/// </summary>
			private CastCallbackStructure _currentCastCallback;
			private CastCallbackStructure _summonPowerCastCallback;
			/// <summary>
			/// Attack queued by the auto-attack scan; it is consumed once when castable.
			/// </summary>
			private CastCallbackStructure _lastAttackCastCallback;
			/// <summary>
			/// The held attack button, stored with state Continue and replayed each tick while
			/// castable.
			/// </summary>
			private CastCallbackStructure _pressedAttackCastCallback;
			/// <summary>
			/// Last entity, other than the unit itself, targeted by a cast while auto-attack was
			/// enabled; when it is a minion, the auto-attack scan looks only for minions.
			/// </summary>
			private ID<IEntity> _autoAttackUnitID = ID<IEntity>.Invalid;
			private Time _lastAutoattackCheckTime = Time.Zero;
			/// <summary>
			/// Milliseconds between auto-attack scans.
			/// </summary>
			private int checkTimeDelay = 300;
			private ITargetListener _targetListener;

			public HumanInput(BattleTopology.PlayerRole owner, IWorld world) : base(owner)
			{
				_world = world;
				_targetSelectors = new TargetSelector[HeroAbilityCount];
			}

			public override string ToString()
			{
				return "HumanInput[Id:" + (mControlledUnit == null ? "none" : mControlledUnit.Id.ToString()) + "]";
			}

			/// <summary>
			/// On detach (null) every slot of the current unit is unsubscribed, so this must run
			/// while a unit is still attached; base.AttachTo then does the actual switch.
			/// </summary>
			public override void AttachTo(IUnit unit)
			{
				if (unit == null)
				{
					// detach current
					for (JoystickButtonType actionType = JoystickButtonType.ATTACK; actionType <= JoystickButtonType.SPECIAL; ++actionType)
					{
						int slotTypeId = -1;
						AbilitySlotType slotType = Untrusted.GetSlot(actionType, out slotTypeId);
						if (slotType == AbilitySlotType.Invalid)
						{
							continue;
						}

						IAbilitySlotInfo info = mControlledUnit.AbilitySet.GetSlotInfo(slotType, slotTypeId);
						if (info != null && info.AbilityId >= 0)
						{
							info.OnActiveAbilityChanged -= UpdateAbilitySlotInfo;
						}
					}
				}

				base.AttachTo(unit);
			}

			/// <summary>
			/// Builds fresh state for the newly attached unit: cleared callbacks, a new MicroAI
			/// starting in End, target events wired to the listener, and a subscription to each
			/// slot's ability changes.
			/// </summary>
			protected override void Attaching(IUnit unit)
			{
				_currentCastCallback = CastCallbackStructure.Null;
				_summonPowerCastCallback = CastCallbackStructure.Null;
				_lastAttackCastCallback = CastCallbackStructure.Null;
				_pressedAttackCastCallback = CastCallbackStructure.Null;

				// A new MicroAI per attach, so no target or action state carries over from a
				// previous unit.
				_microAI = new MicroAI();

				_microAI.Init(unit, new TargetFinder(mControlledUnit, UnitSide.All), new DefaultPriorityFilter());


				_microAI.AddState(HumanInputState.End, new HumanInputEndState(_microAI));
				_microAI.AddState(HumanInputState.Idle, new HumanInputIdleState(_microAI));
				_microAI.AddState(HumanInputState.Moving, new HumanInputMovingState(_microAI));
				_microAI.AddState(HumanInputState.Action, new HumanInputActionState(_microAI));
				// Starting in End means the machine is disabled until an action activates it.
				_microAI.SetStartState(HumanInputState.End);

				// Runs before World is set; with _enable already false, Activate(false, true)
				// changes nothing and reads no World.
				_microAI.Activate(false, true);
				_microAI.World = _world;
				// MicroAITarget exists only after Init, so these subscriptions must follow it.
				_microAI.MicroAITarget.StrongTargetChanged += StrongTargetChanged;
				_microAI.MicroAITarget.TargetToAttackChanged += TargetToAttackChanged;

				// add update fun to all registered abilitySlots
				for (JoystickButtonType actionType = JoystickButtonType.ATTACK; actionType <= JoystickButtonType.SPECIAL; ++actionType)
				{
					int slotTypeId = -1;
					AbilitySlotType slotType = Untrusted.GetSlot(actionType, out slotTypeId);
					if (slotType == AbilitySlotType.Invalid)
					{
						continue;
					}

					IAbilitySlotInfo info = mControlledUnit.AbilitySet.GetSlotInfo(slotType, slotTypeId);
					if (info != null && info.AbilityId >= 0)
					{
						// UpdateTargetSelector reads _microAI, so it must run after the MicroAI is
						// built.
						UpdateTargetSelector(actionType, info);
						// Removing before adding keeps exactly one subscription even if the slot
						// was already hooked by an earlier attach.
						info.OnActiveAbilityChanged -= UpdateAbilitySlotInfo;
						info.OnActiveAbilityChanged += UpdateAbilitySlotInfo;
					}
				}

				// Reallocated on each attach, so replacement times pending for an earlier unit are
				// dropped.
				int totalButtonsCount = HeroAbilityCount;
				_abilitySlotReplaceTime = new Time[totalButtonsCount];
			}

			/// <summary>
			/// The base detach runs first; then the listener is told both targets are gone, and the
			/// MicroAI and every pending callback are dropped.
			/// </summary>
			protected override void Detaching()
			{
				base.Detaching();

				StrongTargetChanged(null);
				TargetToAttackChanged(null);

				_microAI = null;
				_currentCastCallback = CastCallbackStructure.Null;
				_summonPowerCastCallback = CastCallbackStructure.Null;
				_lastAttackCastCallback = CastCallbackStructure.Null;
				_pressedAttackCastCallback = CastCallbackStructure.Null;
			}

			public override void ProcessStep(IWorld world, ICommandSet commandSet)
			{
				// Validates targets, runs the Moving state if it is current, and refreshes the
				// finder, before any command is built.
				_microAI.Execute(world);

				for (JoystickButtonType actionType = JoystickButtonType.ATTACK; actionType <= JoystickButtonType.SPECIAL; ++actionType)
				{
					// A replacement time that has passed is reset to zero and the slot's selector
					// is re-read once.
					Time replaceTime = _abilitySlotReplaceTime[(int)actionType];
					if (replaceTime != Time.Zero && replaceTime < _world.TickStart)
					{
						_abilitySlotReplaceTime[(int)actionType] = Time.Zero;
						RefreshSlot(actionType);
					}
				}

				if (mControlledUnit != null)
				{
					Shared.TimeSpan idlePeriod = mControlledUnit.CurrentIdlePeriod;
					// Movement is sent only inside a non-empty idle period of a unit that can move
					// by itself; a zero delta sends nothing.
					if (!idlePeriod.IsEmpty && mControlledUnit.UnitParams.CanSelfMove)
					{
						Vector moveDelta = CalculateMoveDelta(mControlledUnit, _microAI);
						if (moveDelta != Vector.Zero)
						{
							commandSet.Push(new UntrustedSideCommands.MoveTo(mControlledUnit.Id, idlePeriod, moveDelta));
						}
					}

					// An action is sent only once the MicroAI has finished its cycle (state End)
					// with a target, and only if the ability can still be cast at this moment.
					if (_microAI.IsActionAvailable && CalculateActionAbility(_microAI.ActiveActionType))
					{
						if (_microAI.CurrentStateType == HumanInputState.End)
						{
							if (_microAI.UniversalTarget.Type != UniversalTarget.UniversalTargetType.None)
							{
								int slotTypeId = -1;
								AbilitySlotType slotType = Untrusted.GetSlot(_microAI.ActiveActionType, out slotTypeId);
								if (slotType != AbilitySlotType.Invalid)
								{
									IAbilitySlotInfo info = mControlledUnit.AbilitySet.GetSlotInfo(slotType, slotTypeId);

									// Entity targets are checked again against the slot's range,
									// side, priorities and targetable flag; other target kinds
									// pass.
									bool activeTarget = IsUniversalTargetValid(_microAI.UniversalTarget, info);

									if (activeTarget)
									{
										// With auto-attack on, the cast's entity target becomes
										// the auto-attack unit unless it is the caster.
										if (_isAutoattackEnable && _microAI.UniversalTarget.HasEntity)
										{
											ID<IEntity> targetId = _microAI.UniversalTarget.TargetAsEntity;

											if (targetId.Equals(mControlledUnit.Id) == false)
											{
												_autoAttackUnitID = _microAI.UniversalTarget.TargetAsEntity;
											}
										}

										commandSet.Push(new UntrustedSideCommands.TryCastAbility(mControlledUnit.Id, _world.TickStart, slotType, slotTypeId, _microAI.UniversalTarget, info.AbilityId));
									}
								}

								// The action is consumed whether or not the command was pushed, so
								// an invalid target is dropped rather than retried.
								_microAI.IsActionAvailable = false;
								_microAI.UniversalTarget = UniversalTarget.None;

								// The callback fires only when it belongs to the action just
								// handled, and receives the selector that aimed it.
								if (_currentCastCallback.isNull() == false && _currentCastCallback.ActionType == _microAI.ActiveActionType)
								{
									_currentCastCallback.CastSended(_microAI.CurrentAbilitySelector);
									_currentCastCallback = CastCallbackStructure.Null;
								}
							}
						}
					}

					if (_currentCastCallback.isNull() == false)
					{
						// The stored press is replayed through AbilityAction each tick while
						// castable, which re-aims and re-arms the MicroAI until a cast goes out
						// and the callback is cleared.
						if(CalculateActionAbility(_currentCastCallback.ActionType))
						{
							AbilityAction(_currentCastCallback.JoysticArgs, _currentCastCallback.CastSendCallback);
						}
					}

					// The held attack button is replayed while castable; AttackAction returns
					// early while an ability press is pending.
					if (_pressedAttackCastCallback.isNull() == false && CalculateActionAbility(_pressedAttackCastCallback.ActionType))
					{
						// Processing attack button pressed from UI
						AttackAction(_pressedAttackCastCallback.AttackArgs);
					}

                    if (_isAutoattackEnable && _lastAttackCastCallback.isNull() == false)
                    {
                        if (CalculateActionAbility(_lastAttackCastCallback.ActionType))
						{
							// If no attack button was pressed, clear the pressed attack callback after auto attack
							bool isNotActiveActionType = _pressedAttackCastCallback.isNull();

							// AttackAction creates a held-attack callback if none exists; when
							// none existed before, that one is cleared below so the auto attack
							// fires once. For example, with the held callback empty, AttackAction
							// sets it to Continue and the flag then clears it.
							AttackAction(_lastAttackCastCallback.AttackArgs);
							_lastAttackCastCallback = CastCallbackStructure.Null;

							if (isNotActiveActionType)
							{
								_pressedAttackCastCallback = CastCallbackStructure.Null;
							}
						}
                    }

					// A Summoners Power press is replayed once, without a castability check, and
					// dropped.
					if (_summonPowerCastCallback.isNull() == false)
					{
						AbilityAction(_summonPowerCastCallback.JoysticArgs, _summonPowerCastCallback.CastSendCallback);
						_summonPowerCastCallback = CastCallbackStructure.Null;
					}

					// The periodic scan that queues auto attacks runs only while auto-attacking is
					// on.
					if(_microAI.IsAutoattaking)
					{
						CheckAutoattackPassability();
					}
				}
			}

			/// <summary>
			/// Clears every pending press and the joystick movement, and reports both targets as
			/// gone; the MicroAI itself stays attached.
			/// </summary>
			public override void OnDie()
			{
				_currentCastCallback = CastCallbackStructure.Null;
				_summonPowerCastCallback = CastCallbackStructure.Null;
				_lastAttackCastCallback = CastCallbackStructure.Null;
				_pressedAttackCastCallback = CastCallbackStructure.Null;

				_microAI.MoveDirection = Vector.Zero;
				_microAI.MovePower = 0f;

				StrongTargetChanged(null);
				TargetToAttackChanged(null);
			}

			private bool IsUniversalTargetValid(UniversalTarget target, IAbilitySlotInfo slotInfo)
			{
				bool validTarget = true;
				// Only entity targets are checked, and only when the slot info is known;
				// everything else counts as valid.
				if (target.Type == UniversalTarget.UniversalTargetType.Entity && slotInfo != null)
				{
					IUnit targetUnit = _world.FindUnit(target.TargetAsEntity);
					validTarget = _microAI.IsTargetValid(targetUnit, mControlledUnit, slotInfo.TargetSelector.UnitData.Range, slotInfo.TargetSelector.UnitData.Side, slotInfo.TargetSelector.UnitData.Priorities, slotInfo.TargetSelector.UnitData.Targetable, _world);
				}

				return validTarget;
			}

			/// <summary>
			/// Handler for a slot's active ability change: it rebuilds the button's selector and,
			/// when the slot info now reports another slot id, records when the replacement ends so
			/// ProcessStep re-reads the selector then.
			/// </summary>
			private void UpdateAbilitySlotInfo(AbilitySlotType slotType, int slotTypeId)
			{
				if (mControlledUnit == null)
				{
					return;
				}
				if (mControlledUnit.AbilitySet == null)
				{
					Log.e("mControlledUnit.AbilitySet is null");
					return;
				}
				// Slots without a button, such as Active ids above 3, are ignored.
				JoystickButtonType actionType = Untrusted.GetButtonType(slotType, slotTypeId);
			
				if (actionType == JoystickButtonType.NONE)
				{
					return;
				}

				IAbilitySlotInfo info = mControlledUnit.AbilitySet.GetSlotInfo(slotType, slotTypeId);

				UpdateTargetSelector(actionType, info);

				Time abilityReplaceTime = new Time();

				// A slot whose info reports a different SlotTypeId is taken to be standing in for
				// another slot.
				bool res = info.SlotTypeId != slotTypeId;

				if (res)
				{
					mControlledUnit.AbilitySet.GetSynonimSlot(slotType, slotTypeId, out abilityReplaceTime);

					// Only a time still in the future is stored, and only when it differs from the
					// one already pending.
					if (_world.TickStart < abilityReplaceTime && _abilitySlotReplaceTime[(int)actionType] != abilityReplaceTime)
					{
						_abilitySlotReplaceTime[(int)actionType] = abilityReplaceTime;
					}
				}
			}

			/// <summary>
			/// Rebuilds the button's selector when the slot holds an ability with a positive id; if
			/// that button is the current action, the action is cancelled so a target aimed with
			/// the old selector is not sent.
			/// </summary>
			private void UpdateTargetSelector(JoystickButtonType actionType, IAbilitySlotInfo slotInfo)
			{
				if (slotInfo != null && slotInfo.AbilityId > 0 && actionType != JoystickButtonType.NONE)
				{
					_targetSelectors[(int)actionType] = TargetSelector.FromTargetSelectorResData(slotInfo.TargetSelector);

					if (_microAI.ActiveActionType == actionType)
					{
						// Activate(false, true) cannot disable: with value false the disabling
						// path needs force false, so this call only returns the current flag.
						_microAI.Activate(false, true);
						_microAI.IsActionAvailable = false;
						_microAI.UniversalTarget = UniversalTarget.None;

						// Clear _currentCastCallback, to avoid senting ability target to server in idle
						if (_currentCastCallback.isNull() == false && _currentCastCallback.ActionType == _microAI.ActiveActionType)
						{
							_currentCastCallback = CastCallbackStructure.Null;
						}
					}
				}
			}

			/// <summary>
			/// Re-reads a button's selector after a slot replacement time has passed, logging when
			/// the unit or its ability set is missing.
			/// </summary>
			private void RefreshSlot(JoystickButtonType actionType)
			{
				if (mControlledUnit == null)
				{
					Log.e("mControlledUnit is null!");
					return;
				}
				if (mControlledUnit.AbilitySet == null)
				{
					Log.e("mControlledUnit.AbilitySet is null!");
					return;
				}
				
				if (actionType == JoystickButtonType.NONE)
				{
					return;
				}

				int slotTypeId = -1;
				AbilitySlotType slotType = Untrusted.GetSlot(actionType, out slotTypeId);

				if (slotType == AbilitySlotType.Invalid)
				{
					return;
				}

				IAbilitySlotInfo info = mControlledUnit.AbilitySet.GetSlotInfo(slotType, slotTypeId);
				if (info != null && info.AbilityId > 0)
				{
					_targetSelectors[(int)actionType] = TargetSelector.FromTargetSelectorResData(info.TargetSelector);
				}
			}

			/// <summary>
			/// Whether the button's ability may be used now: the slot must exist and hold an
			/// ability id of at least 0, CanCast must accept the server time, the unit must not be
			/// blocked for that kind of action, and it must not be mid-cast unless the slot forces
			/// casting.
			/// </summary>
			private bool CalculateActionAbility(JoystickButtonType actionType)
			{
				bool isAttackAction = actionType == JoystickButtonType.ATTACK;
				bool isButtonAction = actionType == JoystickButtonType.BUTTON_1
									|| actionType == JoystickButtonType.BUTTON_2
									|| actionType == JoystickButtonType.BUTTON_3;
				bool isSpecialAction = actionType == JoystickButtonType.SPECIAL;

				int slotTypeId = -1;
				AbilitySlotType slotType = Untrusted.GetSlot(actionType, out slotTypeId);

				if (slotType == AbilitySlotType.Invalid)
				{
					return false;
				}

				IAbilitySlotInfo info = mControlledUnit.AbilitySet.GetSlotInfo(slotType, slotTypeId);

				if (info == null)
				{
					return false;
				}

				// Holds the blocking flag: NoCast for the ability buttons and SPECIAL, NoAttack
				// for ATTACK; true means the action is blocked.
				bool canCast = false;

				if (isButtonAction || isSpecialAction)
				{
					canCast = mControlledUnit.UnitParams.NoCast;
				}
				else if (isAttackAction)
				{
					canCast = mControlledUnit.UnitParams.NoAttack;
				}

				// A unit busy casting can still use a slot marked as force cast.
				bool heroForceCast = !mControlledUnit.UnitParams.Casting || info.IsForceCast;

				bool shouldUse = info.AbilityId >= 0 && info.CanCast(_world.ServerTime) && !canCast && heroForceCast;

				return shouldUse;
			}

			/// <summary>
			/// Movement for this tick: the joystick's direction scaled by power, idle-period length
			/// and speed, or the MoveDelta set by the Moving state when the joystick power is 0.1
			/// or less.
			/// </summary>
			private Vector CalculateMoveDelta(IUnit unit, MicroAI context)
			{
				Vector moveDelta = context.MoveDelta;

				if (context.MovePower > 0.1)
				{
					// The scaled value is written back into MovePower: power 1, a 0.1 s idle
					// period and speed 5 give 0.5, so the delta is the direction times 0.5.
					context.MovePower *= unit.CurrentIdlePeriod.Length.Seconds * mControlledUnit.Speed;
					moveDelta = context.MoveDirection * (float)context.MovePower;
				}

				return moveDelta;
			}

			#region IUserInputHandler implementation

			/// <summary>
			/// Joystick movement. A unit that cannot move by itself has its movement zeroed.
			/// Otherwise the power and direction are stored, and joystick input during an automatic
			/// walk tries to stop the MicroAI.
			/// </summary>
			public void Move(Vector moveDirection, float movePower)
			{
				if (!mControlledUnit.UnitParams.CanSelfMove)
				{
					if (_microAI.MovePower > 0.00001)
					{
						_microAI.MovePower = 0d;
						_microAI.MoveDirection = Vector.Zero;
					}

					return;
				}

				// Stored for CalculateMoveDelta, which ProcessStep calls within the unit's idle
				// period.
				_microAI.MovePower = movePower;
				_microAI.MoveDirection = moveDirection;

				if (_microAI.MovePower > 0.00001 && _microAI.CurrentStateType == HumanInputState.Moving)
				{
					_microAI.IsActionAvailable = false;

					// Stopping succeeds only 300 ms after the MicroAI started; if it stops, the
					// pending ability and auto-attack presses are dropped, and if it keeps
					// running, the joystick movement is discarded so the walk continues.
					if (!_microAI.Activate(false, false))
					{
						_currentCastCallback = CastCallbackStructure.Null;
						_lastAttackCastCallback = CastCallbackStructure.Null;

					}
					else
					{
						_microAI.MovePower = 0d;
						_microAI.MoveDirection = Vector.Zero;
					}
				}
			}

			/// <summary>
			/// Handles an ability button event. Changed only aims the selector; other events set
			/// the MicroAI's action, aim it, and either start target search (short tap) or take the
			/// joystick-aimed target, then store the press for replay by ProcessStep.
			/// </summary>
			public AbilityActionResult AbilityAction(JoystickButtonEventArgs arg, Action<JoystickButtonType, ITargetSelector> castSend)
			{
				// CancelPressed calls Activate(false, true), which does not disable the MicroAI,
				// and leaves pending presses in place.
				if (arg.Event == JoystickButtonEventArgs.EventType.CancelPressed)
				{
					_microAI.Activate(false, true);

					return AbilityActionResult.None;
				}

				bool active = false;
				JoystickButtonType actionType = arg.ButtonType;
				Vector direction = arg.Direction;
				float power = arg.Power;

				TargetSelector abilitySelector = _targetSelectors[(int)actionType];

				// A button without a selector, because its slot has no ability with a positive id,
				// does nothing.
				if (abilitySelector == null)
				{
					_microAI.Activate(false, true);
					return AbilityActionResult.None;
				}

				if (arg.Event == JoystickButtonEventArgs.EventType.Changed)
				{
					// Changed only aims the selector for preview; nothing is queued until a later
					// event.
					abilitySelector.AimFromJoystickData(_world, mControlledUnit, power, direction);
					return new AbilityActionResult(active, true, abilitySelector, null);
				}

				_microAI.ActiveActionType = actionType;
				_microAI.ActionDirection = direction;
				_microAI.ActionPower = power;
				_microAI.CurrentAbilitySelector = abilitySelector;
				// Allows replacing the weak target again once 500 ms have passed since it was last
				// set or reset.
				_microAI.MicroAITarget.TryResetWeakTarget(_world.TickStart);

				// Without a joystick direction the cast aims along the unit's facing and, if power
				// is also zero, at the ability's auto-cast range.
				if (_microAI.ActionDirection == Vector.Zero)
				{
					_microAI.ActionDirection = _microAI.Owner.Direction;
					if (_microAI.ActionPower == 0)
					{
						_microAI.ActionPower = _microAI.CurrentAbilitySelector.Data.UnitData.AutoCastRange;
					}
				}
				_microAI.CurrentAbilitySelector.AimFromJoystickData(_world, mControlledUnit, _microAI.ActionPower, _microAI.ActionDirection);

				// Whether the ability can be used right now decides both availability for
				// ProcessStep and whether a short tap starts target search.
				active = CalculateActionAbility(_microAI.ActiveActionType);
				_microAI.IsActionAvailable = active;

				// A short tap on a castable ability enables the MicroAI, whose Idle state picks a
				// target and sets WouldAttack; other events try to stop it, which works only after
				// 300 ms of running.
				bool singleTap = (arg.Event == JoystickButtonEventArgs.EventType.ShortTap && _microAI.IsActionAvailable);
				_microAI.Activate(singleTap, false);

				if (!singleTap) // for singleTap old target from strong target, move, functions should be used, not, calculated by joystick direction
				{
					// For aimed casts the target is whatever the joystick-aimed selector hits; no
					// target means nothing is stored for replay.
					_microAI.UniversalTarget = _microAI.CurrentAbilitySelector.GetTarget();
					bool hasTarget = !(_microAI.UniversalTarget.Type == UniversalTarget.UniversalTargetType.None);
					_microAI.WouldAttack = hasTarget;
				}

				if (_microAI.WouldAttack)
				{
					// SPECIAL presses go to their own slot, which ProcessStep replays once without
					// a castability check.
					if (_microAI.ActiveActionType == JoystickButtonType.SPECIAL)
					{
						_summonPowerCastCallback = new CastCallbackStructure(arg, _microAI.ActiveActionType, castSend);
					}
					else
					{
						_currentCastCallback = new CastCallbackStructure(arg, _microAI.ActiveActionType, castSend);
					}
				}

				return new AbilityActionResult(active, _microAI.WouldAttack, _microAI.CurrentAbilitySelector, _microAI.MicroAITarget.Target);
			}

			/// <summary>
			/// Handles the attack button. It is ignored while an ability press is pending; Cancel
			/// drops the held attack, and other states select the attack action and keep a
			/// held-attack callback for replay.
			/// </summary>
			public AbilityActionResult AttackAction(DefaultAttackButtonEventArgs args)
			{
				if (!_currentCastCallback.isNull())
				{
					return AbilityActionResult.None;
				}
				if (args.State != DefaultAttackButtonEventArgs.AttackButtonState.Cancel)
				{
					_microAI.ActiveActionType = JoystickButtonType.ATTACK;
					_microAI.CurrentAbilitySelector = _targetSelectors[(int)_microAI.ActiveActionType];
					// Availability is computed before Activate, which starts target search only
					// when the attack can be used.
					_microAI.IsActionAvailable = CalculateActionAbility(_microAI.ActiveActionType);

					// Only the first press (Start) may release the weak target; replays use
					// Continue and do not.
					if (_microAI.IsActionAvailable && args.State == DefaultAttackButtonEventArgs.AttackButtonState.Start)
					{
						_microAI.MicroAITarget.TryResetWeakTarget(_world.TickStart);
					}

					// The stored copy always uses Continue, so replays never count as a new press.
					if (_pressedAttackCastCallback.isNull())
					{
						_pressedAttackCastCallback = new CastCallbackStructure(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Continue));
					}

					// With force true this call never disables the MicroAI; when the attack is
					// unavailable it leaves the state as it is.
					_microAI.Activate(_microAI.IsActionAvailable, true);

					return new AbilityActionResult(_microAI.IsActionAvailable, _microAI.WouldAttack, _microAI.CurrentAbilitySelector, _microAI.MicroAITarget.Target);
				}
				_pressedAttackCastCallback = CastCallbackStructure.Null;
				return AbilityActionResult.None;
			}

			public void SetStrongTarget(IUnit target)
			{
				_microAI.MicroAITarget.StrongTarget = target;
			}

			public void SetTargetListener(ITargetListener targetListener)
			{
				_targetListener = targetListener;
			}

			/// <summary>
			/// Turning auto-attack off also clears its target id, its running flag and any queued
			/// auto attack.
			/// </summary>
			public void EnableAutoattack(bool value)
			{
				_isAutoattackEnable = value;
				if (!value)
				{
					ResetAutoattack();
				}
			}

			/// <summary>
			/// Starting records the time, so the first scan happens 300 ms later.
			/// </summary>
			public void StartAutoattacking(bool value)
			{
				_microAI.IsAutoattaking = value;
				if (!value)
				{
					ResetAutoattack();
				}
				else
				{
					_lastAutoattackCheckTime = _world.TickStart;
				}
			}

			#endregion

			private void StrongTargetChanged(IUnit target)
			{
				if (_targetListener != null)
				{
					_targetListener.StrongTargetChanged(target);
				}
			}

			/// <summary>
			/// Forwards the change to the listener, then forgets the auto-attack unit when the
			/// target is cleared, or when the target is dead and is that same unit (the &amp;&amp;
			/// binds tighter than ||).
			/// </summary>
			private void TargetToAttackChanged(IUnit target)
			{
				if (_targetListener != null)
				{
					_targetListener.TargetToAttackChanged(target);
				}

				if (target == null || !target.IsAlive && _autoAttackUnitID.Equals(target.Id))
				{
					_autoAttackUnitID = ID<IEntity>.Invalid;
				}
			}

			private void ResetAutoattack()
			{
				_autoAttackUnitID = ID<IEntity>.Invalid;
				_microAI.IsAutoattaking = false;
				if (!_lastAttackCastCallback.isNull())
				{
					_lastAttackCastCallback = CastCallbackStructure.Null;
				}
			}

			/// <summary>
			/// At most once per 300 ms, queues an auto attack when some enemy team can see the
			/// controlled unit and the finder reports a target in range for attack slot Active 0.
			/// </summary>
			private void CheckAutoattackPassability()
			{
				if (_world.TickStart.CompareTo(_lastAutoattackCheckTime + DeltaTime.FromMiliseconds(checkTimeDelay)) >= 0)
				{
					_lastAutoattackCheckTime = _world.TickStart;
					if (mControlledUnit != null)
					{
						bool isEnemyVisible = false;
						// Every team except the unit's own and the neutral team is checked: with 4
						// teams and own team 1, teams 0 and 2 are asked.
						for (int teamId = 0; teamId < _world.Topology.TeamsCount; teamId++)
						{
							if (teamId != mControlledUnit.Role.TeamId && teamId != NeutralTeamId)
							{
								isEnemyVisible = isEnemyVisible || mControlledUnit.UnitParams.IsVisible(new BattleTopology.PlayerRole(teamId, 0));
							}
						}
						
						if (isEnemyVisible)
						{
							IAbilitySlotInfo info = mControlledUnit.AbilitySet.GetSlotInfo(AbilitySlotType.Active, 0);
							// The range follows TargetFindRange, so while auto-attacking on the
							// attack slot it is the attack's effect range.
							float range = _microAI.TargetFindRange(mControlledUnit, info, _microAI.MicroAITarget.StrongTarget != null, _microAI.IsAutoattaking);

							UnitClassValue unitClassMask = new UnitClassValue(UnitClassMask.Unit);

							// If the last auto-attack target still exists and is a minion, only
							// minions are searched; otherwise any unit class.
							if (_autoAttackUnitID.IsValid)
							{
								IUnit autoAttackUnit = _world.FindUnit(_autoAttackUnitID);
								if (autoAttackUnit != null)
								{
									if (autoAttackUnit.ClassType.Matches(UnitClassType.Minion, false))
									{
										unitClassMask = new UnitClassValue(UnitClassType.Minion);
									}
								}
							}

							var targets = _microAI.Finder.GetAllTargets(_world, mControlledUnit.Position, range, info.TargetSelector.UnitData.Side, unitClassMask);
							if (targets.Count > 0)
							{
								StartAutoAttaking();
							}
						}
					}
				}
			}

			/// <summary>
			/// Queues one attack with state Continue, which ProcessStep replays when the attack
			/// becomes castable.
			/// </summary>
			private void StartAutoAttaking()
			{
				_lastAttackCastCallback = new CastCallbackStructure(new DefaultAttackButtonEventArgs(DefaultAttackButtonEventArgs.AttackButtonState.Continue));
			}

			/// <summary>
			/// Drops all four pending presses without touching the MicroAI.
			/// </summary>
			public void Reset()
			{
				_currentCastCallback = CastCallbackStructure.Null;
				_summonPowerCastCallback = CastCallbackStructure.Null;
				_lastAttackCastCallback = CastCallbackStructure.Null;
				_pressedAttackCastCallback = CastCallbackStructure.Null;
			}
		}

		/// <summary>
		/// States of the MicroAI: End means disabled, Idle picks a target, Moving walks toward it,
		/// Action aims the ability and returns to End.
		/// </summary>
		protected enum HumanInputState
		{
			End,
			Idle,
			Moving,
			Action
		}

		protected class HumanInputEndState : BaseState<MicroAI, HumanInputState>
		{
			public HumanInputEndState(MicroAI context) : base(context)
			{}

			/// <summary>
			/// Clears any walk delta when End is entered again, so movement from the Moving state
			/// does not leak into later ticks.
			/// </summary>
			public override void ReInit()
			{
				_context.MoveDelta = Vector.Zero;
			}
		}

		protected class HumanInputIdleState : BaseState<MicroAI, HumanInputState>
		{
			public HumanInputIdleState(MicroAI context) : base(context)
			{}

			/// <summary>
			/// Runs when the MicroAI is enabled: keeps a valid strong target or picks the best
			/// target, then goes to Moving if the target is outside the ability's effect range, and
			/// to Action otherwise or when no target is found.
			/// </summary>
			public override void Enter()
			{
				var slotInfo = _context.GetActiveActionSlotInfo();

				if (slotInfo != null && (slotInfo.TargetSelector == null || slotInfo.TargetSelector.UnitData == null))
				{
					// target selector should be null for non correct ability slotId
					Log.e("Error(harmless?). TargetSelector is null due to icorrect ability slot ID. Most probably provided slot id is not valid for current unit");
					return;
				}

				// Reached only with usable slot data, or with no slot info at all; in the latter
				// case the state stays Idle.
				_context.WouldAttack = true;

				if (slotInfo != null)
				{
					float findRange = _context.TargetFindRange(_context.Owner, slotInfo, _context.MicroAITarget.StrongTarget != null, _context.IsAutoattaking);
					// The strong target is kept only if it is valid within the search range.
					bool hasStrongTarget = _context.IsTargetValid(_context.MicroAITarget.StrongTarget, _context.Owner, findRange, slotInfo.TargetSelector.UnitData.Side, slotInfo.TargetSelector.UnitData.Priorities, slotInfo.TargetSelector.UnitData.Targetable, _context.World);
					IUnit newTarget = _context.MicroAITarget.StrongTarget;
					if (!hasStrongTarget)
					{
						// Candidates are searched around the unit within the search range, limited
						// to the ability's side and class mask.
						var targets = _context.Finder.GetAllTargets(_context.World, _context.Owner.Position, findRange, slotInfo.TargetSelector.UnitData.Side, slotInfo.TargetSelector.UnitData.ClassMask);
						var microAITargetIsCorrect = _context.IsTargetValid(_context.MicroAITarget.WeakTarget, _context.Owner, findRange, slotInfo.TargetSelector.UnitData.Side, slotInfo.TargetSelector.UnitData.Priorities, slotInfo.TargetSelector.UnitData.Targetable, _context.World);
						// With an invalid weak target, or one that may be replaced after 500 ms,
						// the best target is chosen freely; otherwise the current weak target is
						// passed in for the filter to prefer.
						if (microAITargetIsCorrect == false || _context.MicroAITarget.IsWeakTargetCanBeChanged)
						{
							newTarget = _context.Filter.GetBestTarget(_context.World, 
							                                          _context.Finder, 
							                                          targets, 
							                                          _context.Owner.Position, 
							                                          slotInfo.TargetSelector.UnitData.Range, 
							                                          null, 
							                                          slotInfo.TargetSelector.UnitData.Priorities.ToArray<UnitClassValue>());
						}
						else
						{
							newTarget = _context.Filter.GetBestTarget(_context.World, 
							                                          _context.Finder, 
							                                          targets, 
							                                          _context.Owner.Position, 
							                                          slotInfo.TargetSelector.UnitData.Range, 
							                                          _context.MicroAITarget.WeakTarget, 
							                                          slotInfo.TargetSelector.UnitData.Priorities.ToArray<UnitClassValue>());
						}
						
					}

					// Sets the weak target and resets its timer even when the target is unchanged.
					_context.MicroAITarget.SetTarget(newTarget, _context.World.TickStart);

					if (_context.MicroAITarget.Target != null)
					{
						// The distance is measured to the target's body, and the ability's effect
						// range decides whether to walk first.
						float rangeToTarget = _context.World.GeometryManager.DistanceToUnitBody(_context.Owner, _context.MicroAITarget.Target);
						if (rangeToTarget > _context.EffectRangeForData(slotInfo))
						{
							StateMachine.SwitchState(HumanInputState.Moving);
						}
						else
						{
							StateMachine.SwitchState(HumanInputState.Action);
						}
					}
					else
					{
						// With no target, Action runs at once; for targetable abilities it then
						// marks the action unavailable.
						StateMachine.SwitchState(HumanInputState.Action);
					}
				}
			}
		}

		protected class HumanInputActionState : BaseState<MicroAI, HumanInputState>
		{
			public HumanInputActionState(MicroAI context) : base(context)
			{}

			/// <summary>
			/// Aims the ability and ends the MicroAI cycle. A valid target in effect range is aimed
			/// at directly. A targetable ability without one is cancelled, and other abilities fire
			/// along the facing at auto-cast range.
			/// </summary>
			public override void Enter()
			{
				IAbilitySlotInfo slotInfo = _context.GetActiveActionSlotInfo();

				// The current target is checked against the effect range, which is tighter than
				// the search range used in Idle.
				bool hasStrongTarget = _context.IsTargetValid(_context.MicroAITarget.Target,
				                                              _context.Owner,
				                                              _context.EffectRangeForData(slotInfo),
				                                              slotInfo.TargetSelector.UnitData.Side,
				                                              slotInfo.TargetSelector.UnitData.Priorities,
				                                              slotInfo.TargetSelector.UnitData.Targetable,
				                                              _context.World);
				if (hasStrongTarget)
				{
					_context.CurrentAbilitySelector.AimToUnit(_context.World, _context.Owner, _context.MicroAITarget.Target);
					_context.UniversalTarget = _context.CurrentAbilitySelector.GetTarget();
					if (_context.UniversalTarget.HasEntity)
					{
						if (_context.UniversalTarget.TargetAsEntity.Equals(_context.Owner.Id) && _context.ActiveActionType == JoystickButtonType.ATTACK)
						{
							_context.CurrentAbilitySelector.AimToUnit(_context.World, _context.Owner, _context.MicroAITarget.Target);
							_context.UniversalTarget = _context.CurrentAbilitySelector.GetTarget();
						}
					}
				}
				else if (slotInfo.TargetSelector.UnitData.Targetable)
				{
					// A targetable ability with no valid target is not cast; attacks keep
					// WouldAttack so the held attack stays armed.
					if (_context.ActiveActionType != JoystickButtonType.ATTACK)
					{
						_context.WouldAttack = false;
					}
					_context.IsActionAvailable = false;
				}
				else
				{
					// Abilities that need no target fire along the unit's facing at the auto-cast
					// range.
					Vector activationDirection = _context.Owner.Direction;
					float power = slotInfo.TargetSelector.UnitData.AutoCastRange;

					_context.CurrentAbilitySelector.AimFromJoystickData(_context.World, _context.Owner, power, activationDirection);
					_context.UniversalTarget = _context.CurrentAbilitySelector.GetTarget();
				}

				// Always ends in End, which disables the MicroAI and clears the temporary target;
				// ProcessStep then sends the cast.
				StateMachine.SwitchState(HumanInputState.End);
			}
		}

		/// <summary>
		/// The only state here that implements IMicroAIState, so it is the only one MicroAI.Execute
		/// runs each tick.
		/// </summary>
		protected class HumanInputMovingState : BaseState<MicroAI, HumanInputState>, MicroAI.IMicroAIState
		{
			public HumanInputMovingState(MicroAI context) : base(context)
			{}

			/// <summary>
			/// Each tick, while the target stays valid and out of effect range, sets MoveDelta
			/// toward it; otherwise switches to Action.
			/// </summary>
			public void Execute(IWorld world)
			{
				Shared.TimeSpan idlePeriod = _context.Owner.CurrentIdlePeriod;
				IAbilitySlotInfo slotInfo = _context.GetActiveActionSlotInfo();
				// Without a strong target the search is limited to the ability's range; with one,
				// to the unit's visibility radius.
				float findRange = _context.MicroAITarget.StrongTarget == null ? slotInfo.TargetSelector.UnitData.Range : _context.Owner.VisibilityRadius;
				bool hasStrongTarget = _context.IsTargetValid(_context.MicroAITarget.Target, _context.Owner, findRange, slotInfo.TargetSelector.UnitData.Side, slotInfo.TargetSelector.UnitData.Priorities, slotInfo.TargetSelector.UnitData.Targetable, _context.World);
				if (hasStrongTarget)
				{
					float rangeToTarget = world.GeometryManager.DistanceToUnitBody(_context.Owner, _context.MicroAITarget.Target);
					if (rangeToTarget > _context.EffectRangeForData(slotInfo))
					{
						Vector directionToTarget = _context.MicroAITarget.Target.Position - _context.Owner.Position;

						// Time to cover the distance at the unit's speed: 6 units at speed 3 take
						// 2 s.
						DeltaTime timeToMove = DeltaTime.FromSeconds((double)rangeToTarget / _context.Owner.Speed);
						Vector moveDelta = Vector.Zero;

						// If the target is reachable within the idle period, the whole vector to
						// its centre is used; otherwise a step of speed times idle time, for
						// example 3 * 0.1 s = 0.3 units.
						if (timeToMove < idlePeriod.Length)
						{
							moveDelta = directionToTarget;
						}
						else
						{
							moveDelta = directionToTarget.Normalized() * _context.Owner.Speed * (float)idlePeriod.Length.Seconds;
						}
						_context.MoveDelta = moveDelta;
					}
					else
					{
						StateMachine.SwitchState(HumanInputState.Action);
					}
				}
				else
				{
					StateMachine.SwitchState(HumanInputState.Action);
				}
			}
		}

		/// <summary>
		/// Holds three targets: the strong target chosen by the player, the weak target last picked
		/// automatically, and the temporary target in use for the current cycle, reported as
		/// Target.
		/// </summary>
		protected class MicroAITarget
		{
			private IUnit _weakTarget;
			private IUnit _strongTarget;
			private IUnit _tempTarget;
			/// <summary>
			/// How long, in milliseconds, a weak target is kept before TryResetWeakTarget allows
			/// replacing it.
			/// </summary>
			private const int TargetResetDelay = 500; // 0.5seconds
			private Time _lastTargetResetTime = Time.Infinity;
			/// <summary>
			/// Set by TryResetWeakTarget; Idle uses it to decide whether the current weak target
			/// must be kept.
			/// </summary>
			public bool IsWeakTargetCanBeChanged = true;

			/// <summary>
			/// Both start as no-op lambdas, so they can be called without a null check; HumanInput
			/// adds its handlers to them.
			/// </summary>
			public Action<IUnit> StrongTargetChanged = a => {};
			public Action<IUnit> TargetToAttackChanged = a => {};

			public IUnit StrongTarget
			{
				get
				{
					return _strongTarget;
				}
				// Notifies only on a real change.
				set
				{
					if (_strongTarget != value)
					{
						_strongTarget = value;
						StrongTargetChanged(_strongTarget);
					}
				}
			}

			public IUnit WeakTarget
			{
				get
				{
					return _weakTarget;
				}
			}

			/// <summary>
			/// Clears the weak target and restarts the timer; the temporary target is left as it
			/// is.
			/// </summary>
			public void ResetWeakTarget(Time time)
			{
				if (_weakTarget != null)
				{
					_weakTarget = null;
					TargetToAttackChanged(null);

					_lastTargetResetTime = time;
				}
			}

			public IUnit Target
			{
				get
				{
					return _tempTarget;
				}
			}

			/// <summary>
			/// The weak target is always replaced and its timer reset; the temporary target and its
			/// notification change only when the unit differs.
			/// </summary>
			public void SetTarget(IUnit target, Time time)
			{
				_weakTarget = target;
				_lastTargetResetTime = time;

				if (_tempTarget != target)
				{
					_tempTarget = target;
					TargetToAttackChanged(target);
				}
			}

			public void ResetTempTarget()
			{
				_tempTarget = null;
			}

			/// <summary>
			/// Run each tick before the state: clears the strong target and resets the weak one
			/// when out of visibility, untargetable for the caster's role, dead or null.
			/// </summary>
			public void ValidateTargets(IUnit caster, IWorld world)
			{
				if (!ValidateTarget(_strongTarget, caster, world))
				{
					StrongTarget = null;
				}
				if (!ValidateTarget(_weakTarget, caster, world))
				{
					ResetWeakTarget(world.TickStart);
				}
			}

			/// <summary>
			/// A null target counts as invalid.
			/// </summary>
			private bool ValidateTarget(IUnit target, IUnit caster, IWorld world)
			{
				if (target != null)
				{
					float distanceToTarget = world.GeometryManager.DistanceToUnitBody(caster, target);
					if (distanceToTarget > caster.VisibilityRadius || !target.CanBeTargetFor(caster.Role) || !target.IsAlive)
					{
						return false;
					}
				}
				else
				{
					return false;
				}

				return true;
			}

			/// <summary>
			/// Does not clear anything: it only sets IsWeakTargetCanBeChanged to whether 500 ms
			/// have passed since the last set or reset, so a target set at 10.0 s may be replaced
			/// from 10.5 s.
			/// </summary>
			public void TryResetWeakTarget(Time currentTime)
			{
				IsWeakTargetCanBeChanged = (currentTime.CompareTo(_lastTargetResetTime + DeltaTime.FromMiliseconds(TargetResetDelay)) >= 0);
			}
		}

		/// <summary>
		/// State machine over HumanInputState plus the shared blackboard that HumanInput, its
		/// states and ProcessStep read and write.
		/// </summary>
		protected class MicroAI : FiniteStateMachine<HumanInputState>
		{
			/// <summary>
			/// Minimum time in milliseconds the machine stays enabled before a non-forced
			/// Activate(false) can stop it.
			/// </summary>
			private const int UninterruptedTime = 300;

			public interface IMicroAIState
			{
				void Execute(IWorld world);
			}

			private IMicroAIState _currentMicroAIState;
			private Time _lastStartTime;
			private bool _enable;
			/// <summary>
			/// When set, attack-slot searches use the attack's effect range instead of the ability
			/// range.
			/// </summary>
			public bool IsAutoattaking;

			public Action OnWorkEnded = () => {};
			public Vector MoveDelta;
			public MicroAITarget MicroAITarget;
			public UniversalTarget UniversalTarget;
			/// <summary>
			/// Cleared by the Action state when a non-attack ability has no target; when false,
			/// AbilityAction stores no press.
			/// </summary>
			public bool WouldAttack = true;
			public JoystickButtonType ActiveActionType;
			public bool IsActionAvailable;
			public Vector ActionDirection;
			public float ActionPower;
			public double MovePower;
			public Vector MoveDirection;
			public TargetSelector CurrentAbilitySelector;
			public IWorld World;

			public bool Enable
			{
				get
				{
					return _enable;
				}
			}

			/// <summary>
			/// Turns the machine on or off and returns the resulting flag. Enabling records the
			/// start time and enters Idle. Disabling happens only with force false and at least 300
			/// ms since the start, so a call with force true never disables.
			/// </summary>
			public bool Activate(bool value, bool force = false)
			{
				if (_enable != value)
				{
					if (value)
					{
						_lastStartTime = World.TickStart;
						_enable = value;
						SwitchState(HumanInputState.Idle);
					}
					// prevent long ticks
					else if (!force && !value && World.TickStart.CompareTo(_lastStartTime + DeltaTime.FromMiliseconds(UninterruptedTime)) >= 0)
					{
						// Disabling goes through End, so the End handling in SwitchState also
						// runs.
						_enable = value;
						SwitchState(HumanInputState.End);
					}
				}

				return _enable;
			}

			/// <summary>
			/// Wraps the base switch: whenever the new state is End, the machine is disabled,
			/// OnWorkEnded fires and the temporary target is cleared.
			/// </summary>
			public override void SwitchState(HumanInputState nextStateType, bool force = false)
			{
				base.SwitchState(nextStateType, force);
				if (base.CurrentStateType == HumanInputState.End)
				{
					_enable = false;

					OnWorkEnded();

					MicroAITarget.ResetTempTarget();
				}

				// States that do not implement IMicroAIState leave this null, so Execute then
				// skips the state step.
				_currentMicroAIState = _currentState as IMicroAIState;
			}

			public void Execute(IWorld world)
			{
				// Targets are validated before the state runs, so a state never acts on a target
				// that just died or left view.
				MicroAITarget.ValidateTargets(Owner, world);

				if (_currentMicroAIState != null)
				{
					_currentMicroAIState.Execute(world);
				}
				Finder.Refresh(world);
			}

			public TargetFinder Finder
			{
				get;
				private set;
			}

			public IUnit Owner
			{
				get;
				private set;
			}

			public PriorityFilter Filter
			{
				get;
				private set;
			}

			/// <summary>
			/// Must run before any other use: it sets the owner, finder and filter and creates the
			/// MicroAITarget that HumanInput subscribes to.
			/// </summary>
			public void Init(IUnit owner, TargetFinder finder, PriorityFilter filter)
			{
				Owner = owner;
				Filter = filter;
				Finder = finder;
				MoveDelta = Vector.Zero;
				ActiveActionType = JoystickButtonType.ATTACK;
				IsActionAvailable = false;
				MicroAITarget = new MicroAITarget();
			}

			/// <summary>
			/// A target is valid when it is non-null and alive, targetable by the caster's role,
			/// within attackRange of the caster's body and on the ability's side, and, for
			/// targetable abilities, when it matches at least one priority mask.
			/// </summary>
			public bool IsTargetValid(
				IUnit				currentTarget,
				IUnit				caster,
				float				attackRange,
				UnitSide			unitSideInAbility,
				IEnumerable<UnitClassValue>	priorities,
				bool				isTargetableAbility,
				IWorld				world)
			{
				bool isTargetValid = currentTarget != null;
				if (isTargetValid)
				{
					isTargetValid = isTargetValid && currentTarget.IsAlive;
					isTargetValid = isTargetValid && currentTarget.CanBeTargetFor(caster.Role);
					isTargetValid = isTargetValid && CanEffectTarget(caster, attackRange, currentTarget, world);
					isTargetValid = isTargetValid && IsTargetSideCompare(unitSideInAbility, Finder.GetUnitSide(currentTarget, world));

					// With an empty priority list, a targetable ability rejects every target,
					// while a non-targetable ability accepts it.
					bool isTargeted = false;
					foreach (UnitClassValue mask in priorities)
					{
						if (mask.Matches(currentTarget.ClassType))
						{
							isTargeted = true;
							break;
						}
					}
					isTargetValid = isTargetValid && (isTargeted || !isTargetableAbility);
				}
				return isTargetValid;
			}

			/// <summary>
			/// A caster can always affect itself; another unit must be within the radius of body
			/// distance, and null is never affected.
			/// </summary>
			public bool CanEffectTarget(IUnit caster, float radius, IUnit target, IWorld world)
			{
				bool canEffect = false;
				if (target != null)
				{
					if (caster.Id != target.Id)
					{
						float dist = world.GeometryManager.DistanceToUnitBody(caster, target);
						canEffect = dist <= radius;
					}
					else
					{
						canEffect = true;
					}
				}

				return canEffect;
			}

			/// <summary>
			/// UnitSide.All accepts any side; any other value needs an exact match.
			/// </summary>
			public bool IsTargetSideCompare(UnitSide unitSideInAbility, UnitSide targetSide)
			{
				bool isTargetValid = false;
				if (unitSideInAbility == UnitSide.All)
				{
					isTargetValid = true;
				}
				else
				{
					isTargetValid = unitSideInAbility == targetSide;
				}

				return isTargetValid;
			}

			/// <summary>
			/// Search range for a slot: the effect range on the attack slot while auto-attacking,
			/// otherwise the visibility radius when a strong target exists, otherwise the ability's
			/// own range.
			/// </summary>
			public float TargetFindRange(IUnit caster, IAbilitySlotInfo info, bool hasStrongTarget, bool isAutoattack)
			{
				float findRange = info.TargetSelector.UnitData.Range;
				if (info.SlotTypeId == (int)JoystickButtonType.ATTACK && isAutoattack)
				{
					findRange = EffectRangeForData(info);
				}
				else if (hasStrongTarget)
				{
					findRange = caster.VisibilityRadius;
				}
				return findRange;
			}

			/// <summary>
			/// Uses the attack range unless it is zero, in which case the area-of-target radius is
			/// used.
			/// </summary>
			public float EffectRangeForData(IAbilitySlotInfo info)
			{
				float res = info.TargetSelector.GeomData.AttackRange != 0 ? info.TargetSelector.GeomData.AttackRange : info.TargetSelector.GeomData.AreaOfTargetRadius;
				return res;
			}

			public IAbilitySlotInfo GetActiveActionSlotInfo()
			{
				return GetActiveActionSlotInfo(ActiveActionType);
			}

			/// <summary>
			/// Null for buttons without a slot, such as NONE.
			/// </summary>
			public IAbilitySlotInfo GetActiveActionSlotInfo(JoystickButtonType activeActionType)
			{
				IAbilitySlotInfo info = null;
				int slotTypeId = -1;
				AbilitySlotType slotType = Untrusted.GetSlot(activeActionType, out slotTypeId);
				if (slotType != AbilitySlotType.Invalid)
				{
					info = Owner.AbilitySet.GetSlotInfo(slotType, slotTypeId);
				}

				return info;
			}
		}

		/// <summary>
		/// Client-only state of the untrusted world: wrapper repositories over the shared sources,
		/// selectors, geometry, the cheat and ping queues and the controllable unit set.
		/// </summary>
		protected class ClientOnlyData
		{
			public Untrusted.IUnitRepository mUnits;
			public Untrusted.IDispatchRepository mDispatches;

			public IObjectSelector<IUnit> mBaseSelector;
			public IObjectSelector<Untrusted.IUnitImpl> mSelector;

			public GeometryManager<Untrusted.IUnitImpl> mGeometryManager;

			public IBattleEventListener mClientEventListener;

			public Shared.Battle.BattleTopology.PlayerRole mUserRole = BattleTopology.PlayerRole.InvalidRole;

			public CheatsCollector mCheatsColllector;

			public PingCollectors mPingCollectors;

			public ControllableUnitSet mControllableUnitSet;

			/// <summary>
			/// -1 means no hero switch is pending; ProcessStrategies sends the request and resets
			/// it.
			/// </summary>
			public int mIntentionToChangeActiveHeroId = -1;

			public ClientOnlyData(Shared.Battle.BattleTopology.PlayerRole role, Untrusted.IUntrustedWorld world, IUnitRepositorySource baseUnits, IDispatchRepositorySource baseDispatches, IBattleEventListener battleEvetnListener)
			{
				mUserRole = role;
				mUnits = EntityDomainImpl.ConstructUnitRepository(world, baseUnits);
				mDispatches = EntityDomainImpl.ConstructDispatchRepository(world, baseDispatches);

				// The repositories are built first because the selectors and the geometry manager
				// read from them.
				mBaseSelector = new ObjectSelector<IUnit>(mUnits.Interfaces);
				mSelector = new ObjectSelector<Untrusted.IUnitImpl>(mUnits);

				mGeometryManager = new GeometryManager<Untrusted.IUnitImpl>(mUnits.Interfaces, mDispatches.Interfaces);

				mClientEventListener = battleEvetnListener;

				mCheatsColllector = new CheatsCollector(world);

				mPingCollectors = new PingCollectors(world);

				mControllableUnitSet = new ControllableUnitSet(world, battleEvetnListener);
			}
		}

		/// <summary>
		/// The client's world: it processes server messages, exposes world views combining shared
		/// and client data, runs strategies and prediction each tick, and forwards component
		/// changes to the battle event listener.
		/// </summary>
		protected class UntrustedLogic : IUntrustedLogic, Untrusted.IUntrustedWorld, Untrusted.IUntrustedLogicHandler, IUntrustedWorldCtl, IWorld, IEntityEventListener
		{
			Shared.Battle.Common.SharedData mSharedData;
			Untrusted.ClientOnlyData mClientData;

			Shared.Battle.Common.IUntrustedSideTransport mTransport;
			
			Shared.Battle.Common.Predictor mPredictor;

			Untrusted.IUnitImpl mCurrentlyControlledUnit;

			IBattleClientMonitor mMonitor;

			/// <summary>
			/// Length of each tick sent but not yet confirmed by a SyncTimeMessage; AdjustTime sums
			/// them to place the predicted tick ahead of server time.
			/// </summary>
			Dictionary<ID<LogicTick>, DeltaTime> mUnconfirmedTicks = new Dictionary<ID<LogicTick>, DeltaTime>();
			/// <summary>
			/// Local clock time each tick was sent, used to measure the round trip when its sync
			/// arrives.
			/// </summary>
			Dictionary<ID<LogicTick>, KeyValuePair<Time, DateTime>> mDbgTickTimes = new Dictionary<ID<LogicTick>, KeyValuePair<Time,DateTime>>();

			Descriptions mDescriptions;
			SummonersPowerDescriptions mSummonersPower;
			Shared.Battle.MissionConstants mMissionConstants;


			/// <summary>
			/// Server time from the last sync; used as ServerTime unless the transport is shared.
			/// </summary>
			Time mServerTime;

			public UntrustedLogic(Shared.Battle.BattleTopology.PlayerRole role, IBattleEventListener battleEvetnListener, Shared.Battle.Common.SharedData sharedData, Shared.Battle.Common.Predictor predictor, Shared.Battle.Common.IUntrustedSideTransport transport, BattleMonitor.IBattleClientMonitor monitor, Descriptions descriptions, SummonersPowerDescriptions summonersPower, MissionConstants missionConstants)
			{
				mMonitor = monitor;

				mDescriptions = descriptions;
				mSummonersPower = summonersPower;
				mSharedData = sharedData;
				// World returns this object, so it can be given to shared data before the
				// remaining fields are set.
				mSharedData.SetWorld(World);
				mMissionConstants = missionConstants;
				// Built from the shared sources, so ClientOnlyData's repositories wrap the same
				// entities that shared data creates.
				mClientData = new Untrusted.ClientOnlyData(role, this, mSharedData.mUnits, mSharedData.mDispatches, battleEvetnListener);
				mTransport = transport;
				// Subscribes OnReceiveEvent to the transport's message event.
				mTransport.OnReceiveEvent += this.OnReceiveEvent;

				mPredictor = predictor;

				mClientData.mClientEventListener.ConnectToBattle(Provider);

				// Shared-data events attach this object as component listener for each new unit or
				// dispatch and detach it before removal; client-repository events manage
				// strategies and visuals.
				mSharedData.mUnits.OnAdded += this.OnAddUnit;
				mSharedData.mUnits.OnBeforeRemove += this.OnBeforeRemoveUnit;

				mSharedData.mDispatches.OnAdded += this.OnAddDispatch;
				mSharedData.mDispatches.OnBeforeRemove += this.OnBeforeRemoveDispatch;

				mClientData.mUnits.OnAdded += this.OnAddUnitImpl;
				mClientData.mUnits.OnBeforeRemove += this.OnBeforeRemoveUnitImpl;

				mClientData.mDispatches.OnAdded += this.OnAddDispatchImpl;
				mClientData.mDispatches.OnBeforeRemove += this.OnBeforeRemoveDispatchImpl;
			}

			ID<LogicTick> IWorldView.TickId
			{
				get
				{
					return mSharedData.mTickId;
				}
			}

			Shared.TimeSpan IWorldView.TickSpan
			{
				get
				{
					return mSharedData.mTickTime;
				}
			}

			Time IWorldView.TickStart
			{
				get
				{
					return mSharedData.mTickTime.Start;
				}
			}
			Time IWorldView.TickEnd
			{
				get
				{
					return mSharedData.mTickTime.End;
				}
			}

			Time IWorldView.ServerTime
			{
				get
				{
					// With a shared transport the server time is the end of the current tick;
					// otherwise it is the time from the last sync.
					return mTransport.IsSharedTransport ? mSharedData.mTickTime.End : mServerTime;
				}
			}

			Descriptions IWorldView.Descriptions
			{
				get
				{
					return mDescriptions;
				}
			}

			ISummonersPowerDescriptions IWorldView.SummonersPower
			{
				get
				{
					return mSummonersPower;
				}
			}

			IDashboard IWorldView.Dashboard
			{
				get
				{
					return mSharedData.mDashboard;
				}
			}

			IUnit IWorldView.FindUnit(ID<IEntity> id)
			{
				return mClientData.mUnits.Find(id);
			}

			IDispatch IWorldView.FindDispatch(ID<IEntity> id)
			{
				return mClientData.mDispatches.Find(id);
			}

			UnitRespawnTimes IWorldView.RespawnTimes
			{
				get
				{
					return mSharedData.RespawnTimes;
				}
			}

			Random IWorld.Random
			{
				get
				{
					return mSharedData.mRandom;
				}
			}

			ICommandSet IWorld.CommandSet
			{
				get
				{
					return mSharedData.mCommandQueue;
				}
			}

			BattleTopology IWorld.Topology
			{
				get
				{
					return mSharedData.mBattleTopology;
				}
			}

			IObjectSelector<IUnit> IWorld.BaseSelector
			{
				get
				{
					return mClientData.mBaseSelector;
				}
			}

			IStatisticsSummary IWorld.StatSummary
			{
				get
				{
					return mSharedData.mStatSummary;
				}
			}

			IGeometryManager IWorld.GeometryManager
			{
				get
				{
					return mClientData.mGeometryManager;
				}
			}

			IMovement IWorld.Movement
			{
				get
				{
					return mSharedData.Movement;
				}
			}

			Ai.IResources IWorld.AiResources
			{
				get
				{
					// The client world has no AI resources of its own and returns the empty set.
					return Ai.EmptyResources;
				}
			}

			/// <summary>
			/// Only records the request; the command is built in the next ProcessStrategies.
			/// </summary>
			void IUntrustedWorldCtl.SelectActiveHero(int heroId)
			{
				mClientData.mIntentionToChangeActiveHeroId = heroId;
			}

			void IUntrustedWorldCtl.PushCheat(string text)
			{
				mClientData.mCheatsColllector.PushCheat(text);
			}

			void IUntrustedWorldCtl.PushPing(PingNotification ping)
			{
				mClientData.mPingCollectors.PushPing(ping);
			}

			Shared.Battle.IUnit IUntrustedWorld.ActiveUnit
			{
				get
				{
					return mClientData.mControllableUnitSet.ActiveUnit;
				}
			}

			Shared.Battle.IUnit IUntrustedWorld.ControlledUnit
			{
				get
				{
					return mClientData.mControllableUnitSet.ControlledUnit;
				}
			}

			BattleTopology.PlayerRole IUntrustedWorld.Role
			{
				get
				{
					return mClientData.mUserRole;
				}
			}

			IUnitRepository IUntrustedWorld.UnitRepository
			{
				get
				{
					return mClientData.mUnits;
				}
			}

			IDispatchRepository IUntrustedWorld.DispatchRepository
			{
				get
				{
					return mClientData.mDispatches;
				}
			}

			IObjectSelector<IUnitImpl> IUntrustedWorld.Selector
			{
				get
				{
					return mClientData.mSelector;
				}
			}

			Geom2d.BaseCircleObjectSet<IUnitImpl> IUntrustedWorld.GeometrySelectorCore
			{
				get
				{
					return mClientData.mGeometryManager.GeomSelector;
				}
			}

			IUnitImpl IUntrustedWorld.FindUnit(ID<IEntity> unitId)
			{
				return mClientData.mUnits.Find(unitId);
			}

			IDispatchImpl IUntrustedWorld.FindDispatch(ID<IEntity> dispatchId)
			{
				return mClientData.mDispatches.Find(dispatchId);
			}

			IUnitRepositorySource IUntrustedLogicHandler.UnitSharedSource
			{
				get
				{
					return mSharedData.mUnits;
				}
			}

			IDispatchRepositorySource IUntrustedLogicHandler.DispatchSharedSource
			{
				get
				{
					return mSharedData.mDispatches;
				}
			}

			IUntrustedSideTransport IUntrustedLogicHandler.Transport
			{
				get
				{
					return mTransport;
				}
			}

			IBattleEventListener IUntrustedLogicHandler.ClientEventListener
			{
				get
				{
					return mClientData.mClientEventListener;
				}
			}

			void IUntrustedLogicHandler.PauseAllStrategies(bool isPause)
			{
				// Read each tick by ProcessStrategies; while set, strategies tick but push no
				// steps.
				mSharedData.mPauseAllStrategies = isPause;
			}

			void IUntrustedLogicHandler.UpdateControlledUnitStates(ID<IEntity>[] controllableUnits)
			{
				mClientData.mControllableUnitSet.UpdateUnitStates(controllableUnits);
			}

			void IUntrustedLogicHandler.SetActiveUnit(int id)
			{
				mClientData.mControllableUnitSet.UpdateActiveUnit(id);
			}

			void IUntrustedLogicHandler.SetControlledUnit(int id)
			{
				mClientData.mControllableUnitSet.UpdateControlledUnit(id);
			}

			/// <summary>
			/// Sets the flag that makes VisualTick and message processing stop.
			/// </summary>
			void IUntrustedLogicHandler.ProcessBattleFinished(int winnerTeamId)
			{
				mSharedData.mBattleFinished = true;
			}

			/// <summary>
			/// Handles a server time sync for a confirmed client tick. It records the round-trip
			/// ping and interpolation lag, confirms the tick with the predictor, and moves the
			/// current tick start to the server time plus the time of ticks still unconfirmed plus
			/// the prediction length.
			/// </summary>
			void IUntrustedLogicHandler.AdjustTime(Shared.Battle.LogicMessages.SyncTimeMessage sync)
			{
				KeyValuePair<Time, DateTime> tickTime;
				if (mDbgTickTimes.TryGetValue(sync.ClientTickId, out tickTime))
				{
					mDbgTickTimes.Remove(sync.ClientTickId);
					// Wall-clock milliseconds since this tick was sent.
					int delta = (int)(DateTime.Now - tickTime.Value).TotalMilliseconds;

					// ignore total acknowledge time from start, to beforeBeginBattlePanel milliseconds == 0
					if (Provider.Dashboard.GetIntParam("Time") > 15000 && delta>= 0)
					{
						Provider.Dashboard.AvgParam("Total.PING", delta);
						Provider.Dashboard.MinMaxParam("MinMax.PING", delta);
					}

				}

				if (mClientData.mControllableUnitSet.ActiveUnit != null)
				{
					// Records how far the active unit's view lags behind its newest data.
					Provider.Dashboard.AvgParam("Interp.LAG", mClientData.mControllableUnitSet.ActiveUnit.Interpolation.InterpolationLag.MilliSeconds);
				}

				mUnconfirmedTicks.Remove(sync.ClientTickId);

				// Example: server time 5000 ms with two 33 ms ticks still unconfirmed and a 100 ms
				// prediction length gives added = 66 ms and a new tick start of 5166 ms.
				DeltaTime added = DeltaTime.Zero;
				foreach (var kv in mUnconfirmedTicks)
				{
					added += kv.Value;
				}
				Provider.Dashboard.SetParam("Unconf.TICKS", mUnconfirmedTicks.Count);

				// serverTickTime start
				// + currTickTime start
				// + cumulative delta time of all unconfirmed ticks
				mPredictor.ApprovedTillCommand(sync.ClientTickId, sync.ActualTime + added - Time.Zero);

				// new start = serverTickTime start
				// + currTickTime start
				// + cumulative delta time of all unconfirmed ticks
				// + predictionLength
				// new tickTime length is not changed now

				mSharedData.mTickTime = new Shared.TimeSpan(sync.ActualTime + added + mPredictor.PredictionLength, mSharedData.mTickTime.Length);
				
				// Only the tick start moves; the tick length is kept.
				mServerTime = sync.Time;

			}

			/// <summary>
			/// Each overload forwards a refreshed component to the event listener with its
			/// UntrustedOwner, the wrapper that the entity constructors link to.
			/// </summary>
			void IEntityEventListener.RefreshComponent(IEntityCoreComponent component)
			{
			}

			void IEntityEventListener.RefreshComponent(IAbilitySetComponent component)
			{
				mClientData.mClientEventListener.RefreshAbilitySet(component.Owner.UntrustedOwner, component);
			}

			void IEntityEventListener.RefreshComponent(IDispatchProgressComponent component)
			{
				mClientData.mClientEventListener.RefreshDispatchProgress(component.Owner.UntrustedOwner, component);
			}

			void IEntityEventListener.RefreshComponent(IRegularPositionComponent component)
			{
				mClientData.mClientEventListener.RefreshPosition(component.Owner.UntrustedOwner, component);
			}

			void IEntityEventListener.RefreshComponent(IDispatchPositionComponent component)
			{
				mClientData.mClientEventListener.RefreshPosition(component.Owner.UntrustedOwner, component);
			}

			/// <summary>
			/// Sends added and removed visual objects, then updates only changed active ones,
			/// clearing their flag so each change is reported once.
			/// </summary>
			void IEntityEventListener.RefreshComponent(IVisualObjectSetComponent component)
			{
				IUnit owner = component.Owner.UntrustedOwner;

				if(component.ObjectsToAdd != null)
				{
					for(int i = 0; i < component.ObjectsToAdd.Count; ++i)
					{
						mClientData.mClientEventListener.AddFX(owner, component.ObjectsToAdd[i]);
					}
				}

				if(component.ObjectsToRemove != null)
				{
					for (int i = 0; i < component.ObjectsToRemove.Count; ++i)
					{
						mClientData.mClientEventListener.RemoveFX(owner, component.ObjectsToRemove[i]);
					}
				}

				if(component.ActiveObjects != null)
				{
					for (int i = 0; i < component.ActiveObjects.Count; ++i)
					{
						VisualObjectData obj = component.ActiveObjects[i];
						if(obj.IsChanged)
						{
							mClientData.mClientEventListener.UpdateFX(owner, obj);
							obj.ClearChanged();
						}
					}
				}

			}

			void IEntityEventListener.RefreshComponent(IUnitHealthComponent component)
			{
				mClientData.mClientEventListener.RefreshHealth(component.Owner.UntrustedOwner, component);
			}

			void IEntityEventListener.RefreshComponent(IUnitSpeedComponent component)
			{
				mClientData.mClientEventListener.RefreshSpeed(component.Owner.UntrustedOwner, component);
			}

			void IEntityEventListener.RefreshComponent(IUnitModelComponent component)
			{
				mClientData.mClientEventListener.RefreshModel(component.Owner.UntrustedOwner, component);
			}

			void IEntityEventListener.RefreshComponent(IUnitAnimationStateComponent component)
			{
				mClientData.mClientEventListener.RefreshAnimationState(component.Owner.UntrustedOwner, component);
			}

			void IEntityEventListener.RefreshComponent(IUnitParamSetComponent component)
			{
				mClientData.mClientEventListener.RefreshParamSet(component.Owner.UntrustedOwner, component);
			}

			void IEntityEventListener.RefreshComponent(IUnitClassTypeComponent component)
			{
				mClientData.mClientEventListener.RefreshClassType(component.Owner.UntrustedOwner, component);
			}

			void IEntityEventListener.RefreshComponent(IAggroComponent component)
			{
				mClientData.mClientEventListener.RefreshTower(component.Owner.UntrustedOwner, component);
			}

			void IEntityEventListener.RefreshComponent(IAutoattackAimComponent component)
			{
				mClientData.mClientEventListener.RefreshAutoAim(component.Owner.UntrustedOwner, component);
			}

			// Self impl

			public Untrusted.IUntrustedWorld Provider
			{
				get
				{
					return this;
				}
			}

			/// <summary>
			/// Clears client dispatches and units, which removes them from the listener, then
			/// closes the transport, which releases messages not yet drained.
			/// </summary>
			public override void Destroy()
			{
				mClientData.mDispatches.ClearAll();
				mClientData.mUnits.ClearAll();

				mTransport.Close();
			}

			/// <summary>
			/// New shared entities report component changes to this object; before removal they get
			/// the void listener, so no callback reaches a removed entity.
			/// </summary>
			private void OnAddUnit(IUnitData unit)
			{
				unit.SetComponentEventListener(this);
			}

			private void OnAddDispatch(IDispatchData dispatch)
			{
				dispatch.SetComponentEventListener(this);
			}

			private void OnBeforeRemoveUnit(IUnitData unit)
			{
				unit.SetComponentEventListener(VoidEntityEventListener.Instance);
			}

			private void OnBeforeRemoveDispatch(IDispatchData dispatch)
			{
				dispatch.SetComponentEventListener(VoidEntityEventListener.Instance);
			}

			/// <summary>
			/// Each new unit wrapper reports strategy changes so the UI gets the right input
			/// handler.
			/// </summary>
			private void OnAddUnitImpl(Untrusted.IUnitImpl unit)
			{
				unit.Strategy.ActiveStrategyChanged += OnActiveStrategyChanged;
			}

			private void OnAddDispatchImpl(Untrusted.IDispatchImpl dispatch)
			{
			}

			/// <summary>
			/// Unhooks the strategy event, removes every active visual object of the unit, then
			/// removes the unit itself from the listener.
			/// </summary>
			private void OnBeforeRemoveUnitImpl(Untrusted.IUnitImpl unit)
			{
				unit.Strategy.ActiveStrategyChanged -= OnActiveStrategyChanged;

				foreach (VisualObjectData obj in unit.VisualObjectsComponent.ActiveObjects)
				{
					mClientData.mClientEventListener.RemoveFX(unit, obj.Id);
				}

				mClientData.mClientEventListener.RemoveUnit(unit.Id);
			}

			private void OnBeforeRemoveDispatchImpl(Untrusted.IDispatchImpl dispatch)
			{
				mClientData.mClientEventListener.RemoveDispatch(dispatch.Id);
			}

			/// <summary>
			/// A unit that gains an input handler becomes the controlled unit and its handler goes
			/// to the UI; if the controlled unit loses its handler, the UI gets null.
			/// </summary>
			private void OnActiveStrategyChanged(Untrusted.IUnitImpl unit)
			{
				if (unit.Strategy.InputHandler != null)
				{
					mCurrentlyControlledUnit = unit;
					mClientData.mClientEventListener.UpdateUserInputHandler(unit.Strategy.InputHandler);
				}
				else if (mCurrentlyControlledUnit == unit)
				{
					mClientData.mClientEventListener.UpdateUserInputHandler(null);
				}
			}

			public override IWorldView World
			{
				get
				{
					return Provider;
				}
			}
			
			/// <summary>
			/// Drains the queued server ticks in order. The prediction is trimmed once before the
			/// first tick, every message is processed, and the prediction is rebuilt after the
			/// last; with no queued ticks nothing changes.
			/// </summary>
			public override void SyncFromServer()
			{
				bool hasMessages = false;
				// The transport clears its queue only after this enumeration finishes.
				foreach (var serverTick in mTransport.EnumerateTrustedLogicTicks())
				{
					if (!hasMessages)
					{
						mPredictor.TrimPrediction(Provider);
						hasMessages = true;
					}

					if (serverTick.messages != null)
					{
						for (int i = 0; i < serverTick.messages.Length; ++i)
						{
							OnReceiveEvent(serverTick.messages[i]);
						}
					}

				}
				if (hasMessages)
				{
					mPredictor.RefreshPrediction(Provider);
				}
			}
			
			/// <summary>
			/// Per tick it builds the client's commands in order: a pending hero switch, queued
			/// cheats and pings, each unit's strategy step, and then prediction over the filled
			/// queue.
			/// </summary>
			public override void ProcessStrategies()
			{
				if (mClientData.mIntentionToChangeActiveHeroId != -1)
				{
					UntrustedSideCommands.SetActiveHero cmd = new UntrustedSideCommands.SetActiveHero(ID<IEntity>.Invalid, Provider.TickStart, mClientData.mIntentionToChangeActiveHeroId, mClientData.mUserRole);
					mSharedData.mCommandQueue.Push(cmd);
					mClientData.mIntentionToChangeActiveHeroId = -1;
				}

				mClientData.mCheatsColllector.Tick();
				mClientData.mPingCollectors.Tick();

				ReadOnlyCollection<Untrusted.IUnitImpl> all = mClientData.mUnits.All;
				int unitsCount = all.Count;

				// Every unit's strategy component ticks, though only units with a strategy push
				// anything.
				for (int i = 0; i < unitsCount; ++i)
				{
					all[i].Strategy.Tick(mSharedData.mPauseAllStrategies, mSharedData.mCommandQueue);
				}
				// Predicts after all commands of the tick are queued.
				mPredictor.Predict(Provider);
			}
			
			/// <summary>
			/// Sends the tick's command queue, then records its send time and length; the sync for
			/// this tick id removes both entries.
			/// </summary>
			public override void SendCommands()
			{
				mTransport.SendCommands(Provider, mSharedData.mCommandQueue);

				// Dictionary.Add throws on a duplicate key, so each tick id may be sent once until
				// its sync arrives.
				mDbgTickTimes.Add(Provider.TickId, new KeyValuePair<Time, DateTime>(Provider.TickEnd, DateTime.Now));
				mUnconfirmedTicks.Add(Provider.TickId, Provider.TickSpan.Length);
			}
			
			public override void DestroyEntities()
			{
				mClientData.mUnits.ClearDestroyed(!mTransport.IsSharedTransport);
				mClientData.mDispatches.ClearDestroyed(!mTransport.IsSharedTransport);
			}

			public override void RefreshEntities()
			{
			}
			
			public override void NotifyEnvironment()
			{
				mClientData.mClientEventListener.OnUpdateStatistics(mSharedData.mStatSummary);
			}
			
			/// <summary>
			/// Adds the frame time to the dashboard's "Time" counter, which AdjustTime reads, then
			/// advances the interpolation of every unit and dispatch.
			/// </summary>
			public override void PrepareInterpolation(DeltaTime dTime)
			{
				Provider.Dashboard.IncParam("Time", dTime.MilliSeconds);

				ReadOnlyCollection<Untrusted.IUnitImpl> all = mClientData.mUnits.All;
				int unitCount = all.Count;
				for (int i = 0; i < unitCount; i++)
				{
					all[i].PrepareInterpolation(dTime);
				}

				ReadOnlyCollection<Untrusted.IDispatchImpl> allD = mClientData.mDispatches.All;
				int dispCount = allD.Count;
				for (int i = 0; i < dispCount; i++)
				{
					allD[i].PrepareInterpolation(dTime);
				}
			}

			public MissionConstants MissionConstants
			{
				get
				{
					return mMissionConstants;
				}
			}

			/// <summary>
			/// Processes one incoming message. Messages that are already logic messages run as they
			/// are; raw protocol data is wrapped by its registered constructor; other types are
			/// logged. Processing stops once the battle is finished, but release still happens.
			/// </summary>
			private void OnReceiveEvent(IDataStruct msg)
			{
				DBG.Diagnostics.Assert(msg != null);

				if (msg != null)
				{
					IReleasable msgRelease = msg as IReleasable;

					ILogicMessage baseMsg = msg as ILogicMessage;
					if(baseMsg == null)
					{
						// The wrapper is looked up by the message's runtime type, as registered in
						// ExtendProtoModels.
						IModelConstructor constructor = ModelFactory.FindConstructor(msg.GetType());
						if(constructor != null)
						{
							baseMsg = constructor.Construct(msg) as ILogicMessage;
							// Once wrapped, only the wrapper is released below, not the raw
							// message.
							msgRelease = baseMsg;
						}
					}

					if(baseMsg != null)
					{
						if (mSharedData.mBattleFinished == false)
						{
							baseMsg.Process(this);
						}
					}
					else
					{
						Log.e("Unprocessed message detected: {0}", msg.GetType());
					}

					if (msgRelease != null)
					{
						msgRelease.Release();
					}
				}
			}
		}

		/// <summary>
		/// What logic messages can use on the world: shared sources for creating entities, the
		/// transport, the event listener, and the controls for time, pause, unit set and battle
		/// end.
		/// </summary>
		protected interface IUntrustedLogicHandler : Untrusted.IUntrustedWorld, IUntrustedWorldCtl, IWorldView, IWorld
		{
			IUnitRepositorySource UnitSharedSource { get; }
			IDispatchRepositorySource DispatchSharedSource { get; }

			IUntrustedSideTransport Transport { get; }

			void AdjustTime(Shared.Battle.LogicMessages.SyncTimeMessage sync);

			IBattleEventListener ClientEventListener { get; }

			void PauseAllStrategies(bool isPause);

			void UpdateControlledUnitStates(ID<IEntity>[] controlledUnits);
			void SetActiveUnit(int id);
			void SetControlledUnit(int id);

			void ProcessBattleFinished(int winnerTeamId);
		}

		protected interface IDispatchImpl : IDispatch, IEntity, IEntityImpl, IBaseDispatchImpl
		{
			void PrepareInterpolation(DeltaTime dTime);
		}

		protected interface IUnitImpl : IUnit, IEntity, IBaseUnitImpl, IEntityImpl
		{
			void PrepareInterpolation(DeltaTime dTime);
			IUntrustedStrategyComponent Strategy { get; }
		}

		protected interface IDispatchRepository : IEntityEnumerator<IDispatchImpl>, IEntityRepository
		{
			event System.Action<IDispatchImpl> OnAdded;
			event System.Action<IDispatchImpl> OnBeforeRemove;

			IEntityEnumerator<IDispatch> Interfaces { get; }
			IDispatchImpl Construct(ID<IEntity> id);
		}

		protected interface IUnitRepository : IEntityEnumerator<IUnitImpl>, IEntityRepository
		{
			event System.Action<IUnitImpl> OnAdded;
			event System.Action<IUnitImpl> OnBeforeRemove;
			IEntityEnumerator<IUnit> Interfaces { get; }	
			IUnitImpl Construct(ID<IEntity> id);
		}

		protected interface IUntrustedWorld : IUntrustedWorldCtl, IWorldView, IWorld
		{
			IUnit ActiveUnit { get; }
			IUnit ControlledUnit { get; }
			
			BattleTopology.PlayerRole Role { get; }

			IUnitRepository UnitRepository { get; }
			IDispatchRepository DispatchRepository { get; }

			IObjectSelector<IUnitImpl> Selector { get; }
			Geom2d.BaseCircleObjectSet<IUnitImpl> GeometrySelectorCore { get; }

			IUnitImpl FindUnit(ID<IEntity> unitId);
			IDispatchImpl FindDispatch(ID<IEntity> dispatchId);

		}

		protected interface IUntrustedStrategyComponent
		{	
			event System.Action<IUnitImpl> ActiveStrategyChanged;

			void Tick(bool paused, ICommandSet cmdSet);
			IUserInputHandler InputHandler { get; }
		}

		protected interface IInterpolationComponent
		{
			DeltaTime ChunkLength
			{
				get;
			}

			float NormalizedTime
			{
				get;
			}

			DeltaTime Lag
			{
				get;
			}
		}

		/// <summary>
		/// A pooled message that knows how to apply itself to the client logic.
		/// </summary>
		protected interface ILogicMessage : IReleasable, ICollectable
		{
			void Process(Untrusted.IUntrustedLogicHandler logic);
		}

		/// <summary>
		/// Pooled box around a shared protocol message. The pool sets its owner through Initialize.
		/// Release returns the box to that pool, Collect frees the inner data to its own pool and
		/// empties the box, and Restore marks it in use again.
		/// </summary>
		public abstract class LogicMessage<TLogicMessage> : ModelBox<TLogicMessage>, IReleasable, ICollectable where TLogicMessage : class, IDataStruct, ICollectable, new()
		{
			private IObjectPool mPool;

			/// <summary>
			/// Starts true because a new box is handed out in use; Collect clears it and Restore
			/// sets it again.
			/// </summary>
			private bool mInUse = true;

			public LogicMessage() : base(default(TLogicMessage))
			{}

			void ICollectable.Initialize(IObjectPool owner)
			{
				mPool = owner;
			}

			void ICollectable.Collect()
			{
				DBG.Diagnostics.Assert(mInUse);
				mInUse = false;
				TLogicMessage data = base.Data;
				DBG.Diagnostics.Assert(data != null);
				if (data != null)
				{
					// The inner message goes back to its own object pool, and the box is emptied
					// so Data is null until it is filled again.
					ObjectPool<TLogicMessage>.Free(ref data);
					base.Init(default(TLogicMessage));
				}

			}

			void ICollectable.Restore()
			{
				DBG.Diagnostics.Assert(mInUse == false);
				mInUse = true;
			}
			
			/// <summary>
			/// Returns the box to the pool recorded at Initialize; OnReceiveEvent calls this after
			/// processing each message.
			/// </summary>
			public void Release()
			{
				DBG.Diagnostics.Assert(mInUse);

				if (mInUse)
				{
					DBG.Diagnostics.Assert(mPool != null);
					if (mPool != null)
					{
						mPool.Free(this);
					}
				}
			}
		}

		/// <summary>
		/// Base for UI-side effects: processing hands this message to the listener's
		/// ExecuteBlueprint, and each subclass's Process(IBlueprintViewer) does the work on the
		/// viewer.
		/// </summary>
		public abstract class BlueprintMessage<TBlueprint> : LogicMessage<TBlueprint>, ILogicMessage where TBlueprint : Shared.Battle.LogicMessages.BlueprintMessage, new()
		{
			public abstract void Process(IBlueprintViewer viewer);

			protected BlueprintMessage() : base()
			{}

			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				logic.ClientEventListener.ExecuteBlueprint<TBlueprint>(this);
			}
		}

		protected class DispatchCreateMessage : LogicMessage<Shared.Battle.LogicMessages.DispatchCreateMessage>, ILogicMessage
		{
			public DispatchCreateMessage() : base()
			{}

			/// <summary>
			/// First of two steps: builds the shared dispatch data at its creation time;
			/// DispatchOnCreateMessage then builds the client wrapper.
			/// </summary>
			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				logic.DispatchSharedSource.Construct(Data.Id, Data, Data.CreationTime, logic);
			}
		}

		protected class DispatchOnCreateMessage : LogicMessage<Shared.Battle.LogicMessages.DispatchOnCreateMessage>, ILogicMessage
		{
			public DispatchOnCreateMessage() : base()
			{}

			/// <summary>
			/// Second step: wraps data that must already exist and announces the dispatch to the
			/// listener.
			/// </summary>
			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				IDispatchImpl dispatch = logic.DispatchRepository.Construct(Data.Id);
				DBG.Diagnostics.Assert(dispatch != null, "Dispatch {0} not found", Data.Id);
				if (dispatch != null)
				{
					logic.ClientEventListener.AddDispatch(dispatch);
				}
			}
		}

		protected class UnitCreateMessage : LogicMessage<Shared.Battle.LogicMessages.UnitCreateMessage>, ILogicMessage
		{
			public UnitCreateMessage() : base()
			{}

			/// <summary>
			/// Builds shared unit data; UnitOnCreateMessage then wraps it for the client.
			/// </summary>
			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				logic.UnitSharedSource.Construct(Data.Id, Data, Data.CreationTime, logic);
			}
		}

		protected class UnitOnCreateMessage : LogicMessage<Shared.Battle.LogicMessages.UnitOnCreateMessage>, ILogicMessage
		{
			public UnitOnCreateMessage() : base()
			{}

			/// <summary>
			/// Wraps the unit created by UnitCreateMessage and announces it to the listener; the
			/// assert reports a missing unit.
			/// </summary>
			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				IUnitImpl unit = logic.UnitRepository.Construct(Data.Id);
				DBG.Diagnostics.Assert(unit != null, "Unit {0} not found", Data.Id);
				if (unit != null)
				{
					logic.ClientEventListener.AddUnit(unit);
				}
			}
		}

		/// <summary>
		/// Routes an update chunk to the entity with the message's id, checking dispatches before
		/// units and logging ids found in neither.
		/// </summary>
		protected class UntrustedEntityUpdateMessage : LogicMessage<Shared.Battle.LogicMessages.EntityUpdateMessage>, ILogicMessage
		{
			public UntrustedEntityUpdateMessage() : base()
			{}

			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				IDispatchImpl dispatch = logic.FindDispatch(Data.Id);
				if (dispatch != null)
				{
					dispatch.PushData(Data.Mode, Data.ChunkLength, Data.RawData);
				}
				else
				{
					IUnitImpl unit = logic.FindUnit(Data.Id);
					if (unit != null)
					{
						unit.PushData(Data.Mode, Data.ChunkLength, Data.RawData);
					}
					else
					{
						Log.e("Entity {0} not found", Data.Id);
					}
				}
			}
		}

		protected class SyncTimeMessage : LogicMessage<Shared.Battle.LogicMessages.SyncTimeMessage>, ILogicMessage
		{
			public SyncTimeMessage() : base()
			{}

			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				// ignore syncTime coming from SharedBattle
				if (!logic.Transport.IsSharedTransport)
				{
					logic.AdjustTime(Data);
				}
			}
		}
		
		protected class StatisticsMessage : LogicMessage<Shared.Battle.LogicMessages.StatisticsMessage>, ILogicMessage
		{
			public StatisticsMessage() : base()
			{}

			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				// shared battle has container with statistics ref
				if (!logic.Transport.IsSharedTransport)
				{
					logic.StatSummary.Deserialize(logic.MissionConstants, Data.Statistics);
				}
			}
		}

		protected class RefreshAIPolicyMessage : LogicMessage<Shared.Battle.LogicMessages.RefreshAIPolicyMessage>, ILogicMessage
		{
			public RefreshAIPolicyMessage() : base()
			{}

			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				// Sets the pause flag that ProcessStrategies passes to every strategy tick.
				logic.PauseAllStrategies(Data.PauseAllStrategies);
			}
		}

		protected class UnitRespawnTimesMessage : LogicMessage<Shared.Battle.LogicMessages.UnitRespawnTimesMessage>, ILogicMessage
		{
			public UnitRespawnTimesMessage() : base()
			{}

			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				logic.RespawnTimes.UpdateFrom(Data.RespawnTimes);
			}
		}

		protected class ChangeControllableUnitSetMessage : LogicMessage<Shared.Battle.LogicMessages.ChangeControllableUnitSetMessage>, ILogicMessage
		{
			public ChangeControllableUnitSetMessage() : base()
			{}

			/// <summary>
			/// The set is replaced first, then the active unit, then the controlled unit, whose
			/// update asserts that it matches the active unit.
			/// </summary>
			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				logic.UpdateControlledUnitStates(Data.ControllableUnits);
				logic.SetActiveUnit(Data.ControlledUnitId);
				logic.SetControlledUnit(Data.ControlledUnitId);
			}
		}

		protected class DisconnectMessage : LogicMessage<Shared.Battle.LogicMessages.DisconnectMessage>, ILogicMessage
		{
			public DisconnectMessage() : base()
			{}

			void ILogicMessage.Process(IUntrustedLogicHandler logic)
			{
				logic.ProcessBattleFinished(Data.WinnerTeamId);
			}
		}

		/// <summary>
		/// Keeps the units this client may control, by index: an active unit and a controlled unit,
		/// each -1 when none; the listener hears when the active unit changes.
		/// </summary>
		protected class ControllableUnitSet
		{
			private readonly Untrusted.IUntrustedWorld			mWorld;
			private readonly IBattleEventListener				mBattleEventListener;
		    private Untrusted.IUnitImpl[]						mUnits = new Untrusted.IUnitImpl[0];
			private int											mActiveUnit = -1;
			private int											mControlledUnit = -1;

		    public ControllableUnitSet(Untrusted.IUntrustedWorld world, IBattleEventListener listener)
		    {
				mWorld = world;
			    mBattleEventListener = listener;
		    }

			public void UpdateUnitStates(ID<IEntity>[] unitsSet)
			{
				// Captured first so a change of the active unit caused by the new set is reported.
				IUnitImpl prevActiveUnit = ActiveUnit;
				 
				// A null set counts as empty.
				int countUnits = unitsSet == null ? 0 : unitsSet.Length;
				mUnits = new IUnitImpl[countUnits];
				List<ID<IEntity>> uids = new List<ID<IEntity>>();
				if (unitsSet != null)
				{
					for (int i = 0; i < countUnits; ++i)
					{
                        // Entries are looked up in the client world; a missing unit leaves null in
                        // the array, which the assert reports.
                        mUnits[i] = mWorld.FindUnit(unitsSet[i]);
                        DBG.Diagnostics.Assert(mUnits[i] != null);
					}
					uids.AddRange(unitsSet);
				}

				// Indices past the new array become -1: an active index 2 with a new set of 2
				// units is cleared.
				if (mActiveUnit >= mUnits.Length)
				{
					mActiveUnit = -1;
				}

				if (mControlledUnit >= mUnits.Length)
				{
					mControlledUnit = -1;
				}

				mBattleEventListener.UpdateControlledUnitSet(uids);

				UpdateControlledUnit(prevActiveUnit);
			}

			public void UpdateActiveUnit(int id)
			{
				IUnitImpl prevActiveUnit = ActiveUnit;
				mActiveUnit = id;

				UpdateControlledUnit(prevActiveUnit);
			}

			/// <summary>
			/// -1 clears only the controlled unit and keeps the active one; any other id sets both
			/// active and controlled.
			/// </summary>
			public void UpdateControlledUnit(int id)
			{
				DBG.Diagnostics.Assert(id == -1 || id == mActiveUnit);

				IUnitImpl prevActiveUnit = ActiveUnit;
				if (id != -1)
				{
					mActiveUnit = id;
				}
				mControlledUnit = id;

				UpdateControlledUnit(prevActiveUnit);
			}

			public IUnitImpl ActiveUnit
			{
				get
				{
					// The index is not range-checked here; UpdateUnitStates keeps it below the
					// array length.
					return mActiveUnit != -1 ? mUnits[mActiveUnit] : null;
				}
			}

			public IUnitImpl ControlledUnit
			{
				get
				{
					return mControlledUnit != -1 ? mUnits[mControlledUnit] : null;
				}
			}

		    public ID<IEntity> ActiveUnitId
		    {
			    get
			    {
				    return (mActiveUnit == -1) ? ID<IEntity>.Invalid : mUnits[mActiveUnit].Id;
			    }
		    }

		    public ID<IEntity> ControlledUnitId
		    {
			    get
			    {
				    return (mControlledUnit == -1) ? ID<IEntity>.Invalid : mUnits[mControlledUnit].Id;
			    }
		    }

		    /// <summary>
		    /// Compares unit references, so a new set holding the same active unit sends no change.
		    /// </summary>
		    private void UpdateControlledUnit(IUnitImpl prevActiveUnit)
			{
				if (prevActiveUnit != ActiveUnit)
				{
					mBattleEventListener.ChangeControlledUnit(ActiveUnitId);
				}
			}
		}

		/// <summary>
		/// Queues cheat strings from the UI and sends each as a command on the next tick, numbered
		/// by a sequence that starts at 1000 and rises by one per cheat.
		/// </summary>
		protected class CheatsCollector
		{
			private readonly Untrusted.IUntrustedWorld mWorld;

			private readonly List<string> mCheats = new List<string>();

			private int mCheatSequenceId = 1000;

			public CheatsCollector(Untrusted.IUntrustedWorld world)
			{
 				mWorld = world;
			}

			/// <summary>
			/// Null or empty strings are dropped.
			/// </summary>
			public void PushCheat(string cheat)
			{
				if (!string.IsNullOrEmpty(cheat))
				{
					mCheats.Add(cheat);
				}
			}

			public void Tick()
			{
				for (int i = 0; i < mCheats.Count; ++i)
				{
					string cheat = mCheats[i];
					Shared.Battle.IUnit activeUnit = mWorld.ActiveUnit;
					ID<IEntity> avtiveUnitId = (activeUnit == null) ? ID<IEntity>.Invalid : activeUnit.Id;

					// Each cheat carries the role, the active unit id (Invalid when there is none)
					// and the tick start.
					UntrustedSideCommands.Cheat cheatCommand = new UntrustedSideCommands.Cheat(ID<IEntity>.Invalid, mWorld.TickStart, mWorld.Role, avtiveUnitId, cheat, mCheatSequenceId);
					mWorld.CommandSet.Push(cheatCommand);
					Log.i("Push cheat: {0} with seqId {1}", cheat, mCheatSequenceId);

					++mCheatSequenceId;
				}

				mCheats.Clear();
			}
		}

		/// <summary>
		/// Queues ping notifications and sends each on the next tick as a command from the active
		/// unit, or from Invalid when there is none.
		/// </summary>
		protected class PingCollectors
		{
			private readonly Untrusted.IUntrustedWorld mWorld;

			private List<PingNotification> mPings = new List<PingNotification>();

			public PingCollectors(Untrusted.IUntrustedWorld world)
			{
				mWorld = world;
			}

			public void PushPing(PingNotification ping)
			{
				mPings.Add(ping);
			}

			public void Tick()
			{
				for (int i = 0; i < mPings.Count; ++i)
				{
					Shared.Battle.IUnit activeUnit = mWorld.ActiveUnit;
					ID<IEntity> avtiveUnitId = (activeUnit == null) ? ID<IEntity>.Invalid : activeUnit.Id;

					UntrustedSideCommands.Ping pingCommand = new UntrustedSideCommands.Ping(avtiveUnitId, mWorld.TickStart, mPings[i]);
					mWorld.CommandSet.Push(pingCommand);
				}

				mPings.Clear();
			}
		}


		/// <summary>
		/// Blueprint handlers; each passes its data to the matching part of the viewer.
		/// </summary>
		protected class Blueprints
		{
			public class HPChange : BlueprintMessage<Shared.Battle.Blueprints.HPChange>
			{
				public HPChange() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					viewer.Units.ExecuteBlueprint(Data);
				}
			}

			public class TryCastResult : BlueprintMessage<Shared.Battle.Blueprints.TryCastResult>
			{
				public TryCastResult() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					viewer.HUD.ProcessTryCastResult(this.Data);
				}
			}

			public class CheatResponceBluePrint : BlueprintMessage<Shared.Battle.Blueprints.CheatResponce>
			{
				public CheatResponceBluePrint() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					Log.w("Cheat command {0} executed with status {1}", Data.ChatCommand, Data.Status);

					viewer.HUD.InGameSettings.SetCheatResult(Data.ChatCommand, Data.Status);
				}
			}
			
			public class KillUnit : BlueprintMessage<Shared.Battle.Blueprints.KillUnit>
			{
				public KillUnit() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
				    // The kill window is shown only when the HUD has an announce message and it
				    // accepts the kill data.
				    if (viewer.HUD.AnnounceMessage != null
				     && viewer.HUD.AnnounceMessage.TrySetKillMessage(Data.SlayerRole, Data.DescriptionIdSlayer, Data.SlayerUnitId, Data.KilledUnitID, Data.KilledRole, Data.DescriptionIdkilled, Data.KilledTag, Data.KillingTime))
					{
						MonoSingleton<WindowsPool>.Instance.ShowWindow(viewer.HUD.AnnounceMessage, UISystem.Constants.WindowsPriority.Default);
					}
				}
			}

			public class TowerPing : BlueprintMessage<Shared.Battle.Blueprints.TowerPing>
			{
				public TowerPing() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					viewer.HUD.ExecuteBlueprint(this.Data);
				}
			}

			public class StartSpawnMinions : BlueprintMessage<Shared.Battle.Blueprints.StartSpawnMinions>
			{
				public StartSpawnMinions() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					viewer.HUD.AnnounceMessage.SetMessageMinionsStartSpawned();
					MonoSingleton<WindowsPool>.Instance.ShowWindow(viewer.HUD.AnnounceMessage, UISystem.Constants.WindowsPriority.Default);
				}
			}

			public class MoveCameraToPoint : BlueprintMessage<Shared.Battle.Blueprints.MoveCameraToPoint>
			{
				public MoveCameraToPoint() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					// The position is converted to a Unity vector before it reaches the camera.
					viewer.Camera.MoveToCinematicPositionWaitAndReturnToPlayer((UnityEngine.Vector3)this.Data.Position, this.Data.Distance, this.Data.MoveToTargetDuration, this.Data.ReturnToPlayer, this.Data.StayAtTargetDuration, this.Data.ReturnDuration);
				}
			}

			public class ReturnCameraToPlayer : BlueprintMessage<Shared.Battle.Blueprints.ReturnCameraToPlayer>
			{
				public ReturnCameraToPlayer() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					viewer.Camera.ReturnToPlayer(this.Data.Time);
				}
			}

			public class EndBattle : BlueprintMessage<Shared.Battle.Blueprints.EndBattle>
			{
				public EndBattle() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					viewer.HUD.Joystick.EndBattle(true);
				}
			}

			public class PlayerPing : BlueprintMessage<Shared.Battle.Blueprints.PlayerPing>
			{
				public PlayerPing() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					viewer.HUD.ExecuteBlueprint(this.Data);
				}
			}

			public class PositionPing : BlueprintMessage<Shared.Battle.Blueprints.PositionPing>
			{
				public PositionPing() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					viewer.HUD.ExecuteBlueprint(this.Data);
				}
			}
		}

		protected class DebugBlueprints
		{
			/// <summary>
			/// Runs a debug blueprint with an executor chosen by its type.
			/// </summary>
			public class DebugUniversalBlueprint : BlueprintMessage<Shared.Battle.DebugBlueprints.DebugUniversalBlueprint>
			{
				public DebugUniversalBlueprint() : base()
				{}

				public override void Process(IBlueprintViewer viewer)
				{
					Shared.Battle.DebugBlueprints.AbstractDebugBlueprintTypeExecutor executor = executorByType(this.Data.Type);
					if (executor != null)
					{
						executor.Execute(viewer);
					}
				}

				/// <summary>
				/// Creates a new executor constructor on each call; unknown types are logged and
				/// give null, so nothing runs.
				/// </summary>
				private Shared.Battle.DebugBlueprints.AbstractDebugBlueprintTypeExecutor executorByType(Shared.Battle.DebugBlueprints.DebugBlueprintType type)
				{
					Shared.Battle.DebugBlueprints.DebugBlueprintTypeExecutorCtr constructor = null;
					switch(type)
					{
					case Shared.Battle.DebugBlueprints.DebugBlueprintType.UnitKilled:
						constructor = new global::Visual.DebugBlueprintTypeExecutor.UnitKilled.Constructor();
						break;
					case Shared.Battle.DebugBlueprints.DebugBlueprintType.UnitSpawned:
						constructor = new global::Visual.DebugBlueprintTypeExecutor.UnitSpawned.Constructor();
						break;
					case Shared.Battle.DebugBlueprints.DebugBlueprintType.HeroDps:
						constructor = new global::Visual.DebugBlueprintTypeExecutor.HeroDps.Constructor();
						break;
					case Shared.Battle.DebugBlueprints.DebugBlueprintType.SendGUIParameter:
						constructor = new global::Visual.DebugBlueprintTypeExecutor.GUIDebug.Constructor();
						break;
					default:
						Log.e("I don't know how to interpret debug blueprint with type {0}", type);
						break;
					}

					return (constructor != null) ? constructor.Construct(this.Data.SafeHandler) : null;
				}

			}
		}

		/// <summary>
		/// Bridge between UntrustedLogic and SyncBattleNest: sent commands are serialized into tick
		/// data and raised as an event, and received server ticks are queued until SyncFromServer
		/// drains them.
		/// </summary>
		protected class UntrustedSideTransport : Shared.Battle.Common.IUntrustedSideTransport, Shared.Battle.Common.IUntrustedSideTransportHandler
		{
			private readonly List<TrustedLogicTickData> mSyncTasks = new List<TrustedLogicTickData>();
			
			/// <summary>
			/// Both events start with no-op handlers, so raising them needs no null check.
			/// </summary>
			public event Action<Shared.Protocol.UntrustedLogicTickData> OnNewClientCommandProduced = d => {};
			public event Action<Shared.Battle.LogicMessage> OnReceiveEvent = msg => {};

			void Shared.Battle.Common.IUntrustedSideTransport.SendCommands(Shared.Battle.Common.IWorld provider, Shared.Battle.Common.ICommandQueue commands)
			{
				UntrustedLogicTickData data = new UntrustedLogicTickData();

				// Packs the tick id, tick length and serialized command queue.
				data.Init(provider.TickId, provider.TickSpan.Length, commands.Serialize());

				OnNewClientCommandProduced(data);
			}

			/// <summary>
			/// Always false, so SyncTimeMessage and StatisticsMessage are processed.
			/// </summary>
			public bool IsSharedTransport
			{
				get
				{
					return false;
				}
			}

			/// <summary>
			/// Count is read on every pass, so ticks added during enumeration are also returned;
			/// the queue is cleared only once the enumeration finishes.
			/// </summary>
			public IEnumerable<TrustedLogicTickData> EnumerateTrustedLogicTicks()
			{
				for(int i = 0; i < mSyncTasks.Count; ++i)
				{
					yield return mSyncTasks[i];
				}
				mSyncTasks.Clear();
			}

			public void PushIncommingData(TrustedLogicTickData data)
			{
				mSyncTasks.Add(data);
			}

			/// <summary>
			/// Releases the messages of ticks that were never drained, then empties the queue.
			/// </summary>
			public void Close()
			{
				for (int i = 0; i < mSyncTasks.Count; ++i)
				{
					Shared.Battle.LogicMessage[] msgs = mSyncTasks[i].messages;
					if(msgs != null)
					{
						for (int j = 0; j < msgs.Length; ++j)
						{
							if (msgs[j] != null)
							{
								msgs[j].Release();
							}
						}
					}
				}

				mSyncTasks.Clear();
			}
		}

		/// <summary>
		/// Client network session for a battle. It connects, then accepts protocol messages only in
		/// their matching state. On StartBattle it creates the logic transport and the battle
		/// client, and it relays loading progress and logic data while the battle runs.
		/// </summary>
		protected class SyncBattleNest : BattleNest, IRCallProcessor
		{
			private string mServerAddress;
			private string mAppName;
			private string mSecretKey;

			private readonly ClientNetwork mNetwork;

			private UntrustedSideTransport mLogicTransport;

			private IBattleEventListener mBattleEventListener;

			protected ILogicInfoPresenterProxy mInfoVisualizerProxy;

			private Shared.Protocol.BattleDescription mBattleDesc;
			private MapData mMapData;

			private Descriptions mDescriptions;
			SummonersPowerDescriptions mSummonersPower;

			/// <summary>
			/// This client's role, known after PrepareForBattle.
			/// </summary>
			private BattleTopology.PlayerRole mRole = BattleTopology.PlayerRole.InvalidRole;
			/// <summary>
			/// Loading progress per role, filled with 0 for every role at PrepareForBattle and
			/// cleared at StartBattle.
			/// </summary>
			private Dictionary<BattleTopology.PlayerRole, int> mLoadingProgress = new Dictionary<BattleTopology.PlayerRole, int>();

			public SyncBattleNest(string serverAddr, string appName, string secretKey, Shared.IDLong<IClient> playerId, IBattleEventListener battleEventListener, ILogicInfoPresenterProxy lipProxy)
			{
				mServerAddress = serverAddr;
				mAppName = appName;
				mSecretKey = secretKey;

				// The network is keyed by the serialized player id and uses the disconnect timeout
				// from the game config; remote calls come back to ProcessRCall.
				mNetwork = new ClientNetwork(playerId.SerializeTo(), MonoSingleton<Director>.Instance.GameConfig.DisconnectTimeout);
				mNetwork.SetRCallProcessor(this);
				mNetwork.OnConnectionAcknowledge = ProcessAcknowlege;
				mNetwork.OnDisconnect = ProcessDisconnect;

				mBattleEventListener = battleEventListener;
				mInfoVisualizerProxy = lipProxy;
			}

			void IRCallProcessor.ProcessRCall(IEndPoint endPoint, byte[] data)
			{
				// A message that cannot be deserialized stops the network.
				MessageWrapper receivedMsg = ProtocolSerializer.fromArray<MessageWrapper>(data);
				
				if (receivedMsg == null)
				{
					Log.e("Empty message wraper");
					mNetwork.Stop();
					return;
				}

				// Each message is accepted only in its state, in this order: Connected,
				// PrepareForBattle, BeforeBattle, StartBattle, InBattle, FinishBattle, AfterBattle.
				// Anything else reports a protocol failure and stops the network.
				switch (receivedMsg.messageType)
				{
					case MessageType.PrepareForBattle:
						DBG.Diagnostics.Assert(State == TransportState.Connected);
						if (State == TransportState.Connected)
						{
							// The state moves to BeforeBattle before processing, because
							// ProcessPrepareForBattle checks for that state.
							State = TransportState.BeforeBattle;
							ProcessPrepareForBattle(receivedMsg.messageData as BattleDescription);
						}
						else
						{
							ProtocolFail(receivedMsg.messageType);
						}
						break;
					case MessageType.InformClientAboutClientPreparingProgress:
						DBG.Diagnostics.Assert(State == TransportState.BeforeBattle);
						if (State == TransportState.BeforeBattle)
						{
							ProcessTotalProgressRefresh(receivedMsg.messageData as BattleLoadingProgress);
						}
						else
						{
							ProtocolFail(receivedMsg.messageType);
						}
						break;
					case MessageType.StartBattle:
						DBG.Diagnostics.Assert(State == TransportState.BeforeBattle);
						if (State == TransportState.BeforeBattle)
						{
							State = TransportState.InBattle;
							ProcessStartBattle();
						}
						else
						{
							ProtocolFail(receivedMsg.messageType);
						}
						break;
					case MessageType.ServerLogicData:
						DBG.Diagnostics.Assert(State == TransportState.InBattle);
						if (State == TransportState.InBattle)
						{
							ProcessServerLogicData(receivedMsg.messageData as TrustedLogicTickData);
						}
						else
						{
							ProtocolFail(receivedMsg.messageType);
						}
						break;
					case MessageType.FinishBattle:
						DBG.Diagnostics.Assert(State == TransportState.InBattle);
						if (State == TransportState.InBattle)
						{
							// The state changes before the handler runs, so logic data arriving
							// later gets a protocol failure.
							State = TransportState.AfterBattle;
							ProcessFinishBattle(receivedMsg.messageData as Shared.Meta.BattleResult);
						}
						else
						{
							ProtocolFail(receivedMsg.messageType);
						}
						break;
					default:
						Log.e("uncovered {0}", receivedMsg.messageType);
						ProtocolFail(receivedMsg.messageType);
						break;
				}
			}

			/// <summary>
			/// Connects only from Constructed; in any other state it returns false with error
			/// "FAIL", and success moves the state to Connecting.
			/// </summary>
			public override bool Connect(out string error)
			{
				DBG.Diagnostics.Assert(State == TransportState.Constructed);
				
				bool connect = false;
				error = "FAIL";

				if(State == TransportState.Constructed)
				{
					connect = mNetwork.ConnectToFrontServer(mServerAddress, mAppName, mSecretKey, out error);
					if (connect)
					{
						State = TransportState.Connecting;
					}
				}
				
				return connect;
			}

			public override void Service()
			{
				mNetwork.Service();
			}
			
			public override void Destroy()
			{
				mNetwork.Stop();
			}

			public override NetworkQualitySimulationManager CreateQualitySimulationManager()
			{
				return new NetworkQualitySimulationManager(mNetwork.ClientEndPoint);
			}

			public override INetworkStatDataProvider StatisticsProvider
			{
				get
				{
					return mNetwork;
				}
			}

			/// <summary>
			/// 0 before BeforeBattle, the stored value during it, and 100 afterwards; a role not in
			/// the map reads as 0 and trips the assert.
			/// </summary>
			public sealed override int GetLoadingProgress(BattleTopology.PlayerRole role)
			{
				int progress = 0;
				TransportState state = State;

				if (state < TransportState.BeforeBattle)
				{
					progress = 0;
				}
				else if (state == TransportState.BeforeBattle)
				{
					bool res = mLoadingProgress.TryGetValue(role, out progress);
					DBG.Diagnostics.Assert(res);
				}
				else
				{
					progress = 100;
				}

				return progress;
			}

			/// <summary>
			/// Reports this client's own loading progress.
			/// </summary>
			public sealed override void UpdateLoadingProgress(int progress)
			{
				SetLoadingProgress(mRole, progress);
			}

			/// <summary>
			/// Sends ReadyForBattle only during BeforeBattle; in any other state it only logs.
			/// </summary>
			public override void ReadyForBattle()
			{
				if (State == TransportState.BeforeBattle)
				{
					SendMessage(MessageType.ReadyForBattle, null);
				}
				else
				{
					Log.e("Wrong state {0}", State);
				}
			}

			/// <summary>
			/// The network's acknowledgement moves Connecting to Connected, which PrepareForBattle
			/// requires.
			/// </summary>
			private void ProcessAcknowlege()
			{
				DBG.Diagnostics.Assert(State == TransportState.Connecting, "Wrong state {0}", State);
				if (State == TransportState.Connecting)
				{
					State = TransportState.Connected;
				}
			}

			/// <summary>
			/// Stores the battle description, zeroes the progress of every role, loads the mission,
			/// map, unit descriptions and summoners power data, and notifies the base nest and the
			/// listener.
			/// </summary>
			private void ProcessPrepareForBattle(BattleDescription data)
			{
				if (State!= TransportState.BeforeBattle)
				{
					Log.e("Wrong state {0}", State);
					mNetwork.Stop();
					return;
				}

				mBattleDesc = data;
				mRole = data.Role;
				// Every role needs an entry here, because SetLoadingProgress uses the indexer,
				// which throws for a missing key.
				foreach (var role in BattleTopology.FromProtocolModel(data.Topology).Enumerate())
					mLoadingProgress[role] = 0;

				MissionsData missionsData = ResourceSystem.LoadMissionData();
				MissionInfo info = missionsData.GetMissionInfoByArenaID(data.ArenaId);

				mMapData = ResourceSystem.Instance.LoadMapData(info.PathToMapData);
				mDescriptions = LoadDescriptions(info.PathToUnitDescription);
				mSummonersPower = ResourceSystem.LoadSummonersPowerData();
				OnPreparedForBattle(BattleTopology.FromProtocolModel(data.Topology), data.Role, info, mMapData, mDescriptions, data.PlayersData, mSummonersPower);
				mBattleEventListener.OnPreparedForBattle(data);
			}

			private void ProcessTotalProgressRefresh(BattleLoadingProgress data)
			{
				if(State == TransportState.BeforeBattle)
				{
					if (data != null)
					{
						SetLoadingProgress(data.Role, data.Progress);
						OnLoadingProgressRefreshed(data.Role, data.Progress);
					}
				}
				else
				{
					Log.e("Wrong state {0}", State);
					mNetwork.Stop();
				}
			}

			/// <summary>
			/// Clears loading progress (GetLoadingProgress now reports 100), creates the logic
			/// transport, hooks its outgoing commands to the network, and starts the battle client.
			/// </summary>
			private void ProcessStartBattle()
			{
				mLoadingProgress.Clear();

				mLogicTransport = new UntrustedSideTransport();

				mLogicTransport.OnNewClientCommandProduced += this.SendLogicMessage;
				
				SyncClient client = new SyncClient(BattleTopology.FromProtocolModel(mBattleDesc.Topology), mBattleDesc.Role, mMapData, mDescriptions, mSummonersPower, mBattleEventListener, mLogicTransport);

				OnBattleStarted(client);
			}

			/// <summary>
			/// Queues a server tick for the next SyncFromServer; a null tick stops the network.
			/// </summary>
			private void ProcessServerLogicData(TrustedLogicTickData data)
			{
				if (data != null )
				{
					mLogicTransport.PushIncommingData(data);
				}
				else
				{
					Log.e("Empty server tick data");
					mNetwork.Stop();
				}
			}

			/// <summary>
			/// Acknowledges the finish, then unhooks and drops the transport, so commands produced
			/// later are not sent.
			/// </summary>
			private void ProcessFinishBattle(Shared.Meta.BattleResult result)
			{
				SendMessage(MessageType.FinishBattleReceived, null);

				mLogicTransport.OnNewClientCommandProduced -= this.SendLogicMessage;
				mLogicTransport = null;
				OnBattleFinished(result);
			}

			/// <summary>
			/// Handled once; later disconnect callbacks are ignored.
			/// </summary>
			private void ProcessDisconnect(PhotonSystemMessage data)
			{
				if (State != TransportState.Disconnected)
				{
					State = TransportState.Disconnected;
					OnDisconnected(data.customData, data.reason);
				}
			}

			private void SendMessage(MessageType messageType, IDataStruct data)
			{
				MessageWrapper msg = new MessageWrapper();
				msg.messageType = messageType;
				msg.messageData = data;
				mNetwork.Send(ProtocolSerializer.toArray(ref msg));
			}

			/// <summary>
			/// Logic data is sent only InBattle; in any other state the network is stopped.
			/// </summary>
			private void SendLogicMessage(UntrustedLogicTickData data)
			{
				if (State == TransportState.InBattle)
				{
					SendMessage(MessageType.ClientLogicData, data);
				}
				else
				{
					Log.e("Wrong state {0}", State);
					mNetwork.Stop();
				}
			}

			/// <summary>
			/// Tells the server which message came in which state, then stops the network.
			/// </summary>
			private void ProtocolFail(MessageType receivedMessageType)
			{
				string msg = string.Format("Received message '{0}' at state '{1}'", receivedMessageType, State);

				SendMessage(MessageType.Error, new ObjectValueString(msg));
				mNetwork.Stop();
			}

			/// <summary>
			/// Progress only rises and is capped at 100: from 40, a value of 30 stays 40 and sends
			/// nothing, and 120 becomes 100. Only a change for this client's own role is sent to
			/// the server.
			/// </summary>
			private void SetLoadingProgress(BattleTopology.PlayerRole role, int progress)
			{
				DBG.Diagnostics.Assert(State == TransportState.BeforeBattle);

				if (State == TransportState.BeforeBattle)
				{
					int prevProgress = mLoadingProgress[role];
					DBG.Diagnostics.Assert(progress >= prevProgress && progress <= 100);
					progress = Math.Max(progress, prevProgress);
					progress = Math.Min(progress, 100);

					if (progress != prevProgress)
					{
						mLoadingProgress[role] = progress;

						if (mRole == role)
						{
							SendMessage(MessageType.InformServerAboutClientPreparingProgress, new BattleLoadingProgress(mRole, progress));
						}
					}
				}
			}
		}
	}

}
