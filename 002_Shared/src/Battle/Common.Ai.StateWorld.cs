/*
 * Holds the battle-state snapshot that the AI reads: time, team states, glyph flags, per-unit
 * data, slot data, events and dispatches. The array constructor packs every unit's slots into one
 * shared array and rewrites each unit's slot range to point into it. FillFrom copies another
 * snapshot, drawing team, glyph, slot and unit arrays from a PoolManager while events and
 * dispatches get freshly allocated arrays. Accessors add each view's startIndex, so they work
 * whether a view starts at zero or inside a larger buffer. EventArray and DispatchArray are
 * growable structs with a separate live count.
 */
using System;


namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class StateWorld
            {
                public int time;
                /// <summary>
                /// Each TypeArray is an array plus startIndex and length, so every read must add
                /// startIndex to a view-relative index.
                /// </summary>
                private TypeArray<StateTeem> teams;
                private TypeArray<bool> glyphs;
                private TypeArray<StateSlotData> unitsSlots;
                private TypeArray<StateUnitData> units;
                public EventArray events;
                public DispatchArray dispatches;

                //Initialization
                public StateWorld()
                {
                }

                /// <summary>
                /// All unit slot data is packed into one shared array; each unit's slots reference
                /// is moved to point at its own range in that array.
                /// </summary>
                public StateWorld(StateTeem[] teams, StateUnit[] units, bool[] glyphs, IDispatch[] dispatches, EventInterraction[] events)
                {
                    this.teams = new TypeArray<StateTeem>(teams, 0, teams.Length);
                    // The first pass totals all slot counts so the packed slot array is allocated
                    // once at its exact size.
                    int slotsCount = 0;
                    for (int i = 0; i < units.Length; ++i)
                        slotsCount += units[i].GetSlotsCount();
                    
                    StateSlotData[] unitsSlots = new StateSlotData[slotsCount];
                    StateUnitData[] unitsData = new StateUnitData[units.Length];
                    // slotsCount is reused here as the write offset into the packed array. For
                    // example, units with 2 and 3 slots get ranges (0, 2) and (2, 3).
                    slotsCount = 0;
                    for (int i = 0; i < units.Length; ++i)
                    {
                        int cnt = units[i].GetSlotsCount();
                        // The unit's data is read from its own source array at unitIndex. Its slot
                        // range is then replaced, because the source's slotStartIndex no longer
                        // applies to the packed array.
                        unitsData[i] = units[i].unitsArray[units[i].unitIndex];
                        Array.Copy(units[i].slotsDataArray, units[i].slotStartIndex, unitsSlots, slotsCount, cnt);
                        unitsData[i].slots = new ArrayRef(slotsCount, cnt);
                        slotsCount += cnt;
                    }
                    this.unitsSlots = new TypeArray<StateSlotData>(unitsSlots, 0, unitsSlots.Length);
                    this.units = new TypeArray<StateUnitData>(unitsData, 0, units.Length);
                    
                    this.glyphs = new TypeArray<bool>(glyphs, 0, glyphs.Length);
                    // The incoming arrays are treated as fully populated: their lengths become the
                    // live counts.
                    this.dispatches = new DispatchArray(dispatches, dispatches.Length);
                    this.events = new EventArray(events, events.Length);
                }

                //Use pool
                public void FillFrom(PoolManager poolManager, StateWorld state)
                {
                    time = state.time;

                    // Events and dispatches get fresh arrays instead of pooled ones. Dispatches
                    // are copied one by one so that the copy does not share mutable dispatch
                    // objects with the source.
                    events = new EventArray(new EventInterraction[state.events.array.Length], state.events.count);
                    // Only the live entries are copied, but the new array keeps the source's full
                    // capacity.
                    Array.Copy(state.events.array, 0, events.array, 0, events.count);

                    // A pooled array may start at a nonzero startIndex, so the copy writes at the
                    // destination's own offset. Unit slot ranges are relative to
                    // unitsSlots.startIndex (see GetUnit), so they stay valid when copied
                    // unchanged.
                    teams = poolManager.stateTeamPool.AllocateArray(state.teams.length);
                    Array.Copy(state.teams.array, state.teams.startIndex, teams.array, teams.startIndex, teams.length);

                    glyphs = poolManager.glyphsPool.AllocateArray(state.glyphs.length);
                    Array.Copy(state.glyphs.array, state.glyphs.startIndex, glyphs.array, glyphs.startIndex, glyphs.length);

                    unitsSlots = poolManager.stateSlotPool.AllocateArray(state.unitsSlots.length);
                    Array.Copy(state.unitsSlots.array, state.unitsSlots.startIndex, unitsSlots.array, unitsSlots.startIndex, unitsSlots.length);

                    units = poolManager.stateUnitPool.AllocateArray(state.units.length);
                    Array.Copy(state.units.array, state.units.startIndex, units.array, units.startIndex, units.length);

                    dispatches = new DispatchArray(new IDispatch[state.dispatches.array.Length], state.dispatches.count);
                    // Only the first count dispatches are copied; the slots beyond count stay
                    // null.
                    for (int i = 0; i < dispatches.count; ++i)
                        dispatches.array[i] = state.dispatches.array[i].Copy();
                }

                public int GetEventCount()
                {
                    return events.count;
                }
                
                public EventInterraction GetEvent(int index)
                {
                    // The events array always starts at zero, so no offset is added. The index is
                    // not checked against count, so callers must keep it below GetEventCount.
                    return events.array[index];
                }

                public StateTeem GetStateTeam(int index)
                {
                    return teams.array[teams.startIndex + index];
                }

                public bool IsGlyph(int index)
                {
                    return glyphs.array[glyphs.startIndex + index];
                }
                
                /// <summary>
                /// Returns a view over the shared arrays, so writes through it change this world's
                /// state.
                /// </summary>
                public StateUnit GetUnit(int index)
                {
                    int aindex = units.startIndex + index;
                    // The unit's slot start is relative to the slot view. For example, with a view
                    // start of 10 and a unit slot start of 4, sindex is 14.
                    int sindex = unitsSlots.startIndex + units.array[aindex].slots.startIndex;
                    return new StateUnit(unitsSlots.array, units.array, aindex, sindex);
                }
            }

            /// <summary>
            /// This is a struct, so Push and Clear must be called on the field itself; a call on a
            /// copy changes only that copy's array and count.
            /// </summary>
            protected struct EventArray
            {
                public EventInterraction[] array;
                public int count;

                public EventArray(EventInterraction[] events, int count)
                {
                    array = events;
                    this.count = count;
                }

                public void Push(EventInterraction ev)
                {
                    // The array grows to 2n+1 when full, so an empty array of length 0 grows to 1.
                    if (count >= array.Length)
                    {
                        var newArr = new EventInterraction[count * 2 + 1];
                        Array.Copy(array, 0, newArr, 0, count);
                        array = newArr;
                    }
                    array[count] = ev;
                    ++count;
                }

                /// <summary>
                /// Only the count is reset; old event references stay in the array until Push
                /// overwrites them.
                /// </summary>
                public void Clear()
                {
                    count = 0;
                }
            }

            protected struct DispatchArray
            {
                public IDispatch[] array;
                public int count;

                public DispatchArray(IDispatch[] dispatches, int count)
                {
                    array = dispatches;
                    this.count = count;
                }

                public void Push(IDispatch dispatch)
                {
                    // This grows the same way as EventArray, to 2n+1: a full array of 3 becomes 7.
                    if (count >= array.Length)
                    {
                        var newArr = new IDispatch[count * 2 + 1];
                        Array.Copy(array, 0, newArr, 0, count);
                        array = newArr;
                    }
                    array[count] = dispatch;
                    ++count;
                }
            }

            protected partial class PoolManager
            {
                private StateWorld[] statePool;
                private int stateCount;

                /// <summary>
                /// FillFrom draws its team, glyph, slot and unit arrays from these pools.
                /// </summary>
                public readonly TypePool<StateUnitData> stateUnitPool;
                public readonly TypePool<StateSlotData> stateSlotPool;
                public readonly TypePool<bool> glyphsPool;
                public readonly TypePool<StateTeem> stateTeamPool;
                public readonly TypePool<EventInterraction> eventPool;
            }
        }
    }
}
