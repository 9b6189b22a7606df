/*
 * Keeps a queue of predicted battle commands and defines the serializable resource records for
 * abilities, effects, joysticks and target selectors. Predictor either forwards every call to a
 * supplied command set or runs its own cycle. In that cycle, Prepare opens a pooled CommandSet,
 * Push fills it, Predict applies it, and Serialize moves it into a history queue.
 * ApprovedTillCommand later frees confirmed sets and re-chains the offsets of the rest, and
 * RefreshPrediction replays them. Each record class has a single Serialize method that both writes
 * and reads its fields through IBinarySerializer, so the order of its Add calls is the binary
 * layout.
 */
using DBG;
using Geom3d;
using Shared.BinarySerializer;
using Shared.Constants;
using Shared.Pool;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing;
using Shared.Battle;
using System.Linq.Expressions;
using System.Security.Policy;


namespace Shared.Battle
{
    public abstract partial class Common
    {
        /// <summary>
        /// Serves as the command queue, command set and prediction handler at once. In trivial mode
        /// it is a thin pass-through; otherwise it keeps one open CommandSet plus every closed set
        /// not yet approved.
        /// </summary>
        protected class Predictor : ICommandQueueReader, ICommandSet, IPredictorHandler
        {
            /// <summary>
            /// Fixed by the constructor. When true, only mTrivialCommandSet is used and the three
            /// fields below stay unset; when false, mTrivialCommandSet stays null.
            /// </summary>
            bool mIsTrivialMode;
            ICommandSet mTrivialCommandSet;

            /// <summary>
            /// One ID source is shared by every pooled CommandSet this predictor opens, so command
            /// IDs keep counting across ticks rather than restarting per set.
            /// </summary>
            IDSourceImpl<ICommand> mIDSource;
            /// <summary>
            /// The set being filled for the current tick. It is null from Serialize until the next
            /// Prepare, and most non-trivial members dereference it, so they must be called only
            /// while a set is open.
            /// </summary>
            CommandSet mCurCommands;
            /// <summary>
            /// Closed sets in the order Serialize enqueued them, oldest first. ApprovedTillCommand
            /// relies on this order when it stops at the first set whose tick is newer than the
            /// approved one.
            /// </summary>
            Queue<CommandSet> mTickHistory;

            /// <summary>
            /// A non-null set selects trivial mode for the predictor's whole life; null makes the
            /// predictor build its own ID source and history.
            /// </summary>
            public Predictor(ICommandSet trivialCommandSet)
            {
                if (trivialCommandSet != null)
                {
                    mIsTrivialMode = true;
                    mTrivialCommandSet = trivialCommandSet;
                }
                else
                {
                    mIsTrivialMode = false;

                    mIDSource = new IDSourceImpl<ICommand>();
                    mCurCommands = null;
                    mTickHistory = new Queue<CommandSet>();
                }
            }

            /// <summary>
            /// In own mode, the assert demands that the previous set was already closed by
            /// Serialize, so Prepare and Serialize must alternate strictly. The new set comes from
            /// the object pool and is re-initialised with the shared ID source before it is
            /// prepared against the world.
            /// </summary>
            void ICommandSet.Prepare(IWorldView world)
            {
                if (mIsTrivialMode)
                {
                    mTrivialCommandSet.Prepare(world);
                }
                else
                {
                    DBG.Diagnostics.Assert(mCurCommands == null);
                    mCurCommands = Shared.Pool.ObjectPool<CommandSet>.Allocate();
                    mCurCommands.Init(mIDSource);
                    mCurCommands.Prepare(world);
                }
            }

            /// <summary>
            /// In own mode this needs an open set, that is a Prepare since the last Serialize;
            /// otherwise mCurCommands is null.
            /// </summary>
            void ICommandQueue.Push(Common.ICommand cmd)
            {
                if (mIsTrivialMode)
                {
                    mTrivialCommandSet.Push(cmd);
                }
                else
                {
                    mCurCommands.Push(cmd);
                }
            }

            /// <summary>
            /// Only forwarded in trivial mode; the own-mode set is never sorted here and keeps
            /// commands in push order.
            /// </summary>
            void ICommandQueue.Sort()
            {
                if (mIsTrivialMode)
                {
                    mTrivialCommandSet.Sort();
                }
            }

            /// <summary>
            /// In own mode this closes the tick: the open set joins the history and the field is
            /// cleared, which lets the next Prepare pass its assert. The set is still owned by the
            /// history and is freed only when ApprovedTillCommand dequeues it.
            /// </summary>
            IDataStruct[] ICommandQueueReader.Serialize()
            {
                if (mIsTrivialMode)
                {
                    return mTrivialCommandSet.Serialize();
                }
                else
                {
                    // The reference is kept in a local because the field is cleared before the set
                    // is serialized.
                    var p = mCurCommands;
                    mTickHistory.Enqueue(mCurCommands);
                    mCurCommands = null;
                    return p.Serialize(true);
                }
            }

