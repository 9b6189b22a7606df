/*
 * Defines core battle building blocks inside the partial Common class. Compiled function blobs are
 * looked up by ID. Slot/signal pairs are wired across units and fire actions along their
 * connections. A family of commands is serialized field by field. Commands carry a time span and a
 * target; the serializable subtypes append their own fields after the base ones, and Init stamps
 * an id and shifts time by the root's offset before a command counts as valid. Untrusted-side
 * wrappers hold one command each, forward its data and report themselves untrusted. Unit
 * descriptions are loaded per path from blobs into shared storage with duplicate ids rejected, and
 * a few attributes and a copy-on-read blob holder complete the set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using BattleMonitor;

using DBG;

using FSL;
using FSL.Serialization;

using Ionic.Zip;


using Shared.BinarySerializer;



namespace Shared.Battle
{
    public abstract partial class Common
    {
        /// <summary>
        /// Holds one compiled function as raw bytes; FunctionSet turns those bytes into an
        /// expression on demand.
        /// </summary>
        protected class CompiledFunctionData : IDataStruct
        {
            /// <summary>
            /// Stays null until set through InternaBytes or filled by Serialize.
            /// </summary>
            private byte[] mData;

            public CompiledFunctionData()
            {
            }

            /// <summary>
            /// The byte array is passed by ref, which lets the serializer write into mData as well
            /// as read it; the method returns true unconditionally.
            /// </summary>
            public bool Serialize(IBinarySerializer dst)
            {
                dst.Add(ref mData);
                return true;
            }

            public byte[] InternaBytes
            {
                get
                {
                    return mData;
                }
                set
                {
                    mData = value;
                }
            }
        }

        /// <summary>
        /// Indexes compiled functions by position: an ID's serialized integer is the list index, so
        /// the order of the sequence given to the constructor fixes which ID maps to which
        /// function.
        /// </summary>
        protected class FunctionSet : IFunctionSet
        {
            private readonly List<CompiledFunctionData> mFunctions;

            public FunctionSet(IEnumerable<CompiledFunctionData> functions)
            {
                // Copies the sequence into a new list, so later changes to the source collection
                // do not alter the set.
                mFunctions = new List<CompiledFunctionData>(functions);
            }

            /// <summary>
            /// Looks up the bytes by ID and deserializes them with the FSL factory on every call;
            /// nothing here caches the resulting expression. An unknown ID asserts and yields null.
            /// </summary>
            IExpression IFunctionSet.GetExpression(ID<IFunctionSet> id)
            {
                var funcData = GetFunctionCompiled(id);
                if (funcData == null)
                {
                    Diagnostics.Assert(false, "Cant get compiled function {0}", id);
                    return null;
                }
                return FSL.Serialization.BaseFactory.Instance.ExprDeserialize(funcData.InternaBytes);
            }

            /// <summary>
            /// Returns the same instance rather than a copy, so every clone shares this function
            /// list.
            /// </summary>
            IFunctionSet IFunctionSet.Clone()
            {
                return this;
            }

            /// <summary>
            /// Example: with three functions, IDs serializing to 0, 1 or 2 select an entry, while
            /// -1 or 3 trip the assertion and give null.
            /// </summary>
            CompiledFunctionData GetFunctionCompiled(ID<IFunctionSet> id)
            {
                var val = id.SerializeTo();
                if (val < 0 || val >= mFunctions.Count)
                {
                    Diagnostics.Assert(false);
                    return null;
                }
                return mFunctions[val];
            }
        }

        /// <summary>
        /// Owns the slot/signal pairs of one owner object. A pair's id is its index in the list,
        /// and pairs of different units are wired together so that firing one pair runs its action
        /// and then fires every pair connected to its outgoing side.
        /// </summary>
        public class SlotSignalUnit
        {
            /// <summary>
            /// One object serves as both ends: as a Slot it receives from connected signals, and as
            /// a Signal it fires the slots connected to it.
            /// </summary>
            private class SlotSignalData : Slot, Signal
            {
                private readonly SlotSignalUnit mOwner;
                private readonly int mId;
                private readonly string mName;
                private readonly SlotAction mAction;

                /// <summary>
                /// Both lists are created lazily on the first connection and reset to null once
                /// fully disconnected. An outgoing entry on one pair is matched by an incoming
                /// entry on the other; DoConnect and DoDisconnect keep the two in step.
                /// </summary>
                private List<SlotSignalData> mOutgoingConnections;
                private List<SlotSignalData> mIncomingConnections;

                /// <summary>
                /// In one-time mode the pair fires once and then destroys itself through its owner.
                /// </summary>
                private readonly bool mOneTimeMode;
                private bool mIsValid;

                public SlotSignalData(SlotSignalUnit owner, int id, string name, SlotAction action, bool oneTimeMode)
                {
                    mOwner = owner;
                    mId = id;
                    mName = name;
                    mAction = action;
                    mOneTimeMode = oneTimeMode;
                    // A null owner, as used for the InvalidSlotSignal sentinel, makes the pair
                    // permanently invalid.
                    mIsValid = owner != null;
                }

                #region IInputSlot implementation

                public bool IsValid
                {
                    get
                    {
                        return mIsValid;
                    }
                }

                public int Id
                {
                    get
                    {
                        return mId;
                    }
                }

                public string Name
                {
                    get
                    {
                        return mName;
                    }
                }

                public SlotSignalUnit Owner
                {
                    get
                    {
                        return mOwner;
                    }
                }

                /// <summary>
                /// Fires the pair with itself as sender, so the action sees the same object as
                /// receiver and sender.
                /// </summary>
                public void Invoke()
                {
                    EntryPoint(this);
                }

                /// <summary>
                /// Called on the receiving slot, which becomes a target of the given signal.
                /// Foreign implementations, invalid pairs and pairs of the same unit are refused
                /// with false. Connecting the same pair twice stores two entries, so the slot then
                /// runs twice per firing and needs two Disconnect calls.
                /// </summary>
                public bool Connect(Signal signal)
                {
                    var slotSignalData = signal as SlotSignalData;
                    if (slotSignalData != null && slotSignalData.IsValid && IsValid)
                    {
                        Diagnostics.Assert(!Owner.Equals(slotSignalData.Owner));
                        // no patter connections
                        if (!Owner.Equals(slotSignalData.Owner))
                        {
                            DoConnect(this, slotSignalData);
                            return true;
                        }
                    }
                    return false;
                }

                /// <summary>
                /// Checks whether the given signal already feeds this slot, under the same validity
                /// and same-unit rules as Connect.
                /// </summary>
                public bool HasIncomingConnection(Signal signal)
                {
                    var slotSignalData = signal as SlotSignalData;
                    if (slotSignalData != null && slotSignalData.IsValid && IsValid)
                    {
                        Diagnostics.Assert(!Owner.Equals(slotSignalData.Owner));
                        if (!Owner.Equals(slotSignalData.Owner))
                        {
                            return HasIncomingConnection(this, slotSignalData);
                        }
                    }
                    return false;
                }

                public bool HasIncomingConnections()
                {
                    // The && binds tighter than ?:, so this reads as (valid and list exists) ?
                    // count > 0 : false.
                    return IsValid && mIncomingConnections != null ? mIncomingConnections.Count > 0 : false;
                }

                /// <summary>
                /// Mirror of HasIncomingConnection from the signal side: true when this pair fires
                /// the given slot.
                /// </summary>
                public bool HasOutgoingConnection(Slot slot)
                {
                    var slotSignalData = slot as SlotSignalData;
                    if (slotSignalData != null && slotSignalData.IsValid && IsValid)
                    {
                        Diagnostics.Assert(!Owner.Equals(slotSignalData.Owner));
                        if (!Owner.Equals(slotSignalData.Owner))
                        {
                            return HasOutgoingConnection(this, slotSignalData);
                        }
                    }
                    return false;
                }

                public bool HasOutgoingConnections()
                {
                    return IsValid && mOutgoingConnections != null ? mOutgoingConnections.Count > 0 : false;
                }

                /// <summary>
                /// Returns true whenever the pair passes the checks, even if no link between the
                /// two existed.
                /// </summary>
                public bool Disconnect(Signal signal)
                {
                    var slotSignalData = signal as SlotSignalData;
                    if (slotSignalData != null && slotSignalData.IsValid && IsValid)
                    {
                        Diagnostics.Assert(!Owner.Equals(slotSignalData.Owner));
                        if (!Owner.Equals(slotSignalData.Owner))
                        {
                            DoDisconnect(this, slotSignalData);
                            return true;
                        }
                    }
                    return false;
                }

                #endregion

                /// <summary>
                /// A null list means nothing was ever connected on that side.
                /// </summary>
                private static bool HasIncomingConnection(SlotSignalData slot, SlotSignalData signal)
                {
                    if (slot.mIncomingConnections == null)
                    {
                        return false;
                    }
                    return slot.mIncomingConnections.Contains(signal);
                }

                private static bool HasOutgoingConnection(SlotSignalData slot, SlotSignalData signal)
                {
                    if (slot.mOutgoingConnections == null)
                    {
                        return false;
                    }
                    return slot.mOutgoingConnections.Contains(signal);
                }

                /// <summary>
                /// Writes both directions of the link, the slot's incoming and the signal's
                /// outgoing, so either side can later find and undo it.
                /// </summary>
                private static void DoConnect(SlotSignalData slot, SlotSignalData signal)
                {
                    if (slot.mIncomingConnections == null)
                    {
                        slot.mIncomingConnections = new List<SlotSignalData>();
                    }
                    slot.mIncomingConnections.Add(signal);

                    if (signal.mOutgoingConnections == null)
                    {
                        signal.mOutgoingConnections = new List<SlotSignalData>();
                    }
                    signal.mOutgoingConnections.Add(slot);
                }

                /// <summary>
                /// Removes one occurrence from each side. The two removals are expected to agree,
                /// since a mismatch means the lists have drifted apart. Returns true if either side
                /// held the link.
                /// </summary>
                private static bool DoDisconnect(SlotSignalData slot, SlotSignalData signal)
                {
                    var rr1 = false;
                    var rr2 = false;
                    if (slot.mIncomingConnections != null)
                    {
                        rr1 = slot.mIncomingConnections.Remove(signal);
                    }
                    if (signal.mOutgoingConnections != null)
                    {
                        rr2 = signal.mOutgoingConnections.Remove(slot);
                    }
                    Diagnostics.Assert(rr1 == rr2);
                    return rr1 || rr2;
                }

                /// <summary>
                /// Pops links from the end of the list. Each DoDisconnect removes one entry, so the
                /// loop ends once the list is empty, and the list is then dropped to null. Invalid
                /// pairs are left alone and report false.
                /// </summary>
                public bool DisconnectIncommings()
                {
                    if (mIsValid)
                    {
                        while (mIncomingConnections != null && mIncomingConnections.Count > 0)
                        {
                            var rr = DoDisconnect(this, mIncomingConnections[mIncomingConnections.Count - 1]);
                            Diagnostics.Assert(rr);
                        }
                        mIncomingConnections = null;
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// Same as DisconnectIncommings, but here this pair is the signal, so each link is
                /// removed as DoDisconnect(targetSlot, this).
                /// </summary>
                public bool DisconnectOutgoings()
                {
                    if (mIsValid)
                    {
                        while (mOutgoingConnections != null && mOutgoingConnections.Count > 0)
                        {
                            var rr = DoDisconnect(mOutgoingConnections[mOutgoingConnections.Count - 1], this);
                            Diagnostics.Assert(rr);
                        }
                        mOutgoingConnections = null;
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// Firing order matters. A one-time pair first drops its incoming links so it can't
                /// be fired again. It then runs its action and forwards to its targets. Only then
                /// does it drop its outgoing links and ask the owner to destroy it.
                /// </summary>
                private void EntryPoint(Signal sender)
                {
                    if (mIsValid)
                    {
                        if (mOneTimeMode)
                        {
                            DisconnectIncommings();
                        }
                        if (mAction != null)
                        {
                            mAction.Invoke(this, sender);
                        }
                        // now process outgoing connections
                        if (mOutgoingConnections != null)
                        {
                            // Iterates a snapshot, so actions that connect or disconnect during
                            // propagation don't change the list being walked.
                            var outgoings = mOutgoingConnections.ToArray();
                            for (int i = 0, cnt = outgoings.Length; i < cnt; ++i)
                            {
                                outgoings[i].EntryPoint(this);
                            }
                        }
                        // oneTimeMode and connections has been processed
                        if (mOneTimeMode)
                        {
                            DisconnectOutgoings();
                            // Goes through the owner so the active-pair counter drops together
                            // with the invalidation.
                            mOwner.DestroySlotSignalPair(mId);
                        }
                    }
                }

                /// <summary>
                /// Disconnects both sides first, which does nothing once the pair is invalid, then
                /// invalidates it. Returns true only on the first call, so the owner's active count
                /// drops once per pair.
                /// </summary>
                public bool Destroy()
                {
                    DisconnectIncommings();
                    DisconnectOutgoings();
                    if (mIsValid)
                    {
                        mIsValid = false;
                        return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Number of pairs still valid: creating a pair adds one and each successful destroy
            /// subtracts one.
            /// </summary>
            private int mAcitveSlotSingals;
            private readonly ISSUnitOwner mOwner;
            /// <summary>
            /// Destroyed pairs stay in the list as invalid entries, so ids are never reused and the
            /// list only grows.
            /// </summary>
            private readonly List<SlotSignalData> mSlotSignals = new List<SlotSignalData>(4);

            public SlotSignalUnit(ISSUnitOwner owner)
            {
                mOwner = owner;
            }

            /// <summary>
            /// Shared, ownerless sentinel returned by FindSlot and FindSignal instead of null.
            /// Being invalid, any connect or query made through it returns false.
            /// </summary>
            private static readonly SlotSignalData InvalidSlotSignal = new SlotSignalData(null, 0, "INVALID", null, false);

            #region Input interface

            public int ActiveSlotSignalsNumber
            {
                get
                {
                    return mAcitveSlotSingals;
                }
            }

            public ISSUnitOwner Owner
            {
                get
                {
                    return mOwner;
                }
            }

            /// <summary>
            /// The new pair's id equals the list count before adding. Example: with pairs 0 and 1
            /// present, even if destroyed, the next call returns 2 and raises the active count by
            /// one.
            /// </summary>
            public int CreateSlotSignalPair(string name, SlotAction action, bool oneTimeMode)
            {
                mSlotSignals.Add(new SlotSignalData(this, mSlotSignals.Count, name, action, oneTimeMode));
                ++mAcitveSlotSingals;
                return mSlotSignals.Count - 1;
            }

            /// <summary>
            /// Out-of-range ids and already destroyed pairs assert and return false without
            /// touching the counter.
            /// </summary>
            public bool DestroySlotSignalPair(int id)
            {
                Diagnostics.Assert(id >= 0 && id < mSlotSignals.Count);
                if (id >= 0 && id < mSlotSignals.Count)
                {
                    Diagnostics.Assert(mSlotSignals[id].IsValid);
                    if (mSlotSignals[id].Destroy())
                    {
                        mAcitveSlotSingals--;
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// An id that is out of range or names a destroyed pair yields the invalid sentinel,
            /// never null.
            /// </summary>
            public Slot FindSlot(int id)
            {
                Diagnostics.Assert(id >= 0 && id < mSlotSignals.Count);
                if (id >= 0 && id < mSlotSignals.Count)
                {
                    Diagnostics.Assert(mSlotSignals[id].IsValid);
                    if (mSlotSignals[id].IsValid)
                    {
                        return mSlotSignals[id];
                    }
                }
                return InvalidSlotSignal;
            }

            /// <summary>
            /// Same lookup as FindSlot, exposed through the Signal view of the pair.
            /// </summary>
            public Signal FindSignal(int id)
            {
                Diagnostics.Assert(id >= 0 && id < mSlotSignals.Count);
                if (id >= 0 && id < mSlotSignals.Count)
                {
                    Diagnostics.Assert(mSlotSignals[id].IsValid);
                    if (mSlotSignals[id].IsValid)
                    {
                        return mSlotSignals[id];
                    }
                }
                return InvalidSlotSignal;
            }

            /// <summary>
            /// Linear scan returning the lowest valid id with that name; destroyed pairs are
            /// skipped and -1 means no match.
            /// </summary>
            public int FindSlotSignalID(string slotSignalName)
            {
                for (int i = 0; i < mSlotSignals.Count; ++i)
                {
                    if (mSlotSignals[i].IsValid && mSlotSignals[i].Name == slotSignalName)
                    {
                        return i;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Cuts only this unit's outgoing links; links from other units into its slots stay in
            /// place.
            /// </summary>
            public void DisconnectOutgoings()
            {
                for (int i = 0; i < mSlotSignals.Count; ++i)
                {
                    if (mSlotSignals[i].IsValid)
                    {
                        mSlotSignals[i].DisconnectOutgoings();
                    }
                }
            }

            /// <summary>
            /// True as soon as any valid pair has an incoming link.
            /// </summary>
            public bool HasIncomingConnections()
            {
                for (int i = 0; i < mSlotSignals.Count; ++i)
                {
                    if (mSlotSignals[i].IsValid && mSlotSignals[i].HasIncomingConnections())
                    {
                        return true;
                    }
                }
                return false;
            }

            public bool HasOutgoingConnections()
            {
                for (int i = 0; i < mSlotSignals.Count; ++i)
                {
                    if (mSlotSignals[i].IsValid && mSlotSignals[i].HasOutgoingConnections())
                    {
                        return true;
                    }
                }
                return false;
            }

            #endregion

            /// <summary>
            /// Emitting side of a pair, handed to slots that want to connect to it.
            /// </summary>
            public interface Signal
            {
                bool IsValid
                {
                    get;
                }

                string Name
                {
                    get;
                }

                SlotSignalUnit Owner
                {
                    get;
                }

                bool HasOutgoingConnection(Slot slot);
            }

            /// <summary>
            /// Receiving side of a pair; Connect, Disconnect and the query are called on the slot
            /// with the signal as argument.
            /// </summary>
            public interface Slot
            {
                bool IsValid
                {
                    get;
                }

                int Id
                {
                    get;
                }

                string Name
                {
                    get;
                }

                SlotSignalUnit Owner
                {
                    get;
                }

                void Invoke();

                bool Connect(Signal signal);

                bool Disconnect(Signal signal);

                bool HasIncomingConnection(Signal signal);
            }

            /// <summary>
            /// receiver is the pair being fired; sender is the pair that fired it, or the receiver
            /// itself when firing started through Invoke.
            /// </summary>
            public delegate void SlotAction(Slot receiver, Signal sender);
        }

        /// <summary>
        /// Base for commands: carries a time span and a target entity and gets its id from Init.
        /// Serialize writes only the time and the target; the id and type are not written, and the
        /// type comes from the subclass constructor.
        /// </summary>
        protected abstract class Command : IDataStruct, ICommand
        {
            public enum CommandType
            {
                Invalid,
                Move,
                Cast,
                CancelAbility,
                ActiveHero,
                CheatCommand,
                UpdateAggroData,
                Ping,
            }

            private ID<ICommand> mCommandId;
            private readonly CommandType mType;
            private TimeSpan mTime;
            private ID<IEntity> mTarget;

            /// <summary>
            /// Used by the subclasses' parameterless constructors, which CommandWrapper reaches
            /// through new T().
            /// </summary>
            protected Command(CommandType type)
                : this(type, TimeSpan.ZeroFromZero, ID<IEntity>.Invalid)
            {
            }

            protected Command(CommandType type, TimeSpan timeSpan, ID<IEntity> target)
            {
                mCommandId = ID<ICommand>.Invalid;
                mType = type;
                mTime = timeSpan;
                mTarget = target;
            }

            #region IDataStruct implementation

            /// <summary>
            /// Subclasses call this first and then append their own fields, so the field order here
            /// and in each override is the wire order and must match on both ends.
            /// </summary>
            public virtual bool Serialize(IBinarySerializer dst)
            {
                dst.Add(ref mTime);
                dst.Add<IEntity>(ref mTarget);
                return true;
            }

            #endregion

            #region ICommand implementation

            /// <summary>
            /// A command counts as valid only after Init has assigned it an id.
            /// </summary>
            public virtual bool IsValid
            {
                get
                {
                    return mCommandId.IsValid;
                }
            }

            public virtual bool IsTrusted
            {
                get
                {
                    Diagnostics.Assert(false);
                    return false;
                }
            }

            public ID<IEntity> Target
            {
                get
                {
                    return mTarget;
                }
            }

            public TimeSpan Period
            {
                get
                {
                    return mTime;
                }
            }

            // returns null if failed
            public TCommand GetCore<TCommand>() where TCommand : class, ICommand
            {
                return this as TCommand;
            }

            /// <summary>
            /// Expected to run once per command: it asserts the id is still unset, takes a new id
            /// from the root's source, and moves the time span by the negated root offset, so an
            /// offset of 3 becomes a shift of -3.
            /// </summary>
            public void Init(ICommandRoot root)
            {
                Diagnostics.Assert(mCommandId == ID<ICommand>.Invalid);
                mCommandId = new ID<ICommand>(root.IDSource);
                ShiftTime(-root.Offset);
            }

            /// <summary>
            /// Asserts that the span's end is not negative before moving it by dTime.
            /// </summary>
            public void ShiftTime(DeltaTime dTime)
            {
                Diagnostics.Assert(mTime.End >= Time.Zero);
                mTime += dTime;
            }

            #endregion

            public ID<ICommand> Id 
            { 
                get 
                { 
                    return mCommandId; 
                } 
            }

            public CommandType Type 
            { 
                get 
                { 
                    return mType; 
                } 
            }

            /// <summary>
            /// Reports the runtime type name, so a concrete subclass shows its own name rather than
            /// Command.
            /// </summary>
            public override string ToString()
            {
                return GetType().ToString();
            }
        }

        /// <summary>
        /// Movement command holding a displacement vector in addition to the base time and target.
        /// </summary>
        protected class MoveToCommand : Command
        {
            private Geom2d.Vector mDelta;

            public MoveToCommand()
                : base(CommandType.Move)
            {
                mDelta = Geom2d.Vector.Zero;
            }

            public MoveToCommand(ID<IEntity> target, TimeSpan timeSpan, Geom2d.Vector delta)
                : base(CommandType.Move, timeSpan, target)
            {
                mDelta = delta;
            }

            public Geom2d.Vector Delta
            {
                get
                {
                    return mDelta;
                }
            }

            #region IDataStruct implementation

            /// <summary>
            /// Writes the delta after the base time and target.
            /// </summary>
            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref mDelta);
                return true;
            }

            #endregion
        }

        /// <summary>
        /// Command naming a hero slot index for a player role; the single time value is wrapped
        /// into a TimeSpan.
        /// </summary>
        protected class SetActiveHeroCommand : Command
        {
            private int mSlotIdx;
            private BattleTopology.PlayerRole mSourcePlayerRole;

            public SetActiveHeroCommand()
                : base(CommandType.ActiveHero)
            {
            }

            public SetActiveHeroCommand(ID<IEntity> target, Time time, int idx, BattleTopology.PlayerRole playerRole)
                : base(CommandType.ActiveHero, new TimeSpan(time), target)
            {
                mSlotIdx = idx;
                mSourcePlayerRole = playerRole;
            }

            #region IDataStruct implementation

            /// <summary>
            /// Wire order is the base fields, then the slot index, then the player role.
            /// </summary>
            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref mSlotIdx);
                dst.Add(ref mSourcePlayerRole);
                return true;
            }

            #endregion

            public int SlotID
            {
                get
                {
                    return mSlotIdx;
                }
            }

            public BattleTopology.PlayerRole SourcePlayerRole
            {
                get
                {
                    return mSourcePlayerRole;
                }
            }
        }

        /// <summary>
        /// Carries a cheat command line along with its source role, caster and a sequence number.
        /// </summary>
        protected class CheatCommand : Command
        {
            private string mCommandLine;
            private BattleTopology.PlayerRole mSourcePlayerRole;
            private ID<IEntity> mCasterId;
            private int mSequenceId;

            public CheatCommand()
                : base(CommandType.CheatCommand)
            {
            }

            public CheatCommand(ID<IEntity> target, Time time, BattleTopology.PlayerRole playerRole, ID<IEntity> casterId, string commandLine, int sequenceId)
                : base(CommandType.CheatCommand, new TimeSpan(time), target)
            {
                mCommandLine = commandLine;
                mSourcePlayerRole = playerRole;
                mCasterId = casterId;
                mSequenceId = sequenceId;
            }

            #region IDataStruct implementation

            /// <summary>
            /// Wire order differs from the constructor's argument order: role, command line,
            /// caster, then sequence id. Readers and writers must keep this order.
            /// </summary>
            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                dst.Add(ref mSourcePlayerRole);
                dst.Add(ref mCommandLine);
                dst.Add(ref mCasterId);
                dst.Add(ref mSequenceId);
                return true;
            }

            #endregion

            public string CommandLine
            {
                get
                {
                    return mCommandLine;
                }
            }

            public BattleTopology.PlayerRole SourcePlayerRole
            {
                get
                {
                    return mSourcePlayerRole;
                }
            }

            public ID<IEntity> CasterId
            {
                get
                {
                    return mCasterId;
                }
            }

            public int SequenceId
            {
                get
                {
                    return mSequenceId;
                }
            }
        }

        /// <summary>
        /// Request to cast the ability in a given slot. The caster is passed as both the base
        /// target and mCasterId, and both are serialized.
        /// </summary>
        protected class TryCastAbilityCommand : Command
        {
            protected AbilitySlotType mSlotType;
            protected int mSlotTypeId;
            protected UniversalTarget mAbilityTarget;
            protected ID<IEntity> mCasterId;
            /// <summary>
            /// Starts at -1 for commands built empty; Serialize can overwrite it through the ref.
            /// </summary>
            protected int mAbilityId = -1;
           
            public TryCastAbilityCommand()
                : base(CommandType.Cast)
            {
            }

            public TryCastAbilityCommand(ID<IEntity> caster, Time time, AbilitySlotType slotType, int slotTypeId, UniversalTarget abilityTarget, int abilityId)
                : base(CommandType.Cast, new TimeSpan(time), caster)
            {
                mSlotType = slotType;
                mSlotTypeId = slotTypeId;
                mAbilityTarget = abilityTarget;
                mCasterId = caster;
                mAbilityId = abilityId;
            }

            #region IDataStruct implementation

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                // The enum travels as a single byte through a temporary and is then assigned back
                // from it, so whatever Add leaves in the byte becomes the field value.
                byte tmp = (byte)mSlotType;
                dst.Add(ref tmp);
                mSlotType = (AbilitySlotType)tmp;
                dst.Add(ref mSlotTypeId);
                // The target serializes itself between the slot id and the caster id.
                mAbilityTarget.Serialize(dst);
                dst.Add(ref mCasterId);
                dst.Add(ref mAbilityId);
                
                return true;
            }

            #endregion

            public ID<IEntity> Caster
            {
                get
                {
                    return mCasterId;
                }
            }

            public AbilitySlotType SlotType
            {
                get
                {
                    return mSlotType;
                }
            }

            public int SlotTypeId
            {
                get
                {
                    return mSlotTypeId;
                }
            }

            public UniversalTarget AbilityTarget
            {
                get
                {
                    return mAbilityTarget;
                }
            }

            public int AbilityId
            {
                get
                {
                    return mAbilityId;
                }
            }
        }

        /// <summary>
        /// Request to cancel the ability in a slot; as with casting, the caster also fills the base
        /// target.
        /// </summary>
        protected class TryCancelAbilityCommand : Command
        {
            protected AbilitySlotType mSlotType;
            protected int mSlotTypeId;
            protected ID<IEntity> mCasterId;

            public TryCancelAbilityCommand()
                : base(CommandType.CancelAbility)
            {
            }

            public TryCancelAbilityCommand(ID<IEntity> caster, Time time, AbilitySlotType slotType, int slotTypeId)
                : base(CommandType.CancelAbility, new TimeSpan(time), caster)
            {
                mSlotType = slotType;
                mSlotTypeId = slotTypeId;
                mCasterId = caster;
            }

            #region IDataStruct implementation

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);
                // Same single-byte round trip for the slot type as in TryCastAbilityCommand.
                byte tmp = (byte)mSlotType;
                dst.Add(ref tmp);
                mSlotType = (AbilitySlotType)tmp;
                dst.Add(ref mSlotTypeId);
                dst.Add(ref mCasterId);

                return true;
            }

            #endregion

            public ID<IEntity> Caster
            {
                get
                {
                    return mCasterId;
                }
            }

            public AbilitySlotType SlotType
            {
                get
                {
                    return mSlotType;
                }
            }

            public int SlotTypeId
            {
                get
                {
                    return mSlotTypeId;
                }
            }
        }

        /// <summary>
        /// Carries a ping notification; the Ping wrapper passes its caster as the base target.
        /// </summary>
        protected class PingCommand : Command
        {
            public PingCommand()
                : base(CommandType.Ping)
            {
            }

            public PingCommand(ID<IEntity> target, TimeSpan timeSpan, PingNotification notify)
                : base(CommandType.Ping, timeSpan, target)
            {
                Notification = notify;
            }

            public PingNotification Notification
            {
                get;
                private set;
            }

            #region IDataStruct implementation

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);

                // The notification is sent as one byte and restored from that byte after Add.
                var rawVal = (byte)Notification;
                dst.Add(ref rawVal);
                Notification = (PingNotification)rawVal;
                return true;
            }

            #endregion
        }

        /// <summary>
        /// Groups wrappers that mark commands as coming from the untrusted side.
        /// </summary>
        protected static class UntrustedSideCommands
        {
            /// <summary>
            /// Wraps one Command, forwards its data and id handling to it, and reports IsTrusted as
            /// false. The new() constraint lets the parameterless constructor create an empty
            /// command of type T.
            /// </summary>
            public abstract class CommandWrapper<T> : IDataStruct, ICommand, IUntrustedSideCommand
                where T : Command, new()
            {
                protected T mCommand;

                public CommandWrapper()
                {
                    mCommand = new T();
                }

                public CommandWrapper(T src)
                {
                    mCommand = src;
                }

                #region ICommand implementation

                public bool IsValid
                { 
                    get 
                    { 
                        // False both when no command is wrapped and when the wrapped command has
                        // not been through Init.
                        return mCommand != null && mCommand.IsValid; 
                    } 
                }

                public bool IsTrusted
                {
                    get
                    {
                        return false;
                    }
                }

                public Command.CommandType Type
                {
                    get
                    {
                        // A null command reports Invalid here, an invalid target and an empty
                        // period below, instead of throwing.
                        return mCommand != null ? mCommand.Type : Command.CommandType.Invalid;
                    }
                }

                public ID<IEntity> Target
                {
                    get
                    {
                        return mCommand != null ? mCommand.Target : ID<IEntity>.Invalid;
                    }
                }

                public TimeSpan Period
                {
                    get
                    {
                        return mCommand != null ? mCommand.Period : TimeSpan.Empty;
                    }
                }

                public TCommand GetCore<TCommand>() where TCommand : class, ICommand
                {
                    // Casts the wrapped command, not the wrapper. GetCore<CheatCommand>() on a
                    // Cheat wrapper returns its CheatCommand, and a mismatched type gives null.
                    return mCommand as TCommand;
                }

                public void Init(ICommandRoot root)
                {
                    if (mCommand != null)
                    {
                        mCommand.Init(root);
                    }
                }

                public void ShiftTime(DeltaTime dTime)
                {
                    if (mCommand != null)
                    {
                        mCommand.ShiftTime(dTime);
                    }
                }

                #endregion

                #region IDataStruct implementation

                /// <summary>
                /// Delegates straight to the wrapped command, so the wrapper adds no bytes of its
                /// own.
                /// </summary>
                public bool Serialize(IBinarySerializer dst)
                {
                    return mCommand.Serialize(dst);
                }

                #endregion

                /// <summary>
                /// Hook for applying the command to a world with a time offset; the return value
                /// reports success.
                /// </summary>
                public abstract bool Apply(IWorld world, DeltaTime offset);
            }

            public class MoveTo : CommandWrapper<Battle.Common.MoveToCommand>
            {
                public MoveTo()
                {
                }

                public MoveTo(ID<IEntity> target, TimeSpan timeSpan, Geom2d.Vector delta)
                    : base(new Battle.Common.MoveToCommand(target, timeSpan, delta))
                {
                }

                public override bool Apply(IWorld world, DeltaTime offset)
                {
                    DBG.Diagnostics.Assert(false, "Not implemented");
                    return false;
                }
            }

            public class SetActiveHero : CommandWrapper<SetActiveHeroCommand>
            {
                public SetActiveHero()
                {
                }

                public SetActiveHero(ID<IEntity> target, Time time, int slotID, BattleTopology.PlayerRole role)
                    : base(new SetActiveHeroCommand(target, time, slotID, role))
                {
                }

                /// <summary>
                /// Returns true without touching the world.
                /// </summary>
                public override bool Apply(IWorld world, DeltaTime offset)
                {
                    return true;
                }
            }

            public class Cheat : CommandWrapper<CheatCommand>
            {
                public Cheat()
                {
                }

                public Cheat(ID<IEntity> target, Time time, BattleTopology.PlayerRole role, ID<IEntity> casterId, string command, int sequenceId)
                    : base(new CheatCommand(target, time, role, casterId, command, sequenceId))
                {
                }

                public override bool Apply(IWorld world, DeltaTime offset)
                {
                    return true;
                }
            }

            public class TryCastAbility : CommandWrapper<TryCastAbilityCommand>
            {
                public TryCastAbility()
                {
                }

                public TryCastAbility(ID<IEntity> caster, Time time, AbilitySlotType slotType, int slotTypeId, UniversalTarget abilityTarget, int abilityId)
                    : base(new TryCastAbilityCommand(caster, time, slotType, slotTypeId, abilityTarget, abilityId))
                {
                }

                public override bool Apply(IWorld world, DeltaTime offset)
                {
                    return true;
                }
            }

            public class TryCancelAbility : CommandWrapper<TryCancelAbilityCommand>
            {
                public TryCancelAbility()
                {
                }

                public TryCancelAbility(ID<IEntity> caster, Time time, AbilitySlotType slotType, int slotTypeId)
                    : base(new TryCancelAbilityCommand(caster, time, slotType, slotTypeId))
                {
                }

                public override bool Apply(IWorld world, DeltaTime offset)
                {
                    return true;
                }
            }

            public class Ping : CommandWrapper<PingCommand>
            {
                public Ping()
                {
                }

                /// <summary>
                /// The caster becomes the ping's base target and the single time becomes a
                /// TimeSpan.
                /// </summary>
                public Ping(ID<IEntity> caster, Time time, PingNotification notify)
                    : base(new PingCommand(caster, new TimeSpan(time), notify))
                {
                }

                public override bool Apply(IWorld world, DeltaTime offset)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Groups aggro inputs for one unit: attack range, visible units, candidate targets and the
        /// current target.
        /// </summary>
        protected class UpdateAggroDataCommand : Command
        {
            float attackRange;
            IEnumerable<ID<IEntity>> visibleUnits;
            IEnumerable<ID<IEntity>> possibleTargets;
            ID<IEntity> currentTarget;

            public UpdateAggroDataCommand()
                : base(CommandType.UpdateAggroData)
            {
            }

            public UpdateAggroDataCommand(ID<IEntity> target, Time time, float attackRange, IEnumerable<ID<IEntity>> visibleUnits, IEnumerable<ID<IEntity>> possibleTargets, ID<IEntity> currentTarget)
                : base(CommandType.UpdateAggroData, new TimeSpan(time), target)
            {
                this.attackRange = attackRange;
                // Stores the sequences as given, so a lazily evaluated sequence is evaluated again
                // each time it is enumerated.
                this.visibleUnits = visibleUnits;
                this.possibleTargets = possibleTargets;
                this.currentTarget = currentTarget;
            }

            public float AttackRange
            {
                get
                {
                    return attackRange;
                }
            }

            public IEnumerable<ID<IEntity>> VisibleUnits
            {
                get
                {
                    return visibleUnits;
                }
            }

            public IEnumerable<ID<IEntity>> PossibleTargets
            {
                get
                {
                    return possibleTargets;
                }
            }

            public ID<IEntity> CurrentTarget
            {
                get
                {
                    return currentTarget;
                }
            }

            public override bool Serialize(IBinarySerializer dst)
            {
                throw new NotSupportedException("UpdateAggroData is trusted only command. It should not be serialized under any circumstances");
            }
        }

        public sealed partial class Descriptions : IDescriptions
        {
            /// <summary>
            /// Keeps unit descriptions together with the path they were loaded from, so a path's
            /// descriptions can be unloaded by path.
            /// </summary>
            private readonly DescriptionsByPath<UnitDescription> mStorage;

            public Descriptions()
            {
                mStorage = new DescriptionsByPath<UnitDescription>();
                // ReadOnlyDictionary wraps the dictionary instance it is given without copying, so
                // later changes to that instance show through this view.
                UnitDescriptions = new System.Collections.ObjectModel.ReadOnlyDictionary<short, UnitDescription>(mStorage.UnitDescriptions);
            }

            public System.Collections.ObjectModel.ReadOnlyDictionary<short, UnitDescription> UnitDescriptions
            {
                get;
                private set;
            }

            public UnitDescription GetUnitDescription(short descriptionId)
            {
                return mStorage.GetUnitDescription(descriptionId);
            }
            
            public void UnloadDescriptions(string descriptionPath)
            {
                UnLoadDescriptions(descriptionPath);
            }

            /// <summary>
            /// Registers the path before parsing, so it stays registered even when the blob fails
            /// to deserialize and false is returned. A unit id already in storage is logged and
            /// skipped, so the first load wins. Example: ids 3, 5, 3 add 3 and 5 and log the second
            /// 3. The result is true once the blob parses, even if units were skipped.
            /// </summary>
            public bool SetDescriptionsData(string descriptionsPath, byte[] bytes)
            {
                Diagnostics.Assert(bytes != null, "Set Description blob, bytes are null for path \"{0}\"", descriptionsPath);
                mStorage.AddNewPathIfNeeded(descriptionsPath);

                var blobData = new CommonDataConstructor<UnitDescriptionsContainer>(bytes, false);
                if (!blobData.IsInited || blobData.Data.Units == null)
                {
                    Log.e("Can't deserialize unit blob data.");
                    return false;
                }

                for (int i = 0, cnt = blobData.Data.Units.Length; i < cnt; ++i)
                {
                    var ud = blobData.Data.Units[i];
                    if (mStorage.ContainsDescription(ud.DescriptionId))
                    {
                        Log.e("Dublicated unit id detected: \"{0}\", skip it", ud.DescriptionId);
                    }
                    else
                    {
                        mStorage.AddNewUnitDescription(descriptionsPath, ud.DescriptionId, new UnitDescription(ud));
                    }
                }
                return true;
            }

            public void UnloadAllDescriptions()
            {
                mStorage.UnloadAllDescriptions();
            }

            public void UnLoadDescriptions(string dataPath)
            {
                mStorage.UnLoadDescriptions(dataPath);
            }

            public bool ContainsDescriptions(string path)
            {
                return mStorage.ContainsDescriptions(path);
            }

            public void AddDescriptions(string descriptionsPath, IDictionary<short, UnitDescription> newDescriptions, bool forceReload)
            {
                mStorage.AddDescriptions(descriptionsPath, newDescriptions, forceReload);
            }
        }

        #region AdditionalInfo attributes

        /// <summary>
        /// Restricted to classes; carries a display name and a description.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public class NameDescriptionAttribute : AdditionalInfoAttribute
        {
            public NameDescriptionAttribute(string name, string desctiption)
            {
                Name = name;
                Description = desctiption;
            }

            public string Name 
            { 
                get; 
                private set; 
            }

            public string Description 
            { 
                get; 
                private set; 
            }
        }

        #endregion

        /// <summary>
        /// Marks a field with the name of a use case.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field)]
        public class UseCaseFieldAttribute : Attribute
        {
            public UseCaseFieldAttribute(string useCaseName)
            {
                UseCaseName = useCaseName;
            }

            public string UseCaseName
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Holds a blob and hands out copies. It is invalid until a non-null array is passed to
        /// Init, and after that it stays valid.
        /// </summary>
        public class BlobDataProvider
        {
            private byte[] mBlobData = new byte[]{};
            private bool mIsValid;

            /// <summary>
            /// A null argument is ignored, keeping the previous data and validity.
            /// </summary>
            protected void Init(byte[] blobData)
            {
                if (blobData != null)
                {
                    mIsValid = true;
                    mBlobData = blobData;
                }
            }

            public bool IsValid
            {
                get
                {
                    return mIsValid;
                }

            }

            /// <summary>
            /// Returns a fresh copy on every call, so callers can modify it without touching the
            /// stored blob; before Init it yields an empty array.
            /// </summary>
            public byte[] GetData()
            {
                lock (mBlobData)
                {
                    // copy array data for avoiding reading during creation process
                    var data = new byte[mBlobData.Length];
                    System.Buffer.BlockCopy(mBlobData, 0, data, 0, mBlobData.Length);
                    return data;
                }
            }
        }

        #region TrustedStaticDataProvider

        /// <summary>
        /// Limited to interfaces; passes the algorithm type on to the base attribute.
        /// </summary>
        [AttributeUsage(AttributeTargets.Interface)]
        protected class TrustedStaticDataAttribute : BaseStaticDataAttribute
        {
            public TrustedStaticDataAttribute(AlgorithmsType algorithmsType)
                : base(algorithmsType)
            {
            }
        }

        #endregion
    }
}
