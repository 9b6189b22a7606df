/*
 * Keeps the per-entity replication state on the trusted side, together with several unit
 * components. EntityState packs per-client flags (hidden, dead) into bits. While a flag is set and
 * unchanged since the last broadcast, the synchronizer waits more than 100 ticks before sending
 * data to that client again. TrustedSynchronizerComponent pushes a full snapshot of the entity's
 * changeable components into a 120-entry history on each broadcast. For each client it then
 * encodes a delta against the snapshot that client last received, encoding once per distinct age.
 * The remaining components clamp and publish cooldown reduction, store a tag, pick an auto-attack
 * target, and count running abilities so passives can autostart.
 */
using System;
using System.Collections.Generic;
using static Shared.Battle.BattleTopology;
using DBG;
using Geom2d;
using Shared.BinarySerializer;
using Shared.Protocol;
using UnityEngine;
using Shared.Battle.LogicMessages;


namespace Shared.Battle
{
    public partial class Trusted
    {
        protected partial class EntityDomainImpl
        {
            protected struct EntityState
            {
                /// <summary>
                /// Enum values are the bit indices: IsHidden is bit 0 and IsDead is bit 1.
                /// </summary>
                public enum StateType {
                    IsHidden,
                    IsDead,
                }

                private int mBitSet;

                /// <summary>
                /// Returns 100 when either flag is set and 0 when neither is; the maximum of the
                /// per-flag values is taken, so both set still gives 100.
                /// </summary>
                public int EvaluateSkipFrameTolerance()
                {
                    int tolerance = 0;
                    tolerance = Math.Max(tolerance, PeekValue(StateType.IsHidden, 100));
                    tolerance = Math.Max(tolerance, PeekValue(StateType.IsDead,   100));

                    return tolerance;
                }

                /// <summary>
                /// Clears the flag's bit first and then ORs in the new value, so the same call both
                /// sets and clears. Example: a bitset of 0b11 with IsHidden set to false becomes
                /// 0b10.
                /// </summary>
                public void SetState(StateType state, bool value)
                {
                    mBitSet &= ~(1 << ((int)state % 32));
                    mBitSet |= ((value ? 1 : 0) << ((int)state % 32));
                }

                /// <summary>
                /// Yields value when the flag's bit is set, else 0.
                /// </summary>
                private int PeekValue(StateType state, int value)
                {
                    return ((mBitSet >> (int)state) & 1) * value;
                }

                /// <summary>
                /// States compare equal when every flag matches; a default-constructed state has no
                /// flags set.
                /// </summary>
                public static bool operator ==(EntityState l, EntityState r)
                {
                    return l.mBitSet == r.mBitSet;
                }

                public static bool operator !=(EntityState l, EntityState r)
                {
                    return l.mBitSet != r.mBitSet;
                }
            }