            /// <summary>
            /// Like ShowAll below, this reads only the open set in own mode and ignores the
            /// history, so it must run between Prepare and Serialize.
            /// </summary>
            IEnumerable<ICommand> ICommandQueueReader.PopAll()
            {
                if (mIsTrivialMode)
                {
                    return mTrivialCommandSet.PopAll();
                }
                else
                {
                    return mCurCommands.PopAll();
                }
            }

            IEnumerable<ICommand> ICommandQueueReader.ShowAll()
            {
                if (mIsTrivialMode)
                {
                    return mTrivialCommandSet.ShowAll();
                }
                else
                {
                    return mCurCommands.ShowAll();
                }
            }

            /// <summary>
            /// Gives callers the same ID source that numbers the pushed commands, whichever mode is
            /// active.
            /// </summary>
            IDSource<ICommand> ICommandRoot.IDSource { get { return mIsTrivialMode ? mTrivialCommandSet.IDSource : mIDSource; } }

            /// <summary>
            /// Plain cast of the predictor itself; it yields null when the predictor does not
            /// implement the requested type.
            /// </summary>
            TImplementation IBaseUnknown.QueryImplementator<TImplementation>()
            {
                return this as TImplementation;
            }

            /// <summary>
            /// Applies only the open set. Closed sets in the history are replayed through
            /// RefreshPrediction instead.
            /// </summary>
            public void Predict(IWorld world)
            {
                if (!mIsTrivialMode)
                {
                    ApplySet(world, mCurCommands);
                }
            }

            public void TrimPrediction(IWorld world)
            {
                if (!mIsTrivialMode)
                {
                    DBG.Diagnostics.Assert(false, "TrimPrediction is not implemented yet");
                }
            }

            /// <summary>
            /// Frees every history set up to and including tickId and lays the rest end to end from
            /// newPredictionOffset. Example: history ticks 5, 6 and 7, approval up to 6, new offset
            /// 40, tick 7 length 20. Ticks 5 and 6 go back to the pool, tick 7 gets offset 40 and
            /// the open set gets 60. The open set must exist here, or the last step dereferences
            /// null.
            /// </summary>
            public void ApprovedTillCommand(ID<LogicTick> tickId, DeltaTime newPredictionOffset)
            {
                if (!mIsTrivialMode)
                {
                    // Because the queue is in tick order, stopping at the first newer tick frees
                    // exactly the approved prefix. Each dequeued set is returned to the pool, so
                    // nothing may keep using it afterwards.
                    while (mTickHistory.Count > 0 && mTickHistory.Peek().TickId <= tickId)
                    {
                        var set = mTickHistory.Dequeue();
                        ObjectPool<CommandSet>.Free(ref set);
                    }

                    // newPredictionOffset is used as a running sum, so each remaining set starts
                    // where the one before it ends.
                    foreach (var i in mTickHistory)
                    {
                        i.SetOffset(newPredictionOffset);
                        newPredictionOffset += i.Length;
                    }

                    // After the loop the running offset points past the last unapproved set, which
                    // is where the open set begins.
                    mCurCommands.SetOffset(newPredictionOffset);
                }
                else
                {
                    // In trivial mode the offset can only be applied when the supplied set is a
                    // concrete CommandSet; any other implementation keeps its offset.
                    if (mTrivialCommandSet as CommandSet != null)
                    {
                        (mTrivialCommandSet as CommandSet).SetOffset(newPredictionOffset);
                    }
                }
            }

            /// <summary>
            /// Re-applies every unapproved set, oldest first, each at the offset given by the last
            /// ApprovedTillCommand. The open set is not included; Predict covers it.
            /// </summary>
            public void RefreshPrediction(IWorld world)
            {
                if (!mIsTrivialMode)
                {
                    foreach (var i in mTickHistory)
                    {
                        ApplySet(world, i);
                    }
                }
            }

            /// <summary>
            /// Sums the lengths of the closed, unapproved sets and leaves out the open one.
            /// Example: history lengths 20 and 30 give 50. The result is zero in trivial mode or
            /// when the history is empty.
            /// </summary>
            public DeltaTime PredictionLength
            {
                get
                {
                    var result = DeltaTime.Zero;
                    if (!mIsTrivialMode)
                    {
                        foreach (var i in mTickHistory)
                        {
                            result += i.Length;
                        }
                    }

                    return result;
                }
            }

