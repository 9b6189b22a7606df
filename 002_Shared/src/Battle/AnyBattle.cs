/*
 * Holds the per-battle runtime: shared state, a fixed order of steps for each tick, and a scheme
 * for serializing entity components. AnyBattle.Tick advances the tick id and time span in
 * SharedData and prepares the command queue against the world. It then calls a trusted and an
 * untrusted logic object in a set order, ending with world sync, event reset and cheats; the
 * Remote classes make one side a no-op. Components register with their owner's
 * ChangeableComponentManager when constructed and are written full or as delta in registration
 * order. BaseComponentDataReader reads that stream back using a 16-bit full/delta mask with one
 * bit per component.
 */
using System.Collections.Generic;
using Shared.BinarySerializer;
using Shared.Battle.LogicMessages;
using Shared.Pool;
using Shared.Protocol;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        /// <summary>
        /// Per-battle state shared by the battle and its logic objects. The constructor picks a
        /// movement implementation and installs a no-op dashboard, and Destroy empties both entity
        /// repositories.
        /// </summary>
        protected class SharedData : ISharedDataHandler
        {
            // Base logic
            public BattleTopology mBattleTopology;
            /// <summary>
            /// Battle-wide flag; nothing in the code shown here reads or writes it.
            /// </summary>
            public bool mPauseAllStrategies;
            /// <summary>
            /// Receives Prepare(mWorld) at the start of every Tick, before any logic step runs.
            /// </summary>
            public ICommandSet mCommandQueue;
            public readonly StatisticsSummary mStatSummary;
            /// <summary>
            /// Once true, AnyBattle.Tick returns immediately, so no further ticks advance time or
            /// process commands.
            /// </summary>
            public bool mBattleFinished;
            /// <summary>
            /// Starts from -1 and is advanced by one at the top of each Tick that is not skipped.
            /// </summary>
            public ID<LogicTick> mTickId = ID<LogicTick>.DeserializeFrom(-1);
            /// <summary>
            /// Starts as a DummyDashboard, so writes are discarded and reads return zero or false
            /// until another dashboard is assigned.
            /// </summary>
            public IDashboard mDashboard;

            /// <summary>
            /// Field initializers call the EntityDomain factories, and each factory call returns a
            /// new source, so every SharedData owns separate unit and dispatch repositories.
            /// </summary>
            public IUnitRepositorySource mUnits = Common.EntityDomain.ConstructUnitRepositorySource();
            public IDispatchRepositorySource mDispatches = Common.EntityDomain.ConstructDispatchRepositorySource();

            /// <summary>
            /// Logic time spans
            /// </summary>
            public TimeSpan mTickTime = TimeSpan.ZeroFromZero;

            // common shared members
            public IMovement Movement;

            /// <summary>
            /// Created without a seed, so runs are not reproducible from this instance unless it is
            /// replaced.
            /// </summary>
            public System.Random mRandom = new System.Random();

            // текущий респавн тайминг состояние
            public UnitRespawnTimes RespawnTimes;

            /// <summary>
            /// mapData must not be null, because its NavMeshes property is read unconditionally.
            /// </summary>
            public SharedData(BattleTopology battleTopology, MapData mapData, ICommandSet commandQueue)
            {
                mStatSummary = new StatisticsSummary();

                mBattleTopology = battleTopology;
                mCommandQueue = commandQueue;
                // Nav-mesh movement is used only when the map supplies nav meshes; otherwise
                // FakeMovement is installed.
                if (mapData.NavMeshes != null)
                {
                    Movement = new NavMeshMovement(mapData.NavMeshes);
                }
                else
                {
                    Movement = new FakeMovement(); // временная заглушка, чтоб не надо было трогать все тестовые картинки
                }
                RespawnTimes = new UnitRespawnTimes();
                mDashboard = new DummyDashboard();
            }


            #region IBaseUnknown Members

            /// <summary>
            /// Uses the as operator, so it returns this when SharedData implements TImplementation
            /// and null otherwise, never throwing.
            /// </summary>
            TImplementation IBaseUnknown.QueryImplementator<TImplementation>()
            {
                return this as TImplementation;
            }

            #endregion

            /// <summary>
            /// Clears dispatches before units; it does not touch statistics, the command queue or
            /// movement.
            /// </summary>
            public void Destroy()
            {
                mDispatches.ClearAll();
                mUnits.ClearAll();
            }

            /// <summary>
            /// Only forwards the world to the statistics summary; AnyBattle keeps its own world
            /// reference through its own SetWorld.
            /// </summary>
            public void SetWorld(IWorldView world)
            {
                mStatSummary.SetWorld(world);
            }
        }


        /// <summary>
        /// Null-object dashboard: every setter ignores its input, and every getter reports that
        /// nothing was recorded.
        /// </summary>
        protected class DummyDashboard : IDashboard
        {
            void IDashboard.Clear()
            {}

            void IDashboard.SetParam(string name, int value)
            {}

            void IDashboard.IncParam(string name, int delta)
            {}

            void IDashboard.AvgParam(string name, double value)
            {}

            void IDashboard.MinMaxParam(string name, int value)
            {}

            /// <summary>
            /// Reports false with min and max both 0, so callers must check the return value before
            /// trusting the bounds.
            /// </summary>
            bool IDashboard.GetMinMaxParam(string name, out int min, out int max)
            {
                min = max = 0;
                return false;
            }

            double IDashboard.GetDoubleParam(string name)
            {
                return 0.0;
            }

            int IDashboard.GetIntParam(string name)
            {
                return 0;
            }
        }


        /// <summary>
        /// Main battle logic class.
        /// It implements a battle world, containing entities (IUnit, IDispatch) that interacts with each other
        /// through battle logic in an authoritative manner.
        /// </summary>
        protected abstract class AnyBattle
        {
            /// <summary>
            /// Must be assigned by a derived battle before Tick is called, since Tick dereferences
            /// it on its first line.
            /// </summary>
            protected SharedData mSharedData;
            protected ITrustedLogic mTrustedLogic;
            protected IUntrustedLogic mUntrustedLogic;

            /// <summary>
            /// Passed to the command queue's Prepare on every Tick, so it must be set through
            /// SetWorld before the first Tick.
            /// </summary>
            protected IWorldView mWorld;

            /// <summary>
            /// Receives a name and an elapsed time; no call to it appears among the methods shown
            /// here.
            /// </summary>
            protected abstract void OnProfiled(string canonicalName, double dTime);


            protected AnyBattle()
            {}


            protected void SetWorld(IWorldView world)
            {
                mWorld = world;
            }


            /// <summary>
            /// Runs one logic step. The order matters: time and commands are prepared first, then
            /// trusted and untrusted steps alternate, so that client commands emitted in
            /// ProcessStrategies are sent before the trusted ProcessCommands applies them. Entities
            /// are refreshed before dead ones are destroyed, and events are reset only after
            /// SendSyncWorld has broadcast them. A finished battle skips everything, including the
            /// tick counter.
            /// </summary>
            public virtual void Tick(DeltaTime deltaTime)
            {
                if (mSharedData.mBattleFinished)
                {
                    return;
                }

                mSharedData.mTickId += 1;

                IncreaseTime(deltaTime);

                // 1. Realtime Update -- do some useful work or spinlock while no network events are arrived
                OnTick();

                // Runs before SyncFromServer, so battle-script rules see the state left by the
                // previous tick.
                mTrustedLogic.ProcessBattleScript(); // trusted battle processing

                // 2. transfer hosted Server Data
                mUntrustedLogic.SyncFromServer();

                // 3. Server-AntiCheat, Check client data and apply server-side bonuses
                mTrustedLogic.ProcessAbilities();

                // 4. Server: processing server commands - confirm abilities or sequences of them with Synchronization, check strategies...
                mTrustedLogic.CollectCommands();

                // 5. Client code: emitting client-side commands
                mUntrustedLogic.ProcessStrategies();

                // Server battle mechanics - react on client commands, add server commands.
                mTrustedLogic.ProcessStrategies();

                // 6. Submit client commands to server-side controller
                mUntrustedLogic.SendCommands();

                // 7. Process Server-Side and Client-Side commands and update data
                mTrustedLogic.ProcessCommands();

                // 8. unit hp, abilitiesProgress, move states && positions, ballistics..
                RefreshEntities();

                // 9. Remove dead entities with triggering associated events..
                mUntrustedLogic.DestroyEntities();
                // Untrusted destruction runs first, then the trusted side removes entities.
                mTrustedLogic.DestroyEntities();

                // Runs after destruction, so condition checks see the entity set with dead
                // entities already removed.
                mTrustedLogic.PostProcessBattleScript(); // trusted battle processing

                mTrustedLogic.ProcessStatistics();

                // 10. Sync world state
                mTrustedLogic.SendSyncWorld();
                // Must follow SendSyncWorld; clearing events earlier would drop them from the
                // broadcast.
                mTrustedLogic.ResetEvents(); // all events are broadcasted and may get be destroyed

                mUntrustedLogic.NotifyEnvironment();

                // Runs after ResetEvents, so changes made by cheats are not part of this tick's
                // broadcast.
                mTrustedLogic.ProcessCheats(); // hack: some cheats (contant Rage) are erased with Abilities Manager Requests & Events 
                return;
            }


            /// <summary>
            /// The trusted side refreshes first, so the untrusted side sees the updated trusted
            /// state.
            /// </summary>
            protected void RefreshEntities()
            {
                mTrustedLogic.RefreshEntities();
                mUntrustedLogic.RefreshEntities();
            }

            /// <summary>
            /// Makes each tick span start where the previous one ended. Example: if the previous
            /// span started at 0 and lasted 33 ms, its End is 33, and a delta of 33 gives a new
            /// span from 33 to 66.
            /// </summary>
            private void IncreaseTime(DeltaTime dTime)
            {
                mSharedData.mTickTime = new TimeSpan(mSharedData.mTickTime.End, dTime);
                // Prepare receives mWorld; CommandSet.Prepare reads world.TickSpan, so a null
                // world would fail here.
                mSharedData.mCommandQueue.Prepare(mWorld);
            }


            /// <summary>
            /// Hook called once per tick after time advances and before any logic step; the base
            /// does nothing.
            /// </summary>
            protected virtual void OnTick()
            {
            }


            public virtual bool IsFinished
            {
                get { return mSharedData.mBattleFinished; }
            }


            public IStatisticsSummary StatisticsSummary
            {
                get { return mSharedData.mStatSummary; }
            }
        }


        /// <summary>
        /// For a server this logic is fake.
        /// </summary>
        public abstract class IUntrustedLogic
        {
            protected IUntrustedLogic()
            {
            }

            public abstract IWorldView World { get; }


            public abstract void Destroy();

            public abstract void SyncFromServer();
            public abstract void ProcessStrategies();  // Client unit's strategies
            public abstract void SendCommands();
            public abstract void DestroyEntities();
            public abstract void RefreshEntities();
            public abstract void NotifyEnvironment();
            public abstract void PrepareInterpolation(DeltaTime dTime);
        }


        /// <summary>
        /// No-op untrusted side: every step returns at once and World is null, so code using it
        /// must not rely on an untrusted world.
        /// </summary>
        protected class UntrustedLogicRemote : IUntrustedLogic  // FakeLogic
        {
            public override IWorldView World
            {
                get { return null; }
            }

            public override void Destroy()
            {}

            public override void SyncFromServer()
            {}

            public override void ProcessStrategies()
            {}

            public override void SendCommands()
            {}

            public override void DestroyEntities()
            {}

            public override void RefreshEntities()
            {}

            public override void NotifyEnvironment()
            {}

            public override void PrepareInterpolation(DeltaTime dTime)
            {}
        }


        /// <summary>
        /// Reads a component stream laid out as a 2-byte little-endian mask followed by component
        /// payloads. Each NextComponentReader call moves to the next component index, and the mask
        /// bit at that index tells whether the payload is full or delta.
        /// </summary>
        protected class BaseComponentDataReader : IChangeableComponentsDataReader
        {
            public const int DATA_OFFSET = 2;  // first 2 bytes is a components data mask
            private readonly DataReader mReader;

            /// <summary>
            /// Calls Reset, so the reader is positioned at the first payload byte and ready for
            /// NextComponentReader.
            /// </summary>
            public BaseComponentDataReader(byte[] data)
                : this(data, null)
            {
                Reset();
            }


            /// <summary>
            /// When a reader is passed in, it is used as given and Reset is not called, so the
            /// caller must call Reset before reading.
            /// </summary>
            protected BaseComponentDataReader(byte[] data, DataReader reader)
            {
                if (reader != null)
                {
                    mReader = reader;
                }
                else
                {
                    mReader = new DataReader(data);
                }
            }


            public void Reset()
            {
                mReader.Reset();
            }


            public IDataReader NextComponentReader()
            {
                return mReader.Next();
            }


            /// <summary>
            /// A single cursor object that is returned for every component. Components must
            /// therefore read their payloads in registration order, one after another, from the
            /// same underlying reader.
            /// </summary>
            protected class DataReader : IDataReader
            {
                // serializator, deserializator
                protected byte[] mData;
                protected Shared.BinarySerializer.DataReader mReader;

                /// <summary>
                /// Bit i set means component i was written full; clear means delta. Example: 0x0005
                /// marks components 0 and 2 as full.
                /// </summary>
                protected short mDataMask;  // bit mask (1 == full, 0 == delta)
                protected int mCursorPosition;

                public DataReader(byte[] data)
                {
                    mData = data;
                    // Combines data[0] as the low byte and data[1] as the high byte, so data must
                    // hold at least two bytes.
                    mDataMask = (short)((short)data[0] | (short)(data[1] << 8));
                    // -1 means before the first component, so the first Next moves the cursor to
                    // index 0.
                    mCursorPosition = -1;
                }


                public void Reset()
                {
                    mCursorPosition = -1;
                    // Starts reading after the mask, at DATA_OFFSET.
                    mReader = ProtocolReader.ThreadInstance(mData, DATA_OFFSET);
                }


                /// <summary>
                /// Advances the component index and returns this same object, so earlier returned
                /// readers also see the new index.
                /// </summary>
                public virtual DataReader Next()
                {
                    mCursorPosition++;
                    return this;
                }


                public virtual byte[] Data(out int startPos, out int count)
                {
                    // ERROR this feature is unpredictable and unsupported
                    DBG.Diagnostics.Assert(false);
                    startPos = DATA_OFFSET;
                    count = 0;
                    return null;
                }


                public virtual Shared.BinarySerializer.DataReader Reader
                {
                    get { return mReader; }
                }


                public bool IsFullMode
                {
                    // Tests the mask bit at the current component index. Example: with mask 0x0005
                    // and cursor 1, 5 & 2 is 0, so component 1 is read as delta.
                    get { return (mDataMask & (1 << mCursorPosition)) != 0; }
                }


                public string DbgDataName
                {
                    get
                    {
                        return string.Empty;
                    }
                }
            }
        }


        /// <summary>
        /// Keeps the components of one entity in registration order and runs full or delta
        /// serialization, deserialization and change callbacks over them in that order. The order
        /// fixes each component's index in the stream and mask.
        /// </summary>
        protected class ChangeableComponentManager : IChangeableComponentManager, IChangeableComponentManagerEx
        {
            /// <summary>
            /// Fixed capacity: Registrate writes into an array of this size, so a seventeenth
            /// registration throws IndexOutOfRangeException.
            /// </summary>
            private const int MAX_COMPONENTS_NUMBER = 16;

            private readonly IChangeableComponent[] mComponents = new IChangeableComponent[MAX_COMPONENTS_NUMBER];
            private int mCount;
            private readonly IEntityData mOwner;

            public event System.Action<LogicMessages.EntityUpdateMessage.UpdateMode, DeltaTime, byte[]> OnReceiveData;

            IEntityData IComponent<IEntityData>.Owner { get { return mOwner; } }

            public ChangeableComponentManager(IEntityData owner)
            {
                mOwner = owner;
            }

            /// <summary>
            /// Called from BaseChangeableComponent's constructor when the owner is not null;
            /// registration order becomes the serialization order.
            /// </summary>
            void IChangeableComponentManager.Registrate(IChangeableComponent component)
            {
                mComponents[mCount++] = component;
            }

            public void SerializeFull(IChangeableComponentsDataWriter receiver)
            {
                for (int i = 0; i < mCount; ++i)
                {
                    var component = mComponents[i];
                    component.SerializeFull(receiver.NextComponentWriter());
                }
            }

            /// <summary>
            /// Advances the base reader once per component even when a component is written full,
            /// so base entries stay aligned with component indices.
            /// </summary>
            public void SerializeDelta(IChangeableComponentsDataWriter receiver, IChangeableComponentsDataReader baseData)
            {
                baseData.Reset(); // set cursor to default position (so we can iterate through components twice using the same data)
                for (int i = 0; i < mCount; ++i)
                {
                    var component = mComponents[i];
                    var prevState = baseData.NextComponentReader(); // base data reader to fetch state from
                    if (component.ForceFullSerialization)
                    {
                        component.SerializeFull(receiver.NextComponentWriter());
                    }
                    else
                    {
                        component.SerializeDelta(receiver.NextComponentWriter(), prevState);
                    }
                }
            }


            /// <summary>
            /// Builds a fresh reader, which reads the mask and calls Reset, then hands each
            /// registered component its entry in order.
            /// </summary>
            public void DeserializeChunk(byte[] data)
            {
                var reader = new BaseComponentDataReader(data);
                for (int i = 0; i < mCount; ++i)
                {
                    var component = mComponents[i];
                    component.Deserialize(reader.NextComponentReader());
                }
            }

            /// <summary>
            /// Forwards the update to OnReceiveData subscribers; with no subscriber it asserts in
            /// debug builds and otherwise drops the data.
            /// </summary>
            public void PushData(LogicMessages.EntityUpdateMessage.UpdateMode updateMode, DeltaTime chunkLength, byte[] data)
            {
                DBG.Diagnostics.Assert(OnReceiveData != null);
                if (OnReceiveData != null) OnReceiveData(updateMode, chunkLength, data);
            }


            /// <summary>
            /// Fires the change callbacks of changed components but leaves their flags set;
            /// ClearChangedComponents must follow to reset them.
            /// </summary>
            public void ProcessChangedComponents()
            {
                for (int i = 0; i < mCount; ++i)
                {
                    var component = mComponents[i];
                    component.ProcessChangeFlag();
                }
            }


            public void ClearChangedComponents()
            {
                for (int i = 0; i < mCount; ++i)
                {
                    var component = mComponents[i];
                    component.ClearChangeFlag();
                }
            }
        }


        /// <summary>
        /// Manager that accepts registrations and discards them, so components given this manager
        /// never appear in serialization.
        /// </summary>
        protected class VoidChangeableComponentManager : VoidComponent<IEntityData>, IChangeableComponentManager
        {
            public VoidChangeableComponentManager()
            {}

            public void Registrate(IChangeableComponent component)
            {}
        }


        /// <summary>
        /// Base for serializable components. It tracks a changed flag, stores a typed change
        /// callback and registers itself with the owner's manager on construction.
        /// </summary>
        protected abstract class BaseChangeableComponent<ITComponent, IOwner> : IChangeableComponent, IChangeableComponent<IOwner>
            where ITComponent : class, IComponent<IOwner>
            where IOwner : IEntityData
        {
            private bool mIsChanged;
            private System.Action<ITComponent> mOnChanged;
            private readonly ITComponent mSelf;

            protected string DbgComponentName { get; private set; }


            protected BaseChangeableComponent(IOwner owner)
            {
                // Null if the concrete class does not implement ITComponent, in which case the
                // change callback receives null.
                mSelf = this as ITComponent;
                DbgComponentName = GetType().Name;
                // Starts as changed, so the first ProcessChangeFlag after construction fires the
                // callback.
                mIsChanged = true;

                // With a null owner the component is neither registered nor given an Owner, so the
                // manager never serializes it.
                if (owner != null)
                {
                    Owner = owner;
                    owner.ChangeableComponentManager.Registrate(this);
                }
            }


            public IOwner Owner { get; private set; }

            void IChangeableComponent.ExternalChange()
            {
                SetChanged();
            }

            void IChangeableComponent.ClearChangeFlag()
            {
                // The hook runs before the flag is cleared.
                OnClearChanges();
                mIsChanged = false;
            }

            /// <summary>
            /// Only calls the callback when the flag is set; the flag itself is left unchanged.
            /// </summary>
            void IChangeableComponent.ProcessChangeFlag()
            {
                if (mIsChanged)
                {
                    DBG.Diagnostics.Assert(mOnChanged != null, "You probably forget to call SetOnChangeCallback() method");
                    if (mOnChanged != null) mOnChanged(mSelf);
                }
            }

            /// <summary>
            /// For some cases
            /// </summary>
            public virtual bool ForceFullSerialization { get { return false; } }

            public void SetOnChangeCallback(System.Action<ITComponent> onChangeCallback)
            {
                mOnChanged = onChangeCallback;
            }

            protected void SetChanged()
            {
                mIsChanged = true;
            }


            public abstract void SerializeFull(IDataWriter writer);
            public abstract void SerializeDelta(IDataWriter writer, IDataReader prevData);
            public abstract void Deserialize(IDataReader reader);
            
            


            protected virtual void OnClearChanges() {}
        }

        // Immutable
        protected abstract class ChangeableComponent<ITComponent, IOwner> : BaseChangeableComponent<ITComponent, IOwner>
            where ITComponent : class, IComponent<IOwner>
            where IOwner : IEntityData
        {
            protected ChangeableComponent(IOwner owner)
                : base(owner)
            {}


            protected abstract void ReadWrite(IBinarySerializer serializer);


            public sealed override void SerializeFull(IDataWriter writer)
            {
                writer.SetWriteMode(true, DbgComponentName);
                ReadWrite(writer.Writer);
            }


            /// <summary>
            /// Serializes the current state into a private writer and compares those bytes with the
            /// base entry. Equal bytes produce a delta entry with no payload, and different bytes
            /// produce a full entry. Example: if the 6 bytes written match the 6 base bytes, only
            /// the mode is written.
            /// </summary>
            public sealed override void SerializeDelta(IDataWriter writer, IDataReader prevData)
            {
                // NOTE нельзя передавать этот же сериализатор, будет затирание данных
                mWriter = mWriter ?? new ProtocolWriter();
                // The lazily created writer is kept for reuse across calls and is reset at the end
                // of each call.
                ReadWrite(mWriter);

                // compare with base
                int len1 = mWriter.size;
                var data1 = mWriter.ShowByteData();

                int start2, len2;
                var data2 = prevData.Data(out start2, out len2);

                // Compare returns false when exactly one buffer is null, so a null base buffer
                // makes the component write a full entry.
                var equals = Compare(data1, 0, len1, data2, start2, len2);

                writer.SetWriteMode(!equals, DbgComponentName);
                if (!equals)
                {
                    writer.Writer.AppendBy(mWriter);
                }

                mWriter.Reset();
            }


            /// <summary>
            /// A delta entry carries no payload here, so nothing is read and the component is not
            /// marked changed.
            /// </summary>
            public sealed override void Deserialize(IDataReader reader)
            {
                if (reader.IsFullMode)
                {
                    ReadWrite(reader.Reader);
                    SetChanged();
                }
            }


            /// <summary>
            /// Two null buffers count as equal and one null buffer as different. Otherwise lengths
            /// must match and every byte is compared from each buffer's own start offset.
            /// </summary>
            private static bool Compare(byte[] bytes1, int start1, int len1, byte[] bytes2, int start2, int len2)
            {
                if (bytes1 == null && bytes2 == null)
                {
                    return true;
                }
                if (bytes1 == null || bytes2 == null)
                {
                    return false;
                }

                if (len1 != len2)
                {
                    return false;
                }

                for (var i = 0; i < len1; ++i)
                {
                    if (bytes1[start1 + i] != bytes2[start2 + i])
                    {
                        return false;
                    }
                }
                return true;
            }


            private ProtocolWriter mWriter;
        }


        // Is used for gradually-changeable data, such as hp
        protected abstract class IncrementallyChangeableComponent<ITComponent, IOwner, TComponent, TDelta>
            : BaseChangeableComponent<ITComponent, IOwner>
            where ITComponent : class, IComponent<IOwner>
            where IOwner : IEntityData
            where TComponent : IncrementallyChangeableComponent<ITComponent, IOwner, TComponent, TDelta>, ITComponent, new()
            where TDelta : struct, IDataStruct
        {
            protected IncrementallyChangeableComponent(IOwner owner)
                : base(owner)
            {}


            /// <summary>
            /// Receives a scratch instance loaded with the base state; the delta should describe
            /// the change from that state to this component.
            /// </summary>
            protected abstract TDelta ProduceDelta(TComponent prevState);
            protected abstract void ApplyDelta(ref TDelta delta);

            protected abstract void ReadWriteFull(IBinarySerializer serializer);


            /// <summary>
            /// One scratch instance per thread, created lazily through new(), used to hold the
            /// decoded base state during SerializeDelta.
            /// </summary>
            [System.ThreadStatic]
            private static TComponent _Instance;

            private static TComponent Instance
            {
                get
                {
                    if (_Instance == null) _Instance = new TComponent();
                    return _Instance;
                }
            }


            public sealed override void SerializeFull(IDataWriter writer)
            {
                writer.SetWriteMode(true, DbgComponentName);
                ReadWriteFull(writer.Writer);
            }


            /// <summary>
            /// Requires the base entry to be full, then loads it into the per-thread scratch
            /// instance and writes a delta entry. Because the scratch instance is shared on the
            /// thread, ProduceDelta must not keep a reference to it.
            /// </summary>
            public override void SerializeDelta(IDataWriter writer, IDataReader prevData)
            {
                // create zero-component
                var prevState = Instance;
                DBG.Diagnostics.Assert(prevData.IsFullMode); // incremental data cannot be delta
                prevState.ReadWriteFull(prevData.Reader);

                // NOTE prevState теперь должен быть копией this; в некоторых ситуациях мы клонируем this, но по первому требованию ProduceDelta это может не срабатывать,
                // приходится делать это здесь.
                // NOTE производить дельту можно только между идентичными состояниями; между разными состояниями следует использовать full-режим.

                writer.SetWriteMode(false, DbgComponentName);
                ProduceDelta(prevState).Serialize(writer.Writer);
            }


            /// <summary>
            /// Full entries replace the state and delta entries are applied to it; unlike
            /// ChangeableComponent, the component is marked changed in both cases.
            /// </summary>
            public override void Deserialize(IDataReader reader)
            {
                if (reader.IsFullMode)
                {
                    ReadWriteFull(reader.Reader);
                }
                else
                {
                    var delta = new TDelta();
                    delta.Serialize(reader.Reader);
                    ApplyDelta(ref delta);
                }
                SetChanged();
            }
        }


        protected partial class EntityDomain
        {
            /// <summary>
            /// Returns a new unit repository source on every call.
            /// </summary>
            public static IUnitRepositorySource ConstructUnitRepositorySource()
            {
                return new UnitRepositorySource();
            }


            /// <summary>
            /// Returns a new dispatch repository source on every call.
            /// </summary>
            public static IDispatchRepositorySource ConstructDispatchRepositorySource()
            {
                return new DispatchRepositorySource();
            }

            #region Components

            protected partial class AggroComponent : ChangeableComponent<IAggroComponent, IUnitData>, IAggroComponent, Shared.Battle.Components.IAggroComponent
            {
                //Константа вместо радиуса. Чтобы можно было изменить в будущем.
                private float radius;

                //Юниты, попадающие в зону видимости. Обновляется раз в N тиков.
                private HashSet<ID<IEntity>> visibleUnits = new HashSet<ID<IEntity>>();

                //Юниты, по которым можно применится атакующие способности. Атакующим считается ::HostileTarget. Обновляется раз в тик.
                private HashSet<ID<IEntity>> possibleTargets = new HashSet<ID<IEntity>>();

                //Юнит, который в текущий момент времени будет атакован автоатакой. Обновляется раз в тик.
                private ID<IEntity> currentTarget = ID<IEntity>.Invalid;

                /// <summary>
                /// The base constructor registers this component with the owner's manager when the
                /// owner is not null.
                /// </summary>
                public AggroComponent(IUnitData owner)
                    : base(owner)
                { }

                /// <summary>
                /// Does nothing; the sets and target start as they are initialized in the field
                /// declarations.
                /// </summary>
                public void Init()
                {
                }
            }

            #endregion
        }
    }
}
