/*
 * Pooled billboards over an abstract rendering back end. Each registered type keeps a stack of
 * free slot ids into one shared slot list; Construct pops an id and Destroy pushes it back. Any
 * change to a billboard queues its slot once for refresh. Prepare then passes new types, new slots
 * and queued refreshes to subclass hooks in that order, and clears the queue. Types and billboards
 * reach the engine's private slot methods only through EngineHandler.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using DBG;

namespace PlanarBillboardSet
{
    /// <summary>
    /// Public face of a set: callers register types, construct billboards from them, and call
    /// Prepare to process pending changes.
    /// </summary>
    public abstract class Engine
    {
        public bool IsValid { get; protected set; }

        public abstract void Prepare();

        public abstract BillboardType RegisterBillboardType(float geomWidth, float geomHeight, 
            Rect texRect, Color color, int poolSize);
    }


    public abstract class BillboardType
    {
        public abstract Billboard Construct();
    }


    public abstract class Billboard
    {
        public abstract Vector2 Position { get; }
        public abstract void MoveTo(float x, float y);
        public abstract void Hide();
        public abstract void Show();
        public abstract void Destroy();
    }


    /// <summary>
    /// Derived engines implement the hooks below and set IsValid; until IsValid is true, Prepare
    /// does nothing and queued refreshes stay pending.
    /// </summary>
    public abstract class BaseEngine : Engine
    {
        /// <summary>
        /// The type id is the type's index in the registration list, so ids start at 0 and never
        /// repeat. OnNewSlotsAllocated runs for the initial pool before the type receives its
        /// free-slot list.
        /// </summary>
        public sealed override BillboardType RegisterBillboardType(float geomWidth, float geomHeight,
                                                            Rect texRect, Color color, int poolSize)
        {
            var typeId = mBilboardTypes.Count;
            var billboardType = new BillboardTypeImpl(Handler,
                typeId, geomWidth, geomHeight, texRect, color);
            mBilboardTypes.Add(billboardType);

            var slots = AllocateNewSlots(typeId, poolSize);
            billboardType.SetSlots(slots);
            return billboardType;
        }

        protected BaseEngine()
        {
            // The handler is built here so that it exists before any type is registered.
            Handler = new EngineHandler(this);
        }

        protected IEngineHandler Handler { get; private set; }


        /// <summary>
        /// The two counters record how many types and slots earlier calls already processed, so
        /// only later additions reach the new-item hooks. New slots are handled before refreshes,
        /// so within one call a back end sees a slot before refreshing it.
        /// </summary>
        public sealed override void Prepare()
        {
            if (IsValid)
            {
                BeforeDataRefresh();
                if (mCurBilboardTypesNumber != mBilboardTypes.Count)
                {
                    for (int i = mCurBilboardTypesNumber; i < mBilboardTypes.Count; ++i)
                    {
                        ProcessNewBillboardType(mBilboardTypes[i]);
                    }
                    mCurBilboardTypesNumber = mBilboardTypes.Count;
                }

                if (mSlotsNumber != mSlots.Count)
                {
                    for (int i = mSlotsNumber; i < mSlots.Count; ++i)
                    {
                        ProcessNewBillboardSlot(mSlots[i]);
                    }
                    mSlotsNumber = mSlots.Count;
                }

                // A slot id appears here once per invalidation cycle, because a billboard queues
                // itself only while its invalidated flag is clear.
                if (mSlotsToRefresh.Count > 0)
                {
                    for (int i = 0; i < mSlotsToRefresh.Count; ++i)
                    {
                        int slot = mSlotsToRefresh[i];
                        ProcessRefreshOfBillboardSlot(mSlots[slot]);
                    }

                    mSlotsToRefresh.Clear();
                }
                AfterDataRefresh();
            }
        }


        /// <summary>
        /// Fills mSlots in ascending order but returns the ids in descending order, so popping from
        /// the end hands out the lowest id first. For example, 3 slots added after 10 existing ones
        /// become indices 10, 11 and 12, and the method returns [12, 11, 10].
        /// </summary>
        private List<int> AllocateNewSlots(int typeId, int count)
        {
            int firstNewSlot = mSlots.Count;
            var slots = new List<int>();
            for (int i = count - 1; i >= 0; --i)
            {
                slots.Add(firstNewSlot + i);
                // Before each Add, mSlots.Count equals firstNewSlot + (count - 1 - i), so each
                // billboard's SlotId matches its index in mSlots.
                mSlots.Add(new BillboardImpl(mBilboardTypes[typeId], mSlots.Count));
            }
            OnNewSlotsAllocated(typeId, slots);
            return slots;
        }


        /// <summary>
        /// Marks the reused billboard as in use and visible, and queues it for refresh.
        /// </summary>
        private Billboard AcquireSlot(int slotId)
        {
            var billboard = mSlots[slotId];
            billboard.Init();
            return billboard;
        }


        private void RefreshSlot(int slot)
        {
            mSlotsToRefresh.Add(slot);
        }


        /// <summary>
        /// Resets both processed counters, so the next Prepare passes every type and slot to the
        /// new-item hooks again.
        /// </summary>
        protected void MarkAllDataAsNew()
        {
            mCurBilboardTypesNumber = 0;
            mSlotsNumber = 0;
        }


        /// <summary>
        /// Called for every block of slots, both the initial pool and each 16-slot growth, before
        /// those ids can be constructed.
        /// </summary>
        protected abstract void OnNewSlotsAllocated(int typeId, List<int> slots);

        protected abstract void ProcessNewBillboardType(BillboardTypeImpl billboardType);
        protected abstract void ProcessNewBillboardSlot(BillboardImpl billboard);
        protected abstract void ProcessRefreshOfBillboardSlot(BillboardImpl billboard);


        protected virtual void BeforeDataRefresh()
        {
        }

        protected virtual void AfterDataRefresh()
        {
        }


        private readonly List<BillboardTypeImpl> mBilboardTypes = new List<BillboardTypeImpl>();
        private readonly List<BillboardImpl> mSlots = new List<BillboardImpl>();
        private readonly List<int> mSlotsToRefresh = new List<int>();

        private int mCurBilboardTypesNumber;
        private int mSlotsNumber;


        /// <summary>
        /// Holds one type's geometry size, texture rectangle and color, plus its stack of free slot
        /// ids; SetSlots keeps the passed list itself rather than a copy.
        /// </summary>
        protected class BillboardTypeImpl : BillboardType
        {
            public BillboardTypeImpl(IEngineHandler owner, int typeId, float geomWidth, float geomHeight,
                                     Rect texRect, Color color)
            {
                mOwner = owner;
                mTypeId = typeId;
                GeomWidth = geomWidth;
                GeomHeight = geomHeight;
                TextureRect = texRect;
                Color = color;
            }


            public int TypeId { get { return mTypeId; } }
            public IEngineHandler Owner { get { return mOwner; } }

            public void SetSlots(List<int> slots)
            {
                mFreeSlots = slots;
            }


            /// <summary>
            /// When the free stack is empty, 16 more slots are allocated for this type. The last id
            /// is then popped and initialised through the engine.
            /// </summary>
            public override Billboard Construct()
            {
                if (mFreeSlots.Count == 0)
                {
                    Log.w("BillboardSet: No free slots. Allocating new. {0}", mTypeId);
                    mFreeSlots.AddRange(mOwner.AllocateNewSlots(mTypeId, 16));
                }

                var slotId = mFreeSlots[mFreeSlots.Count - 1];
                mFreeSlots.RemoveAt(mFreeSlots.Count - 1);
                return mOwner.AcquireSlot(slotId);
            }

            /// <summary>
            /// Pushes the id back, so the most recently freed slot is the next one Construct
            /// returns.
            /// </summary>
            public void FreeSlot(int slot)
            {
                mFreeSlots.Add(slot);
            }


            public override string ToString()
            {
                return string.Format("BillboardType(TypeId = {0})", mTypeId);
            }


            private readonly IEngineHandler mOwner;
            private readonly int mTypeId;

            public readonly float GeomWidth;
            public readonly float GeomHeight;
            public readonly Rect TextureRect;
            public readonly Color Color;

            private List<int> mFreeSlots;
        }


        /// <summary>
        /// State of one pooled slot: mIsInUse marks it as handed out, and mIsVisible follows Hide
        /// and Show. Every effective change goes through Invalidate.
        /// </summary>
        protected class BillboardImpl : Billboard
        {
            public BillboardImpl(BillboardTypeImpl type, int slotId)
            {
                mType = type;
                mEngine = type.Owner;
                mSlotId = slotId;
            }

            public BillboardTypeImpl Type
            {
                get { return mType; }
            }

            public int SlotId
            {
                get { return mSlotId; }
            }

            public float X { get { return mX; } }
            public float Y { get { return mY; } }

            public bool Visible
            {
                get { return mIsInUse && mIsVisible; }
            }

            public float Scale
            {
                // Returns 0 for a freed or hidden slot and 1 otherwise.
                get { return (!mIsInUse) || (!mIsVisible) ? 0f : 1f; }
            }

            public override Vector2 Position
            {
                get { return new Vector2(mX, mY); }
            }


            public void Init()
            {
                mIsInUse = true;
                mIsVisible = true;
                Invalidate();
            }


            public void ClearInvalidateFlag()
            {
                // Asserts that this billboard was invalidated or is no longer in use.
                Diagnostics.Assert(mInvalidated || !mIsInUse);
                mInvalidated = false;
            }


            /// <summary>
            /// Queues the slot only on the first change since the flag was last cleared. Whoever
            /// processes refreshes must therefore call ClearInvalidateFlag, or later changes are
            /// never queued again.
            /// </summary>
            private void Invalidate()
            {
                if (!mInvalidated)
                {
                    mInvalidated = true;
                    mEngine.RefreshSlot(mSlotId);
                }
            }


            public override void MoveTo(float x, float y)
            {
                if (mIsInUse)
                {
                    // Moves under 0.001 on both axes are ignored: going from (1, 1) to (1.0005, 1)
                    // keeps the old position and queues nothing.
                    if ((Math.Abs(x - mX) > 0.001f) ||
                        ((Math.Abs(y - mY) > 0.001f)))
                    {
                        mX = x;
                        mY = y;
                        Invalidate();
                    }
                }
            }


            public override void Hide()
            {
                if (mIsInUse && mIsVisible)
                {
                    mIsVisible = false;
                    Invalidate();
                }
            }

            public override void Show()
            {
                if (mIsInUse && !mIsVisible)
                {
                    mIsVisible = true;
                    Invalidate();
                }
            }


            /// <summary>
            /// Returns the slot to its type's free stack and invalidates it, so the back end sees
            /// Scale 0; a second Destroy does nothing.
            /// </summary>
            public override void Destroy()
            {
                if (mIsInUse)
                {
                    mIsInUse = false;
                    mType.FreeSlot(mSlotId);
                    Invalidate();
                }
            }


            private readonly BillboardTypeImpl mType;
            private readonly IEngineHandler mEngine;
            private readonly int mSlotId;

            private float mX;
            private float mY;

            private bool mIsInUse;
            private bool mIsVisible;

            private bool mInvalidated;
        }

        /// <summary>
        /// Forwards calls from types and billboards to the engine's private slot methods.
        /// </summary>
        private class EngineHandler : IEngineHandler
        {
            public EngineHandler(BaseEngine engine)
            {
                mEngine = engine;
            }

            public List<int> AllocateNewSlots(int typeId, int count)
            {
                return mEngine.AllocateNewSlots(typeId, count);
            }

            public Billboard AcquireSlot(int slotId)
            {
                return mEngine.AcquireSlot(slotId);
            }

            public void RefreshSlot(int slot)
            {
                mEngine.RefreshSlot(slot);
            }

            private readonly BaseEngine mEngine;
        }
    }
}