            /// <summary>
            /// Applies one set at that set's own offset, so all commands in a set share the same
            /// time shift.
            /// </summary>
            private void ApplySet(IWorld world, CommandSet commands)
            {
                var offset = commands.Offset;

                foreach (var i in commands.ShowAll())
                {
                    // Only commands that implement IUntrustedSideCommand take part in prediction;
                    // any other command in the set is skipped.
                    var cmd = i as IUntrustedSideCommand;
                    if (cmd != null)
                    {
                        // A failed command is logged and skipped; the rest of the set is still
                        // applied and nothing is rolled back.
                        if (!cmd.Apply(world, offset))
                        {
                            global::Log.w("Failed to apply prediction cmd");
                        }
                    }
                }
            }

            /// <summary>
            /// In own mode this reads the open set, so it needs a Prepare since the last Serialize.
            /// </summary>
            public DeltaTime Offset
            {
                get
                {
                    return mIsTrivialMode ? mTrivialCommandSet.Offset : mCurCommands.Offset;
                }
            }
        }

        protected abstract partial class RuneResourceData<T> : ResourceData, IRuneResourceData<T>
        {
            /// <summary>
            /// The rune ids are handled before the three optional fields, so when reading, the ids
            /// are known before NeedToSerializeRuneInfo decides whether Function, Replace and the
            /// influence values follow. Moving that call earlier would desynchronise reads from
            /// writes. Unlike most records here, this one returns whatever base.Serialize returns.
            /// </summary>
            public override bool Serialize(IBinarySerializer dst)
            {
                SerializeBaseValue(dst);
                dst.Add(ref RuneInfluenceIds);
                if (NeedToSerializeRuneInfo())
                {
                    dst.Add(ref Function);
                    dst.Add(ref Replace);
                    SerializeRuneInfluenceValues(dst);
                }

                return base.Serialize(dst);
            }

            /// <summary>
            /// A null or empty id array means no rune data follows in the stream, so records
            /// without runes stay shorter.
            /// </summary>
            private bool NeedToSerializeRuneInfo()
            {
                return RuneInfluenceIds != null && RuneInfluenceIds.Length > 0;
            }
        }

        /// <summary>
        /// Runtime view of an ability. Cooldown, the target selector and the move-restriction flag
        /// are worked out once for a given set of active runes, while the other flags are read live
        /// from the resource record.
        /// </summary>
        protected sealed class AbilityData : IAbilityData
        {
            private readonly IAbilityResData mAbilityResData;
            private readonly bool mCanIgnoreSelfMoveRestriction;
            #region .ctor

            /// <summary>
            /// The rune factory evaluates the parameters at construction only. A change in
            /// activeRunes later takes effect only in a newly built AbilityData.
            /// </summary>
            public AbilityData(IAbilityResData resData, IActiveRunes activeRunes)
            {
                mAbilityResData = resData;
                Cooldown = RuneParameterCommonFactory.Instance.BuidAndEvaluateDeltaTimeParameter(mAbilityResData.Cooldown, activeRunes);
                TargetSelectorData = new TargetSelectorData(mAbilityResData.TargetSelector, activeRunes);
                mCanIgnoreSelfMoveRestriction = RuneParameterCommonFactory.Instance.BuidAndEvaluateBoolParameter(mAbilityResData.CISMR, activeRunes);
            }
            #endregion // .ctor

            #region IAbilityData Members
            public DeltaTime Cooldown { get; private set; }
            public bool IsAttack { get { return mAbilityResData.IsAttack; } }
            public bool IsSelfMove { get { return mAbilityResData.IsSelfMove; } }
            public bool IsPassive { get { return mAbilityResData.IsPassive; } }
            public bool IsForceCast { get { return mAbilityResData.IsForceCast; } }
            public bool IsAlwaysAlive { get { return mAbilityResData.IsAlwaysAlive; } }
            public ITargetSelectorData TargetSelectorData { get; private set; }
            public bool CanIgnoreSelfMoveRestriction
            {
                get { return mCanIgnoreSelfMoveRestriction; }
            }
            #endregion // IAbilityData Members
        }

        /// <summary>
        /// Resource record for one ability. Its boolean traits are packed into Flags as bit
        /// positions taken from AbilityFlags.
        /// </summary>
        [Guid("CBCD287C-5955-436E-8AA9-64D60C243A3C")]
        protected class AbilityResData : ResourceData, IAbilityResData
        {
            public ResourceID  Cooldown;
            public ResourceID  CISMR;
            public TargetSelectorResData TargetSelector;
            /// <summary>
            /// Each IsXxx getter tests one bit of this mask, with the AbilityFlags value cast to
            /// byte as the bit index.
            /// </summary>
            public UInt32  Flags;