            protected abstract class TrustedSynchronizerComponent : 
                Common.BaseComponent<Common.EntityDomain.EntityData>,
                ITrustedSynchronizerComponent
            {
                private readonly Common.IChangeableComponentManagerEx mChangeableComponentManager;
                /// <summary>
                /// The last 120 full snapshots plus per-client send bookkeeping.
                /// </summary>
                private readonly DataHistory mHistory = new DataHistory(120);
                private readonly Common.IEntityTimeComponent mTimeComponent;
                private readonly IServerWorld mWorld;

                protected TrustedSynchronizerComponent(
                    Common.EntityDomain.EntityData owner,
                    Common.IChangeableComponentManagerEx manager,
                    Common.IEntityTimeComponent timeComponent,
                    IServerWorld world
                )
                    : base(owner)
                {
                    mChangeableComponentManager = manager;
                    mTimeComponent = timeComponent;
                    mWorld = world;
                }

                /// <summary>
                /// The base version sets no flags, so subclasses that don't override it always get
                /// a skip tolerance of 0.
                /// </summary>
                protected virtual EntityState ClientRelatedEntityState(PlayerRole role)
                {
                    return new EntityState();
                }
                
                /// <summary>
                /// A non-shared transport gets per-client payloads; a shared transport gets a
                /// single broadcast carrying no component data.
                /// </summary>
                public void BroadcastUpdates(Common.ITrustedSideTransport transport, bool forcedBroadcast)
                {
                    DeltaTime dt = mTimeComponent.CurTimeChunk.Length;
                    if (!transport.IsSharedTransport)
                    {
                        // A full snapshot is pushed on every non-shared broadcast, even when no
                        // client receives data this time, so every later delta has a base at each
                        // age.
                        ComponentDataWriter dw = Pool.ObjectPool<ComponentDataWriter>.Allocate();
                        mChangeableComponentManager.SerializeFull(dw);
                        // Finish copies the bytes and anchors into new arrays, which is why the
                        // writer can go back to the pool right after.
                        mHistory.Push(dw.Finish());
                        dw.Release();

                        int tickId = mWorld.TickId.SerializeTo();
                        List<KeyValuePair<int, PlayerRole>> playerTickDelta = new List<KeyValuePair<int, PlayerRole>>();
                        foreach (var role in transport.EnumerateClients())
                        {
                            // A client that has never been sent data has -1, so its tickDelta is
                            // tickId + 1.
                            int lastSendTick = mHistory.GetLastSendTickForRole(role);
                            int tickDelta = tickId - lastSendTick;

                            EntityState clientRelatedEntityState = ClientRelatedEntityState(role);
                            EntityState prevClientRelatedEntityState = mHistory.GetPrevClientRelatedEntityState(role);
                            // The tolerance applies only if the client's flags match the previous
                            // broadcast; any change in visibility or death gives 0. Example:
                            // hidden and unchanged, last sent at 450, now 500: tickDelta 50 is not
                            // above 100, so no data goes out. A visible entity with the same
                            // numbers gets data, since 50 > 0.
                            int skipFrameTolerance = clientRelatedEntityState == prevClientRelatedEntityState ? clientRelatedEntityState.EvaluateSkipFrameTolerance() : 0;
                            // Stored on every call, whether or not data is sent, so the next
                            // comparison is always against the previous broadcast.
                            mHistory.SetLastClientRelatedEntityState(role, clientRelatedEntityState);
                            if (forcedBroadcast || tickDelta > skipFrameTolerance)
                            {
                                playerTickDelta.Add(new KeyValuePair<int, PlayerRole>(tickDelta, role));
                            }
                            else
                            {
                                // -1 marks a client that still receives a message this broadcast,
                                // but with null data and without its last send tick advancing.
                                playerTickDelta.Add(new KeyValuePair<int, PlayerRole>(-1, role));
                            }
                        }

                        // Sorting places clients with equal tickDelta next to each other, so each
                        // distinct delta is encoded once; -1 entries sort first.
                        playerTickDelta.Sort((a, b) => a.Key.CompareTo(b.Key));

                        byte[] currData = null;
                        // -2 never equals a real key, so the first entry always triggers encoding.
                        int prevTickDelta = -2;
                        for (int i = 0; i < playerTickDelta.Count; ++i)
                        {
                            int tickDelta = playerTickDelta[i].Key;
                            PlayerRole role = playerTickDelta[i].Value;

                            // The last send tick advances only for clients that receive data.
                            if (tickDelta != -1)
                            {
                                mHistory.SetLastSendTickForRole(role, tickId);
                            }

                            if (prevTickDelta != tickDelta)
                            {
                                prevTickDelta = tickDelta;
                                if (tickDelta != -1)
                                {
                                    ComponentDataWriter dw1 = Pool.ObjectPool<ComponentDataWriter>.Allocate();
                                    // Peek counts back by pushed snapshots, with index 0 the one
                                    // just pushed, so tickDelta equals a snapshot's age only when
                                    // one snapshot is pushed per tick. When the history is too
                                    // short (a new client, a forgotten role, or a gap of 120 or
                                    // more), a full serialization is sent instead.
                                    if (mHistory.Count > tickDelta)
                                    {
                                        AdvancedComponentDataReader dr = mHistory.Peek(tickDelta);
                                        mChangeableComponentManager.SerializeDelta(dw1, dr);
                                    }
                                    else
                                    {
                                        mChangeableComponentManager.SerializeFull(dw1);
                                    }
                                    // This array is reused for every following client with the
                                    // same tickDelta.
                                    currData = dw1.FinishBytes();
                                    dw1.Release();
                                }
                                else
                                {
                                    currData = null;
                                }
                            }

                            // dt is the length of the entity's current time chunk.
                            var msg = EntityUpdateMessage.Construct(Owner.Id, dt, currData);
                            transport.SendEvent(role, msg);
                        }
                    }
                    else
                    {
                        var msg = EntityUpdateMessage.Construct(Owner.Id, dt);
                        transport.BroadcastEvent(msg);
                    }
                }

                /// <summary>
                /// After this, the role's next broadcast treats it as never sent to, with all flags
                /// clear.
                /// </summary>
                public void ForgetPlayerHistory(PlayerRole role)
                {
                    mHistory.ForgetRoleHistory(role);
                }

                public void ClearChangedComponents()
                {
                    mChangeableComponentManager.ClearChangedComponents();
                }

                /// <summary>
                /// Builds a snapshot as a 16-bit mask header followed by the writer's bytes, and
                /// records where each component starts.
                /// </summary>
                private sealed class ComponentDataWriter : Pool.Collectable, Common.IDataWriter, Common.IChangeableComponentsDataWriter
                {
                    /// <summary>
                    /// Bit i is set when component i was written in full mode.
                    /// </summary>
                    private short mDataMask;
                    private ProtocolWriter mWriter = new ProtocolWriter();
                    private readonly List<int> mComponentsAnchors = new List<int>();

                    public ComponentDataWriter() : base()
                    {}

                    Common.IDataWriter Common.IChangeableComponentsDataWriter.NextComponentWriter()
                    {
                        Diagnostics.Assert(mWriter != null);
                        if (mWriter != null) {
                            // The anchor is the component's start offset in the final byte array,
                            // hence the added 2-byte header size. Example: a writer size of 8
                            // gives an anchor of 10.
                            mComponentsAnchors.Add(mWriter.size + sizeof(short));
                        }
                        return this;
                    }

                    void Common.IDataWriter.SetWriteMode(bool fullData, string dbgDataName)
                    {
                        // The bit index is the anchor count minus one, i.e. the component opened
                        // by the latest NextComponentWriter call; the assert keeps it inside the
                        // 16-bit mask. Example: the third component in full mode sets bit 2 (mask
                        // 0x0004).
                        if(fullData) {
                            Diagnostics.Assert(mComponentsAnchors.Count < sizeof(short) * 8);
                            mDataMask |= (short)(1 << (mComponentsAnchors.Count - 1));
                        }
                    }

                    DataWriter Common.IDataWriter.Writer
                    {
                        get { return mWriter; }
                    }

                    public byte[] FinishBytes()
                    {
                        // Layout is byte 0 for the low mask byte, byte 1 for the high mask byte,
                        // then the writer data from offset 2.
                        byte[] data = new byte[mWriter.size + sizeof(short)];
                        data[0] = (byte)(mDataMask & 0xFF);
                        data[1] = (byte)(mDataMask >> sizeof(byte) * 8);
                        mWriter.GetByteData(data, sizeof(byte) * 2);
                        return data;
                    }

                    /// <summary>
                    /// Pairs the bytes with the anchors so a later reader can jump to each
                    /// component.
                    /// </summary>
                    public AdvancedComponentDataReader Finish()
                    {
                        return new AdvancedComponentDataReader(
                            FinishBytes(),
                            mComponentsAnchors.ToArray()
                            );
                    }

                    /// <summary>
                    /// Clears all state when the writer returns to the pool, so the next Allocate
                    /// starts empty.
                    /// </summary>
                    protected override void Collect()
                    {
                        mDataMask = 0;
                        mWriter.Reset();
                        mComponentsAnchors.Clear();
                    }

                    protected override void Restore()
                    {}
                }

                private sealed class AdvancedComponentDataReader : Common.BaseComponentDataReader
                {
                    public AdvancedComponentDataReader(byte[] data, int[] dataMap)
                        : base(data, new AdvancedDataReader(data, dataMap))
                    {}
                    /// <summary>
                    /// A reader whose cursor moves by component index through the anchor map rather
                    /// than by byte.
                    /// </summary>
                    private class AdvancedDataReader : DataReader
                    {
                        private readonly int[] mDataMap;
                        public AdvancedDataReader(byte[] data, int[] dataMap) : base(data)
                        {
                            mDataMap = dataMap;
                        }
                        /// <summary>
                        /// Returns the whole buffer plus the current component's span, running from
                        /// its anchor to the next anchor, or to the end of the data for the last
                        /// component. Example: anchors [2, 10, 25] over 40 bytes give 2..10 (count
                        /// 8) for the first and 25..40 (count 15) for the last. Past the end it
                        /// returns null with zero offsets.
                        /// </summary>
                        public override byte[] Data(out int startPos, out int count)
                        {
                            Diagnostics.Assert(mData != null);
                            if (mData != null && mCursorPosition < mDataMap.Length)
                            {
                                startPos = mDataMap[mCursorPosition];
                                int nextStartPos = mCursorPosition + 1 < mDataMap.Length ? mDataMap[mCursorPosition + 1] : mData.Length;
                                count = nextStartPos - startPos;
                                return mData;
                            }
                            startPos = 0;
                            count = 0;
                            return null;
                        }
                        /// <summary>
                        /// Moves to the next component and repositions the underlying reader at
                        /// that component's anchor.
                        /// </summary>
                        public override Common.BaseComponentDataReader.DataReader Next()
                        {
                            ++mCursorPosition;
                            mReader.Reset(mDataMap[mCursorPosition]);
                            return this;
                        }
                    }
                }

                /// <summary>
                /// A bounded snapshot queue plus, per role, the last send tick and the last flags.
                /// </summary>
                private class DataHistory
                {
                    private readonly int mSize;
                    private readonly CycleQueue<AdvancedComponentDataReader> mData;
                    private readonly Dictionary<PlayerRole, int> mLastSendTick = new Dictionary<PlayerRole, int>();
                    private readonly Dictionary<PlayerRole, EntityState> mPrevClientRelatedEntityState = new Dictionary<PlayerRole, EntityState>();
                    public DataHistory(int size)
                    {
                        mSize = size;
                        mData = new CycleQueue<AdvancedComponentDataReader>(size);
                    }

                    public int Count
                    {
                        get { return mData.Count; }
                    }

                    /// <summary>
                    /// Drops the oldest snapshot when full, so Count never exceeds the
                    /// constructor's size.
                    /// </summary>
                    public void Push(AdvancedComponentDataReader data)
                    {
                        if (mData.Count == mSize)
                        {
                            mData.Dequeue();
                        }
                        mData.Enqueue(data);
                    }

                    /// <summary>
                    /// Id 0 is the newest snapshot and id 1 the one before it; an id at or beyond
                    /// Count gives null.
                    /// </summary>
                    public AdvancedComponentDataReader Peek(int id)
                    {
                        if (id >= mData.Count)
                            return null;
                        return mData[mData.Count - 1 - id];
                    }

                    /// <summary>
                    /// -1 means this role has never been sent data, or its history was forgotten.
                    /// </summary>
                    public int GetLastSendTickForRole(PlayerRole role)
                    {
                        int tick;
                        if (!mLastSendTick.TryGetValue(role, out tick))
                        {
                            return -1;
                        }
                        return tick;
                    }

                    public void SetLastSendTickForRole(PlayerRole role, int tick)
                    {
                        mLastSendTick[role] = tick;
                    }

                    /// <summary>
                    /// An unknown role gets the default state, with no flags set.
                    /// </summary>
                    public EntityState GetPrevClientRelatedEntityState(PlayerRole role)
                    {
                        EntityState state;
                        mPrevClientRelatedEntityState.TryGetValue(role, out state);
                        return state;
                    }

                    public void SetLastClientRelatedEntityState(PlayerRole role, EntityState state)
                    {
                        mPrevClientRelatedEntityState[role] = state;
                    }

                    /// <summary>
                    /// Writes -1 and an empty state rather than removing the entries, which reads
                    /// the same as an unknown role.
                    /// </summary>
                    public void ForgetRoleHistory(PlayerRole role)
                    {
                        mLastSendTick[role] = -1;
                        mPrevClientRelatedEntityState[role] = new EntityState();
                    }
                }
            } // TrustedSynchronizerComponent

