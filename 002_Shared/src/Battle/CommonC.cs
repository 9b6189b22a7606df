/*
 * Pooled world state for the AI simulation, plus the plain records that state is built from.
 * PoolManager hands out reusable StateWorld objects backed by typed pools, and Clear rewinds all
 * of them for the next round of copies. StateUnit is a view over one unit's entry in a shared unit
 * array and its run of slots in a shared slot array, so every read and write goes straight to
 * those arrays. The slot methods combine slot remapping (synonyms) with cooldown bookkeeping, and
 * Demage applies the unit's incoming damage reduction before it lowers health.
 */
#region Using Directives

using System;
using Shared.Battle;
using UnityEngine;

#endregion

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected partial class PoolManager
            {
                /// <summary>
                /// Pool sizes are multiples of the state capacity: ten unit records, forty slot
                /// records, two glyph flags, one team record and two events per world state.
                /// Capacity must be at least one, because the first Copy indexes slot zero of the
                /// state array before it can grow.
                /// </summary>
                public PoolManager(int capacity)
                {
                    statePool = new Ai.StateWorld[capacity];
                    stateUnitPool = new TypePool<StateUnitData>(capacity * 10);
                    stateSlotPool = new TypePool<StateSlotData>(capacity * 40);
                    glyphsPool = new TypePool<bool>(capacity * 2);
                    stateTeamPool = new TypePool<StateTeem>(capacity);
                    eventPool = new TypePool<EventInterraction>(capacity * 2);
                }

                /// <summary>
                /// Fills the StateWorld already parked at index stateCount, creating it only on
                /// first use, so repeated copies allocate nothing new. Returned objects stay owned
                /// by the pool.
                /// </summary>
                public Ai.StateWorld Copy(Ai.StateWorld stateWorld)
                {
                    var copy = statePool[stateCount];
                    if (copy == null)
                    {
                        copy = new Ai.StateWorld();
                        statePool[stateCount] = copy;
                    }
                    copy.FillFrom(this, stateWorld);
                    stateCount++;
                    // Growth follows the increment so the next call always finds a slot: with
                    // capacity 4, the fourth copy raises stateCount to 4 and the array doubles to
                    // 8, keeping the existing objects.
                    if (stateCount >= statePool.Length)
                    {
                        var newArr = new Ai.StateWorld[statePool.Length * 2];
                        Array.Copy(statePool, 0, newArr, 0, statePool.Length);
                        statePool = newArr;
                    }
                    return copy;
                }

                /// <summary>
                /// Calls Clear on every typed pool and rewinds the counter, but the StateWorld
                /// objects stay allocated and later Copy calls overwrite them, so anything handed
                /// out earlier must not be used afterwards.
                /// </summary>
                public void Clear()
                {
                    stateCount = 0;
                    stateUnitPool.Clear();
                    stateSlotPool.Clear();
                    glyphsPool.Clear();
                    stateTeamPool.Clear();
                    eventPool.Clear();
                }
            }

            /// <summary>
            /// The dispatches store the negated applied damage in hpChange, so damage appears as a
            /// negative value.
            /// </summary>
            protected struct EventInterraction
            {
                public readonly int affectorIndex;
                public readonly int targetIndex;
                public readonly int hpChange;

                public EventInterraction(int affectorIndex, int targetIndex, int hpChange)
                {
                    this.affectorIndex = affectorIndex;
                    this.targetIndex = targetIndex;
                    this.hpChange = hpChange;
                }
            }

            /// <summary>
            /// A status counts as active while lifeTillTime is later than the current time;
            /// resetting it to default clears it.
            /// </summary>
            protected struct StatusData
            {
                public byte stack;
                public int casterIndex;
                public int lifeTillTime;

                public StatusData(byte stack, int casterIndex, int lifeTillTime)
                {
                    this.stack = stack;
                    this.casterIndex = casterIndex;
                    this.lifeTillTime = lifeTillTime;
                }
            }

            /// <summary>
            /// A handle, not a copy: it holds references to the shared arrays plus indices into
            /// them. Every setter writes into the arrays, so all copies of the same handle see the
            /// change.
            /// </summary>
            protected struct StateUnit
            {
                public readonly StateSlotData[] slotsDataArray;
                public readonly int slotStartIndex;

                public readonly StateUnitData[] unitsArray;
                public readonly int unitIndex;

                public StateUnit(StateSlotData[] slotsDataArray, StateUnitData[] unitsArray, int unitIndex, int slotStartIndex)
                {
                    this.slotsDataArray = slotsDataArray;
                    this.unitsArray = unitsArray;
                    this.unitIndex = unitIndex;
                    this.slotStartIndex = slotStartIndex;
                }

                public StateUnit(int slotsCount)
                {
                    slotsDataArray = new StateSlotData[slotsCount];

                    unitsArray = new StateUnitData[1];
                    unitIndex = 0;
                    // The unit's slot range covers all slotsCount entries from index zero of its
                    // own slot array.
                    unitsArray[unitIndex].slots = new ArrayRef(0, slotsCount);
                    slotStartIndex = 0;
                }

                public bool Untargetable
                {
                    get { return unitsArray[unitIndex].untargetable; }
                    set { unitsArray[unitIndex].untargetable = value; }
                }

                public byte Visibility
                {
                    get { return unitsArray[unitIndex].visibility; }
                    set { unitsArray[unitIndex].visibility = value; }
                }

                public int BusyToTime
                {
                    get { return unitsArray[unitIndex].busyToTime; }
                    set { unitsArray[unitIndex].busyToTime = value; }
                }

                public int NoMoveTime
                {
                    get { return unitsArray[unitIndex].noMoveTillTime; }
                    set { unitsArray[unitIndex].noMoveTillTime = value; }
                }

                public int Helth
                {
                    get { return unitsArray[unitIndex].helth; }
                    set { unitsArray[unitIndex].helth = value; }
                }

                /// <summary>
                /// Scales the damage by one minus IncomingDemageReduction, truncates toward zero,
                /// subtracts the result from health and returns it. Example: 62 with reduction 0.5
                /// gives 31, and a reduction of 1 gives 0.
                /// </summary>
                public int Demage(int dmg)
                {
                    dmg = (int) (dmg*(1 - IncomingDemageReduction));
                    unitsArray[unitIndex].helth -= dmg;
                    return dmg;
                }

                public Vector2D Position
                {
                    get { return unitsArray[unitIndex].position; }
                    set { unitsArray[unitIndex].position = value; }
                }

                public float Speed
                {
                    get { return unitsArray[unitIndex].speed; }
                    set { unitsArray[unitIndex].speed = value; }
                }

                public float IncomingDemageReduction
                {
                    get { return unitsArray[unitIndex].incomingDemageReduction; }
                    set { unitsArray[unitIndex].incomingDemageReduction = value; }
                }

                public StatusData StatusMercenarySlow
                {
                    get { return unitsArray[unitIndex].statusMercenarySlow; }
                    set { unitsArray[unitIndex].statusMercenarySlow = value; }
                }

                public StatusData StatusTeleporterSlow
                {
                    get { return unitsArray[unitIndex].statusTeleporterSlow; }
                    set { unitsArray[unitIndex].statusTeleporterSlow = value; }
                }

                public StatusData StatusTeleporterHaste
                {
                    get { return unitsArray[unitIndex].statusTeleporterHaste; }
                    set { unitsArray[unitIndex].statusTeleporterHaste = value; }
                }

                public StatusData StatusPsychoHarpoon
                {
                    get { return unitsArray[unitIndex].statusPsychoHarpoon; }
                    set { unitsArray[unitIndex].statusPsychoHarpoon = value; }
                }

                public StatusData StatusPsychoSlow
                {
                    get { return unitsArray[unitIndex].statusPsychoSlow; }
                    set { unitsArray[unitIndex].statusPsychoSlow = value; }
                }

                public StatusData StatusAvengerDaggerMark
                {
                    get { return unitsArray[unitIndex].statusAvengerDaggerMark; }
                    set { unitsArray[unitIndex].statusAvengerDaggerMark = value; }
                }

                public int SummonersPowerReadiness
                {
                    get { return unitsArray[unitIndex].summonersPowerReadiness; }
                    set { unitsArray[unitIndex].summonersPowerReadiness = value; }
                }

                /// <summary>
                /// While the stored tillTime is later than time, slot sIndex acts as the stored
                /// synonim slot; after that it maps to itself. Indices are relative to this unit
                /// and are offset by slotStartIndex.
                /// </summary>
                public int GetSlotSynonim(int sIndex, int time)
                {
                    var idx = sIndex + slotStartIndex;
                    if (slotsDataArray[idx].tillTime > time) return slotsDataArray[idx].synonim;
                    return sIndex;
                }

                public void SetSlotSynonim(int sIndex, int synonim, int tillTime)
                {
                    sIndex += slotStartIndex;
                    slotsDataArray[sIndex].tillTime = tillTime;
                    slotsDataArray[sIndex].synonim = synonim;
                }

                /// <summary>
                /// A stage above zero waits GetResetCooldown(stage) after readiness. Once time
                /// reaches that point, stage drops to 0 and readiness moves on by the global
                /// cooldown. Example: readiness 1000, reset cooldown 2000 and global cooldown 500,
                /// queried at 3000, give stage 0 and readiness 3500.
                /// </summary>
                public StateSlot GetSlotState(AbilitySlot slot, int time)
                {
                    var sIndex = slotStartIndex + slot.slotId;
                    var state = slotsDataArray[sIndex].state;
                    if (state.stage > 0)
                    {
                        var readiness = state.readiness + slot.GetResetCooldown(state.stage);
                        if (time >= readiness)
                        {
                            state.stage = 0;
                            state.readiness = readiness + slot.globalCooldown;
                            // state is a local copy of the struct, so the reset must be written
                            // back to persist.
                            slotsDataArray[sIndex].state = state;
                        }
                    }
                    return state;
                }

                public void SetSlot(int sIndex, StateSlot slotState)
                {
                    slotsDataArray[slotStartIndex + sIndex].state = slotState;
                }

                public int GetSlotsCount()
                {
                    return unitsArray[unitIndex].slots.GetLenght();
                }

                public bool IsAlive()
                {
                    return Helth > 0;
                }

                /// <summary>
                /// Visibility is a bit mask and teamId is tested as flags, so any shared bit makes
                /// the unit visible.
                /// </summary>
                public bool IsVisible(byte teamId)
                {
                    return (Visibility & teamId) != 0;
                }

                public bool IsValidTargetFor(byte teamId)
                {
                    return !Untargetable && IsAlive() && IsVisible(teamId);
                }
            }
        }
    }
}