            #region IAbilityResData Members
            ResourceID IAbilityResData.Cooldown { get { return Cooldown; } }
            ResourceID IAbilityResData.CISMR { get { return CISMR; } }
            ITargetSelectorResData IAbilityResData.TargetSelector { get { return TargetSelector; } }
            bool IAbilityResData.IsAttack { get { return CFlags.IsBit(Flags, (byte)AbilityFlags.Attack); } }
            bool IAbilityResData.IsSelfMove { get { return CFlags.IsBit(Flags, (byte)AbilityFlags.SelfMove); } }
            bool IAbilityResData.IsPassive { get { return CFlags.IsBit(Flags, (byte)AbilityFlags.Passive); } }
            bool IAbilityResData.IsForceCast { get { return CFlags.IsBit(Flags, (byte)AbilityFlags.ForceCast); } }
            bool IAbilityResData.IsAlwaysAlive { get { return CFlags.IsBit(Flags, (byte)AbilityFlags.AlwaysAlive); } }
            #endregion // IAbilityResData Members

            #region .ctor

            public AbilityResData(IBinarySerializer src)
                : base(src)
            {
            }
            #endregion // .ctor

            /// <summary>
            /// Layout: base record, Cooldown, CISMR, TargetSelector, then Flags. The method returns
            /// true whatever base.Serialize reported.
            /// </summary>
            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref Cooldown);
                dst.Add(ref CISMR);
                dst.Add(ref TargetSelector);
                dst.Add(ref Flags);