            protected class TrustedUnitSynchronizerComponent :
                TrustedSynchronizerComponent
            {
                private readonly IUnitImpl mOwner;
                public TrustedUnitSynchronizerComponent(UnitImpl owner, Common.IChangeableComponentManagerEx manager, IServerWorld world)
                    : base(owner.Data, manager, owner.TimeComponent, world)
                {
                    mOwner = owner;
                }

                /// <summary>
                /// A dead unit, or one this role cannot see, sets a flag that lets the base class
                /// slow down updates to that client.
                /// </summary>
                protected override EntityState ClientRelatedEntityState(PlayerRole role)
                {
                    EntityState state = base.ClientRelatedEntityState(role);

                    state.SetState(EntityState.StateType.IsDead,   !mOwner.IsAlive);
                    state.SetState(EntityState.StateType.IsHidden, !mOwner.UnitParams.IsVisible(role));

                    return state;
                }
            } // TrustedUnitSynchronizerComponent


            /// <summary>
            /// Keeps the base no-flags state, so dispatches never get the 100-tick tolerance.
            /// </summary>
            protected class TrustedDispatchSynchronizerComponent :
                TrustedSynchronizerComponent
            {
                public TrustedDispatchSynchronizerComponent(DispatchImpl owner, Common.IChangeableComponentManagerEx manager, IServerWorld world)
                    : base(owner.Data, manager, owner.TimeComponent, world)
                {
                }
            } // TrustedDispatchSynchronizerComponent

            protected class TrustedUnitAbilityComponent :
                ITrustedUnitParamsProvider, 
                ITrustedUnitAbility
            {
                private RpgParamHolderSingle mCooldownReductionParam;
                private float mCooldownReduction; 
                private IUnit mOwner;
                private bool mLocked;

                public event NotifierDelegate CooldownReductionNotifier;

                public TrustedUnitAbilityComponent(IUnit owner)
                {
                    mOwner = owner;
                    mCooldownReductionParam = new RpgParamHolderSingle(UpdateCooldownReduction, ParamUseMode.FirstUse, true, null);
                }

                public float CooldownReduction
                {
                    get { return mCooldownReduction; }
                }

                public IUnit Owner
                {
                    get { return mOwner; }
                }

                public bool IsLocked
                {
                    get { return mLocked; }
                }

                public void Lock(bool locked)
                {
                    mLocked = locked;
                }

                public IEnumerable<IUnitParameter> Parameters()
                {
                    yield return mCooldownReductionParam.Parameter;
                }

                /// <summary>
                /// Each impact id supplies its own value to the shared parameter, and the combined
                /// result arrives through UpdateCooldownReduction.
                /// </summary>
                public void SetCooldownReductionModifier(ID<LogicImpact> impactId, float value)
                {
                    mCooldownReductionParam.SetValue(impactId, value, true);
                }

                /// <summary>
                /// Trims the combined value with TrimValueByLimits to bounds 0 and 0.4 before
                /// storing it, then notifies listeners such as TrustedAbilitySetComponent.
                /// </summary>
                private void UpdateCooldownReduction(float newVal)
                {
                    TrimValueByLimits(ref newVal, 0f, 0.4f);
                    mCooldownReduction = newVal;
                    
                    // Copied to a local so the null check and the call use the same delegate, even
                    // if a subscriber detaches in between.
                    var tmpNotifier = CooldownReductionNotifier;
                    if (tmpNotifier != null)
                        tmpNotifier();
                }
            } // TrustedUnitAbilityComponent