                return true;
            }
        }

        /// <summary>
        /// Resource record that lists the ability slots as one serialized array.
        /// </summary>
        [Guid("76C2D4D9-0FCC-460B-A2E1-9FF656A523DD")]
        public class AbilitySetData : ResourceData, IAbilitySetData
        {
            public AbilitySlotData[] Slots;

            #region IAbilitySetData Members
            IEnumerable<IAbilitySlotData> IAbilitySetData.Slots { get { return Slots; } }
            #endregion // IAbilitySetData Members

            public AbilitySetData()
            {
            }

            public AbilitySetData(IBinarySerializer src)
                : base(src)
            {
            }

            public AbilitySetData(AbilitySlotData[] slots)
            {
                Slots = slots;
            }

            /// <summary>
            /// Slots are handled as a whole array after the base record. A null array is passed as
            /// is, so how it is stored depends on IBinarySerializer.
            /// </summary>
            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref Slots);

                return true;
            }
        }

        /// <summary>
        /// One slot entry, written as a plain data struct rather than as a resource record.
        /// </summary>
        public class AbilitySlotData : IDataStruct, IAbilitySlotData
        {
            public AbilitySlotType SlotType;
            /// <summary>
            /// Defaults to -1, which survives the sbyte encoding in Serialize unchanged.
            /// </summary>
            public int SlotTypeId = -1;
            public bool IsComboAbility;
            public DeltaTime GlobalCooldown;
            public AbilitySlotItemData[] SlotItems;
            public String OverviewHeader;
            public String Overview;


            #region IAbilitySlotData Members
            AbilitySlotType IAbilitySlotData.SlotType { get { return SlotType; } }
            bool IAbilitySlotData.IsComboAbility { get { return IsComboAbility; } }
            int IAbilitySlotData.SlotTypeId { get { return SlotTypeId; } }
            DeltaTime IAbilitySlotData.GlobalCooldown { get { return GlobalCooldown; } }
            IEnumerable<IAbilitySlotItemData> IAbilitySlotData.SlotItems { get { return SlotItems; } }
            string IAbilitySlotData.OverviewHeader { get { return OverviewHeader; } }
            string IAbilitySlotData.Overview { get { return Overview; } }
            #endregion // IAbilitySlotData Members

            public AbilitySlotData()
            {
            }

            public AbilitySlotData(AbilitySlotType slotType, int slotTypeId, bool isComboAbility, DeltaTime globalCooldown, AbilitySlotItemData[] slotItems, string overviewHeader, string overview)
            {
                SlotType = slotType;
                SlotTypeId = slotTypeId;
                IsComboAbility = isComboAbility;
                GlobalCooldown = globalCooldown;
                SlotItems = slotItems;
                OverviewHeader = overviewHeader;
                Overview = overview;
            }

            public bool Serialize(IBinarySerializer dst)
            {
                // Stored as a single byte. The copy back into SlotType is what applies the value
                // after a read; on a write it leaves the field as it was.
                byte v8id = (byte)SlotType;
                dst.Add(ref v8id);
                SlotType = (AbilitySlotType)v8id;

                // Stored as one signed byte, so only values in -128..127 round-trip; the default
                // -1 does.
                sbyte v8STId = (sbyte)SlotTypeId;
                dst.Add(ref v8STId);
                SlotTypeId = v8STId;

                dst.Add(ref IsComboAbility);
                dst.Add(ref GlobalCooldown);
                dst.Add(ref SlotItems);
                dst.Add(ref OverviewHeader);
                dst.Add(ref Overview);

                return true;
            }
        }

        /// <summary>
        /// One ability entry inside a slot. Unlike SlotTypeId, AbilityId is written as a full int,
        /// and -1 is its default.
        /// </summary>
        public class AbilitySlotItemData : IDataStruct, IAbilitySlotItemData
        {
            public int AbilityId = -1;
            public string Name;
            public DeltaTime ActiveTimeout;

            #region IAbilitySlotItemData Members
            int IAbilitySlotItemData.AbilityId { get { return AbilityId; } }
            string IAbilitySlotItemData.Name { get { return Name; } }
            DeltaTime IAbilitySlotItemData.ActiveTimeout { get { return ActiveTimeout; } }
            #endregion // IAbilitySlotItemData Members

            public AbilitySlotItemData()
            {
            }

            public AbilitySlotItemData(int abilityId, string abilityName, DeltaTime activeTimeout)
            {
                AbilityId = abilityId;
                Name = abilityName;
                ActiveTimeout = activeTimeout;
            }
            
            public bool Serialize(IBinarySerializer dst)
            {
                dst.Add(ref AbilityId);
                dst.Add(ref Name);
                dst.Add(ref ActiveTimeout);

                return true;
            }
        }

        /// <summary>
        /// Pairs a skin name with the effect resource to use for that skin.
        /// </summary>
        protected class SkinnedResource : IDataStruct
        {
            public string SkinName;
            public ResourceID EffectId;

            public SkinnedResource()
            {
            }

            public SkinnedResource(string skinName, ResourceID resId)
            {
                SkinName = skinName;
                EffectId = resId;
            }

            public bool Serialize(IBinarySerializer dst)
            {
                // The layout puts EffectId before SkinName, the reverse of the field order, and
                // readers depend on that order.
                dst.Add(ref EffectId);
                dst.Add(ref SkinName);
                return true;
            }
        }


        /// <summary>
        /// Effect settings shared by dispatch effects. Serialize is virtual so that FxActionData
        /// can append its own fields after these three.
        /// </summary>
        protected class DispatchFxActionData : IDataStruct
        {
            public ResourceID FxIsEnabled;
            public SkinnedResource[] SkinnedResource;
            public ResourceID Offset;

            public DispatchFxActionData()
            {
            }

            /// <summary>
            /// Layout: FxIsEnabled, then the skinned resource array, then Offset.
            /// </summary>
            public virtual bool Serialize(IBinarySerializer dst)
            {
                dst.Add(ref FxIsEnabled);
                dst.Add(ref SkinnedResource);
                dst.Add(ref Offset);
                return true;
            }
        }

        /// <summary>
        /// Extends the dispatch effect data with lifetime settings, written after all base fields.
        /// </summary>
        protected class FxActionData : DispatchFxActionData
        {
            public DeltaTime LifeTime;
            public bool LifeByParent;
            public bool CreateByParentCount;

            public FxActionData() : base()
            {
            }

            /// <summary>
            /// The base fields come first, so a reader of this type sees the same prefix as one
            /// reading DispatchFxActionData.
            /// </summary>
            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref LifeTime);
                dst.Add(ref LifeByParent);
                dst.Add(ref CreateByParentCount);
                return true;
            }
        }

        /// <summary>
        /// Resource record for a dispatched prefab. It describes both end anchors with local
        /// offsets, scale, fading and an optional parabolic path.
        /// </summary>
        [Guid("D023D3F4-0225-4AF0-85FC-6A7E32FE2762")]
        public class DispatchResData : ResourceData, IDispatchResData
        {
            public ushort PrefabId;
            public AnchorType ToAnchor;
            public Vector3 ToLocalRotation;
            public Vector3 ToLocalPosition;
            public AnchorType FromAnchor;
            public Vector3 FromLocalRotation;
            public Vector3 FromLocalPosition;
            public Vector3 LocalScale;
            public bool IgnoreRotationX;
            public bool IgnoreRotationY;
            public bool IgnoreRotationZ;
            public float CameraZOffset;
            public float FadeOutDuration;
            public bool LookAtTarget;
            public bool IsParabolic;
            public bool EndHeigtSameAsStartHeigt;
            public float ParabolaHeight;

            #region IDispatchResData Members
            ushort IDispatchResData.PrefabId { get { return PrefabId; } }
            AnchorType IDispatchResData.ToAnchor { get { return ToAnchor; } }
            Vector3 IDispatchResData.ToLocalRotation { get { return ToLocalRotation; } }
            Vector3 IDispatchResData.ToLocalPosition { get { return ToLocalPosition; } }
            AnchorType IDispatchResData.FromAnchor { get { return FromAnchor; } }
            Vector3 IDispatchResData.FromLocalRotation { get { return FromLocalRotation; } }
            Vector3 IDispatchResData.FromLocalPosition { get { return FromLocalPosition; } }
            Vector3 IDispatchResData.LocalScale { get { return LocalScale; } }
            bool IDispatchResData.IgnoreRotationX { get { return IgnoreRotationX; } }
            bool IDispatchResData.IgnoreRotationY { get { return IgnoreRotationY; } }
            bool IDispatchResData.IgnoreRotationZ { get { return IgnoreRotationZ; } }
            float IDispatchResData.CameraZOffset { get { return CameraZOffset; } }
            float IDispatchResData.FadeOutDuration { get { return FadeOutDuration; } }
            bool IDispatchResData.LookAtTarget { get { return LookAtTarget; } }
            bool IDispatchResData.IsParabolic { get { return IsParabolic; } }
            bool IDispatchResData.EndHeigtSameAsStartHeigt { get { return EndHeigtSameAsStartHeigt; } }
            float IDispatchResData.ParabolaHeight { get { return ParabolaHeight; } }
            #endregion // IDispatchResData Members

            #region .ctor

            public DispatchResData(IBinarySerializer src)
                : base(src)
            {
            }
            #endregion // .ctor

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);

                dst.Add(ref PrefabId);
                // The enum goes through an int temporary, and the copy back applies the read value
                // when deserializing. FromAnchor uses the same scheme below.
                int aType = (int)ToAnchor;
                dst.Add(ref aType);
                ToAnchor = (AnchorType)aType;
                // Vectors are written as three separate floats, x, y and z, for each of the
                // rotations, positions and the scale.
                dst.Add(ref ToLocalRotation.x);
                dst.Add(ref ToLocalRotation.y);
                dst.Add(ref ToLocalRotation.z);
                dst.Add(ref ToLocalPosition.x);
                dst.Add(ref ToLocalPosition.y);
                dst.Add(ref ToLocalPosition.z);
                int attachType = (int)FromAnchor;
                dst.Add(ref attachType);
                FromAnchor = (AnchorType)attachType;
                dst.Add(ref FromLocalRotation.x);
                dst.Add(ref FromLocalRotation.y);
                dst.Add(ref FromLocalRotation.z);
                dst.Add(ref FromLocalPosition.x);
                dst.Add(ref FromLocalPosition.y);
                dst.Add(ref FromLocalPosition.z);
                dst.Add(ref LocalScale.x);
                dst.Add(ref LocalScale.y);
                dst.Add(ref LocalScale.z);
                dst.Add(ref IgnoreRotationX);
                dst.Add(ref IgnoreRotationY);
                dst.Add(ref IgnoreRotationZ);
                dst.Add(ref CameraZOffset);
                dst.Add(ref FadeOutDuration);
                dst.Add(ref IsParabolic);
                dst.Add(ref EndHeigtSameAsStartHeigt);
                dst.Add(ref ParabolaHeight);
                // LookAtTarget is written last, after ParabolaHeight, not where it is declared.
                // The stream layout follows this call order.
                dst.Add(ref LookAtTarget);


                return true;
            }
        }


        /// <summary>
        /// Resource record for an attached effect object: the prefab, the anchor it sits on, local
        /// transform, speed and fading.
        /// </summary>
        [Guid("74A53F14-2FE2-407A-966E-8273B91202D9")]
        public class FxObjectResData : ResourceData, IFxObjectResData
        {
            #region IFxObjectResData Members
            ushort IFxObjectResData.PrefabId { get { return PrefabId; } }
            /// <summary>
            /// The anchor is kept as a raw int field and only cast to AnchorType when read through
            /// the interface.
            /// </summary>
            AnchorType IFxObjectResData.Anchor { get { return (AnchorType)Anchor; } }
            FxLookDirection IFxObjectResData.LookDirection { get { return LookDirection; } }
            bool IFxObjectResData.FollowAnchor { get { return FollowAnchor; } }
            bool IFxObjectResData.IgnoreRotationX { get { return IgnoreRotationX; } }
            bool IFxObjectResData.IgnoreRotationY { get { return IgnoreRotationY; } }
            bool IFxObjectResData.IgnoreRotationZ { get { return IgnoreRotationZ; } }
            Vector3 IFxObjectResData.LocalPosition { get { return LocalPosition; } }
            Vector3 IFxObjectResData.LocalRotation { get { return LocalRotation; } }
            Vector3 IFxObjectResData.LocalScale { get { return LocalScale; } }
            float IFxObjectResData.SpeedMultiplier { get { return SpeedMultiplier; } }
            float IFxObjectResData.CameraZOffset { get { return CameraZOffset; } }
            float IFxObjectResData.FadeOutDuration { get { return FadeOutDuration; } }
            #endregion // IFxObjectResData Members

            public ushort PrefabId;
            public int Anchor;
            public FxLookDirection LookDirection;
            public bool FollowAnchor;
            public bool IgnoreRotationX;
            public bool IgnoreRotationY;
            public bool IgnoreRotationZ;
            public Vector3 LocalPosition;
            public Vector3 LocalRotation;
            public Vector3 LocalScale;
            public float SpeedMultiplier;
            public float CameraZOffset;
            public float FadeOutDuration;
            #region .ctor

            public FxObjectResData(IBinarySerializer src)
                : base(src)
            {
            }
            #endregion // .ctor

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);

                dst.Add(ref PrefabId);
                dst.Add(ref Anchor);
                // The look direction is stored as a single byte through a temporary, then copied
                // back so that a read takes effect.
                byte lookDirection = (byte)LookDirection;
                dst.Add(ref lookDirection);
                LookDirection = (FxLookDirection)lookDirection;
                dst.Add(ref FollowAnchor);
                dst.Add(ref IgnoreRotationX);
                dst.Add(ref IgnoreRotationY);
                dst.Add(ref IgnoreRotationZ);
                dst.Add(ref LocalPosition.x);
                dst.Add(ref LocalPosition.y);
                dst.Add(ref LocalPosition.z);
                dst.Add(ref LocalRotation.x);
                dst.Add(ref LocalRotation.y);
                dst.Add(ref LocalRotation.z);
                dst.Add(ref LocalScale.x);
                dst.Add(ref LocalScale.y);
                dst.Add(ref LocalScale.z);
                dst.Add(ref SpeedMultiplier);
                dst.Add(ref CameraZOffset);
                dst.Add(ref FadeOutDuration);

                return true;
            }
        }

        /// <summary>
        /// Joystick settings record. It has only a parameterless constructor, so its fields are
        /// filled through Serialize or by direct assignment.
        /// </summary>
        [IgnoreResourceData]
        public class JoystickResData : ResourceData, IJoystickResData
        {
            public bool IsAutoTarget;
            public float Sensitivity;

            #region IJoystickResData Members
            bool IJoystickResData.IsAutoTarget { get { return IsAutoTarget; } }
            float IJoystickResData.Sensitivity { get { return Sensitivity; } }
            #endregion // IJoystickResData Members

            public JoystickResData()
            {
            }

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref IsAutoTarget);
                dst.Add(ref Sensitivity);

                return true;
            }
        }

        /// <summary>
        /// Geometry part of a target selector. Apart from the area type and the wall flag, every
        /// size, range, angle and offset is a ResourceID rather than a number.
        /// </summary>
        [IgnoreResourceData]
        protected class TargetSelectorGeomResData : ResourceData, ITargetSelectorGeomResData
        {
            public AreaOfEffectType AreaOfEffectType;
            public ResourceID AreaOfTargetRadius;
            public ResourceID AttackRange;
            public ResourceID  MainAxisSize;
            public ResourceID  SecondaryAxisSize;
            public ResourceID SectorAngle;
            public ResourceID  RadialOffset;
            public bool WallRotateBy90;

            #region ITargetSelectorGeomResData Members
            AreaOfEffectType ITargetSelectorGeomResData.AreaOfEffectType { get { return this.AreaOfEffectType; } }
            ResourceID ITargetSelectorGeomResData.AreaOfTargetRadius { get { return AreaOfTargetRadius; } }
            ResourceID ITargetSelectorGeomResData.AttackRange { get { return AttackRange; } }
            ResourceID ITargetSelectorGeomResData.MainAxisSize { get { return MainAxisSize; } }
            ResourceID ITargetSelectorGeomResData.SecondaryAxisSize { get { return SecondaryAxisSize; } }
            ResourceID ITargetSelectorGeomResData.SectorAngle { get { return SectorAngle; } }
            ResourceID ITargetSelectorGeomResData.RadialOffset { get { return RadialOffset; } }
            bool ITargetSelectorGeomResData.WallRotateBy90 { get { return WallRotateBy90; } }
            #endregion // ITargetSelectorGeomResData Members

            public TargetSelectorGeomResData()
            {
            }

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                // The area type is written as an int and copied back, the same enum round-trip
                // used throughout these records.
                int v = (int)AreaOfEffectType;
                dst.Add(ref v);
                AreaOfEffectType = (AreaOfEffectType)v;
                dst.Add(ref AreaOfTargetRadius);
                dst.Add(ref AttackRange);
                dst.Add(ref MainAxisSize);
                dst.Add(ref SecondaryAxisSize);
                dst.Add(ref SectorAngle);
                dst.Add(ref RadialOffset);
                dst.Add(ref WallRotateBy90);

                return true;
            }
        }

        /// <summary>
        /// UI part of a target selector: the prefab ids for the joystick icon, area marker and
        /// selector, plus the rotation speed and the mini-joystick option.
        /// </summary>
        [IgnoreResourceData]
        protected class TargetSelectorUIResData : ResourceData, ITargetSelectorUIResData
        {
            public ushort JoysticIconPrefabId;
            public ushort AreaOfTargetPrefabId;
            public ushort SelectorPrefabId;
            public ResourceID CircleAOERotationSpeed;
            public bool UseMiniJoystick;

            #region ITargetSelectorUIResData Members
            ushort ITargetSelectorUIResData.JoystickIconPrefabId { get { return JoysticIconPrefabId; } }
            ushort ITargetSelectorUIResData.AreaOfTargetPrefabId { get { return AreaOfTargetPrefabId; } }
            ushort ITargetSelectorUIResData.SelectorPrefabId { get { return SelectorPrefabId; } }
            ResourceID ITargetSelectorUIResData.CircleAOERotationSpeed { get { return CircleAOERotationSpeed; } }
            bool ITargetSelectorUIResData.UseMiniJoystick { get { return UseMiniJoystick; } }
            #endregion // ITargetSelectorUIResData Members

            public TargetSelectorUIResData()
            {
            }

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref JoysticIconPrefabId);
                dst.Add(ref AreaOfTargetPrefabId);
                dst.Add(ref SelectorPrefabId);
                dst.Add(ref CircleAOERotationSpeed);
                dst.Add(ref UseMiniJoystick);

                return true;
            }
        }

        [IgnoreResourceData]
        protected partial class TargetSelectorUnitResData : ResourceData, ITargetSelectorUnitResData
        {
            /// <summary>
            /// Unit filter part of a target selector: which classes and side can be targeted, their
            /// priority order, and the ranges and weights.
            /// </summary>
            public UnitClassValue ClassMask;
            public UnitSide Side;
            public bool Targetible;
            public UnitClassValue[] Priorities;
            public ResourceID AutoCastRange;
            public ResourceID Range;
            public ResourceID HealthWeight;
            public ResourceID RangeWeight;
            #region ITargetSelectorUnitResData Members
            ResourceID ITargetSelectorUnitResData.HealthWeight { get { return HealthWeight; } }
            ResourceID ITargetSelectorUnitResData.RangeWeight { get { return RangeWeight; } }
            UnitClassValue ITargetSelectorUnitResData.ClassMask { get { return ClassMask; } }
            UnitSide ITargetSelectorUnitResData.Side { get { return Side; } }
            bool ITargetSelectorUnitResData.Targetable { get { return Targetible; } }
            ResourceID ITargetSelectorUnitResData.AutoCastRange { get { return AutoCastRange; } }
            IEnumerable<UnitClassValue> ITargetSelectorUnitResData.Priorities { get { return Priorities; } }
            ResourceID ITargetSelectorUnitResData.Range { get { return Range; } }
            #endregion // ITargetSelectorUnitResData Members

            public TargetSelectorUnitResData()
            {
            }

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                // The class mask is cut to its low byte before it is written as an int and rebuilt
                // from that byte, so only the low 8 bits of the mask are kept.
                int c = (byte)ClassMask.Value;
                dst.Add(ref c);
                ClassMask = new UnitClassValue((UnitClassType)(byte)c);
                int side = (int)Side;
                dst.Add(ref side);
                Side = (UnitSide)side;
                dst.Add(ref Targetible);
                dst.Add(ref AutoCastRange);
                // The priorities are handled by SerializePriorities, placed between AutoCastRange
                // and Range; moving this call shifts every field after it.
                SerializePriorities(dst, ref Priorities);
                dst.Add(ref Range);
                dst.Add(ref HealthWeight);
                dst.Add(ref RangeWeight);

                return true;
            }
        }

        /// <summary>
        /// Groups the UI, geometry and unit parts of a target selector with a collision-correction
        /// flag.
        /// </summary>
        [IgnoreResourceData]
        protected class TargetSelectorResData : ResourceData, ITargetSelectorResData
        {
            #region ITargetSelectorResData Members

            ITargetSelectorUIResData ITargetSelectorResData.UIData { get { return UIData; } }
            ITargetSelectorGeomResData ITargetSelectorResData.GeomData { get { return GeomData; } }
            ITargetSelectorUnitResData ITargetSelectorResData.UnitData { get { return UnitData; } }
            bool ITargetSelectorResData.CollisionCorrection { get { return CollisionCorrection; } }
            #endregion // ITargetSelectorResData Members

            public TargetSelectorGeomResData GeomData;
            public TargetSelectorUnitResData UnitData;
            public TargetSelectorUIResData UIData;
            public bool CollisionCorrection;

            public TargetSelectorResData()
            {
            }

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                // The layout is UI, then geometry, then unit data, which is not the declaration
                // order; readers depend on this sequence.
                dst.Add(ref UIData);
                dst.Add(ref GeomData);
                dst.Add(ref UnitData);
                dst.Add(ref CollisionCorrection);

                return true;
            }
        }
    }
}