            protected class TrustedUnitTagComponent :
                Common.BaseComponent<Common.EntityDomain.EntityData>, ITrustedUnitTag
            {
                public TrustedUnitTagComponent(Common.EntityDomain.EntityData owner)
                    : base(owner)
                {
                }

                public string Tag { get; set; }
            } // TrustedUnitTagComponent

            protected class TruistedAutoattackAimComponent :
                Common.ComponentWrapper<Common.EntityDomain.AutoattackAimComponent, Common.IUnitData>,
                ITrustedAutoattackAimComponent
            {
                private IServerWorld mWorld;
                private Common.IAbilitySetComponent mAbilitySet;
                private IControllableHeroes mControllableHeroes;
                /// <summary>
                /// Only heroes auto-aim; for any other unit, Tick always sets the target to
                /// Invalid.
                /// </summary>
                private bool mNeedAutoAiming;

                public TruistedAutoattackAimComponent(IUnitImpl unit, Common.EntityDomain.AutoattackAimComponent autoAttack, Common.IAbilitySetComponent abilitySet, IServerWorld world)
                    : base(autoAttack.Owner, autoAttack)
                {
                    mWorld = world;
                    mAbilitySet = abilitySet;
                    mNeedAutoAiming = unit.ClassType.Matches(UnitClassType.Hero, false);

                    if (mNeedAutoAiming)
                    {
                        // Fetched only for heroes, so it stays null for other units; the
                        // short-circuit in GetMostAppropriateTarget keeps it from being read for
                        // them.
                        mControllableHeroes = mWorld.ClientDB.GetPlayerRoleControlledHeroSet(Owner.Role);
                    }
                }

                /// <summary>
                /// Overwrites the auto-target on every tick, so a tick with no candidate clears it.
                /// </summary>
                public void Tick()
                {
                    Core.AutoTarget = GetMostAppropriateTarget();
                }

                private ID<IEntity> GetMostAppropriateTarget()
                {
                    ID<IEntity> target = ID<IEntity>.Invalid;

                    // Only the hero its player currently controls picks a target.
                    if(!mNeedAutoAiming || mControllableHeroes.CurrentHeroId != Owner.Id)
                        return target;
                        
                    // Active slot 0 supplies the auto-attack range; without that slot there is no
                    // target.
                    var autoAttackSlot = mAbilitySet.GetSlotInfo(Common.AbilitySlotType.Active, 0);
                    if (autoAttackSlot == null)
                        return target;

                    Circle autoAttackRange = new Circle(Owner.TrustedOwner.Position, autoAttackSlot.TargetSelector.GeomData.AttackRange);
                    UnitClassValue requriedClass = new UnitClassValue(UnitClassType.Hero);
                    IUnit bestWitch = null;
                    float bestScore = 0;

                    // Candidates are Hero enemies that applied a status to one of this unit's
                    // teammates this tick and whose body touches the auto-attack range. The one
                    // with the highest priority score wins.
                    foreach (var evnt in mWorld.EventManager.Events<Events.ApplyStatusEvent>())
                    {
                        // Statuses this unit applied itself are skipped.
                        if(evnt.AffectorId == Owner.Id) 
                            continue;
                        IUnitImpl affector = mWorld.FindUnit(evnt.AffectorId);
                        IUnitImpl target1 = mWorld.FindUnit(evnt.TargetId);
                        if (affector == null || target1 == null)
                            continue;
                        if (!mWorld.Topology.IsEnemy(Owner.Role, affector.Role))
                            continue;
                        // The status target must be on this unit's team.
                        if (Owner.Role.TeamId != target1.Role.TeamId)
                            continue;
                        if (!requriedClass.Matches(affector.ClassType, true))
                            continue;
                            
                        Circle affectorCircle = new Circle(affector.Position, affector.Size);
                        if(!autoAttackRange.Intersect(affectorCircle))
                            continue;

                        float score = Common.TargetFinder.GetTargetPriorityScore(mWorld, affector, autoAttackRange.Position, autoAttackSlot.TargetSelector.UnitData.Range);
                        // The first candidate is taken whatever its score; later ones must score
                        // strictly higher, so ties keep the earlier event.
                        if (bestWitch == null || score > bestScore) 
                        {
                            bestWitch = affector;
                            target = affector.Id;
                            bestScore = score;
                        }
                    }
                    
                    return target;
                }
            }

            protected class TrustedAbilitySetComponent :
                Common.ComponentWrapper<Common.EntityDomain.AbilitySetComponent, Common.IUnitData>,
                ITrustedUnitParamsProvider, ITrustedAbilitySet
            {
                private readonly IUnitImpl mUnit;
                private readonly ITrustedUnitAbility mAbilityData;
                private readonly ITrustedUnitSpeed mSpeedData;
                private readonly IServerWorld mWorld;

                /// <summary>
                /// One list per slot type, indexed by slot type minus one; each entry pairs a slot
                /// type id with how many casts of it are running. A list is created when its slot
                /// type is first started.
                /// </summary>
                private List<KeyValuePair<int, int>>[] mWorkingAbilities = new List<KeyValuePair<int, int>>[5];

                public TrustedAbilitySetComponent(IUnitImpl unit, Common.EntityDomain.AbilitySetComponent abilitySetComponent, ITrustedUnitSpeed speedData, ITrustedUnitAbility abilityData, IServerWorld world)
                    : base(abilitySetComponent.Owner, abilitySetComponent)
                {
                    mUnit = unit;
                    mAbilityData = abilityData;
                    mSpeedData = speedData;
                    // Both notifiers feed the same refresh, and the initial call seeds the core
                    // with the current values.
                    mAbilityData.CooldownReductionNotifier += UpdateCooldownReductionParam;
                    mSpeedData.AttackSpeedNotifier += UpdateCooldownReductionParam;
                    mWorld = world;
                    UpdateCooldownReductionParam();
                }

                private void UpdateCooldownReductionParam()
                {
                    Core.SetCooldownReductionParams(mSpeedData.AttackSpeed, mAbilityData.CooldownReduction);
                }
                public IEnumerable<IUnitParameter> Parameters()
                {
                    yield return null;
                }

                public void StartAbility(Common.AbilitySlotType slotType, int slotTypeId, Time time)
                {
                    Core.StartAbility(slotType, slotTypeId, time);
                    // The cast counts as running until CompleteAbility is called for it.
                    StartAbilityWork(slotType, slotTypeId);
                }

                public void ReduceCooldown(Common.AbilitySlotType slotType, System.Collections.ObjectModel.ReadOnlyCollection<int> slotTypeIds, float reducement, bool isPercent)
                {
                    Core.ReduceCooldown(slotType, slotTypeIds, reducement, isPercent);
                }

                public void ReduceCooldownToZero(Common.AbilitySlotType slotType, System.Collections.ObjectModel.ReadOnlyCollection<int> slotTypeIds)
                {
                    Core.ReduceCooldownToZero(slotType, slotTypeIds);
                }

                public void ResetAbilityToGlobalCooldown(Common.AbilitySlotType slotType, System.Collections.ObjectModel.ReadOnlyCollection<int> slotTypeIds)
                {
                    Core.ResetAbilityToGlobalCooldown(slotType, slotTypeIds);
                }

                public void ResetAbilityToCooldown(Common.AbilitySlotType slotType, System.Collections.ObjectModel.ReadOnlyCollection<int> slotTypeIds, DeltaTime cooldown)
                {
                    Core.ResetAbilityToCooldown(slotType, slotTypeIds, cooldown);
                }

                public void ReplaceSlot(Common.AbilitySlotType slotType, int fromSlotTypeId, int toSlotTypeId, Time tillTime)
                {
                    Core.ReplaceSlot(slotType, fromSlotTypeId, toSlotTypeId, tillTime);
                }

                public void ResetSlotsReplacement()
                {
                    Core.ResetSlotsReplacement();
                }
                
                public void Tick()
                {
                    Core.Tick();
                }

                private List<KeyValuePair<int, int>> GetWorkingSlots(Common.AbilitySlotType slotType)
                {
                    // Slot type values 1 to 5 map to indices 0 to 4; anything else asserts and
                    // gives null, as does a slot type whose list doesn't exist yet.
                    int index = (int)slotType - 1;
                    
                    if (index < 0 || index >= mWorkingAbilities.Length)
                    {
                        Diagnostics.Assert(false, "Wrong ability slot type {0}", slotType);
                        return null;
                    }
                    
                    return mWorkingAbilities[index];
                }

                private void StartAbilityWork(Common.AbilitySlotType slotType, int slotTypeId)
                {
                    var workingSlots = GetWorkingSlots(slotType);
                    if (workingSlots == null)
                    {
                        int index = (int)slotType - 1;
                        workingSlots = new List<KeyValuePair<int, int>>();
                        mWorkingAbilities[index] = workingSlots;
                    }
 
                    bool found = false;
                    for (int i = 0; i < workingSlots.Count; i++)
                    {
                        var kvp = workingSlots[i];
                        if (kvp.Key == slotTypeId)
                        {
                            // KeyValuePair is immutable, so the entry is replaced with its count
                            // plus one.
                            kvp = new KeyValuePair<int, int>(kvp.Key, kvp.Value + 1);
                            workingSlots[i] = kvp;
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        workingSlots.Add(new KeyValuePair<int, int>(slotTypeId, 1));
                    }
                }

                /// <summary>
                /// Decrements the running count; a missing entry, or a count already at zero,
                /// asserts and changes nothing. Entries that reach zero stay in the list.
                /// </summary>
                public void CompleteAbility(Common.AbilitySlotType slotType, int slotTypeId)
                {
                    var workingSlots = GetWorkingSlots(slotType);
                    if (workingSlots == null)
                        return;

                    bool found = false;
                    for (int i = 0, count = workingSlots.Count; i < count; i++)
                    {
                        var kvp = workingSlots[i];
                        if (kvp.Key == slotTypeId)
                        {
                            if (kvp.Value <= 0)
                            {
                                Diagnostics.Assert(false, "Something unbelivable!!!");
                                return;
                            }

                            kvp = new KeyValuePair<int, int>(kvp.Key, kvp.Value - 1);
                            workingSlots[i] = kvp;
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        Diagnostics.Assert(false, "Something unbelivable!!!");
                        return;
                    }
                }

                /// <summary>
                /// Running count for one slot, or 0 when none is recorded.
                /// </summary>
                private int WorkingAbilities(Common.AbilitySlotType slotType, int slotTypeId)
                {
                    var workingSlots = GetWorkingSlots(slotType);
                    if (workingSlots == null)
                        return 0;

                    for (int i = 0, count = workingSlots.Count; i < count; i++)
                    {
                        var kvp = workingSlots[i];
                        if (kvp.Key == slotTypeId)
                        {
                            return kvp.Value;
                        }
                    }

                    return 0;
                }

                /// <summary>
                /// For an active unit, requests a self-targeted cast of each passive slot that has
                /// no running cast and passes CanCast at the current tick start. The casts are
                /// pushed to the world's command set rather than started directly.
                /// </summary>
                public void AutostartPassiveByCooldown()
                {
                    if (!mUnit.IsActive)
                        return;
                    
                    Common.AbilitySlotType slotType = Common.AbilitySlotType.Passive;
                    int[] slotIds = Core.Set.GetSlotTypeIds(slotType);
                    int slotCount = slotIds.Length;
                    if (slotCount == 0)
                        return;

                    var workingSlots = GetWorkingSlots(slotType);

                    for (int i = 0; i < slotCount; i++)
                    {
                        int slotTypeId = slotIds[i];
                        // Negative slot ids are skipped.
                        if(slotTypeId < 0)
                            continue;

                        bool canStart = true;
                        if (workingSlots != null)
                        {
                            for (int j = 0, count = workingSlots.Count; j < count; j++)
                            {
                                var kvp = workingSlots[j];
                                if (kvp.Key == slotTypeId)
                                {
                                    // An entry at zero counts as idle, and a slot with no entry
                                    // can start.
                                    canStart = kvp.Value == 0;
                                    break;
                                }
                            }
                        }

                        if (canStart)
                        {
                            var slotInfo = Core.Set.GetSlotInfo(slotType, slotTypeId);
                            if (slotInfo != null)
                            {
                                if(!slotInfo.CanCast(mWorld.TickStart))
                                    continue;
                                
                                // The cast targets the unit itself.
                                var impact = new TryCastAbilityCommand(mUnit.Id, mWorld.TickStart, slotInfo.SlotType, slotInfo.SlotTypeId, UniversalTarget.CreateEntity(mUnit.Id), slotInfo.AbilityId);
                                var command = new ServerSideCommands.TryCastAbility(impact, true);
                                mWorld.CommandSet.Push(command);
                            }
                        }
                    }
                }
            }
        } // Trusted::EntityDomainImpl
    }
}
