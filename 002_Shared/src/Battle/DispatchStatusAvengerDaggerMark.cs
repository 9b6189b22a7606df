/*
 * A damage-over-time mark. Apply stores the status on the target and starts one ticker. The ticker
 * deals Demage for each Period boundary it crosses until the mark expires or the target dies, then
 * clears it. Other attacks can consume the mark early by resetting it to default, and the ticker
 * then stops.
 */
#region Using Directives

using Shared.Battle;

#endregion

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchStatusAvengerDaggerMark : IDispatch
            {
                public const int LifeTime = 5000;
                public const int Period = 1000;
                public const int Demage = 5;
                public readonly int unitIndex;
                public readonly int startTime;

                public DispatchStatusAvengerDaggerMark(int unitIndex, int startTime)
                {
                    this.unitIndex = unitIndex;
                    this.startTime = startTime;
                }

                /// <summary>
                /// Refuses while a mark is still active, so an existing mark is neither refreshed
                /// nor stacked. Returns true only when a new mark and ticker were created.
                /// </summary>
                public static bool Apply(int unitIndex, int casterIndex, StateWorld state)
                {
                    var target = state.GetUnit(unitIndex);
                    if (target.StatusAvengerDaggerMark.lifeTillTime > state.time)
                    {
                        return false;
                    }

                    target.StatusAvengerDaggerMark = new StatusData(1, casterIndex, state.time + LifeTime);
                    state.dispatches.Push(new DispatchStatusAvengerDaggerMark(unitIndex, state.time));
                    return true;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    var target = state.GetUnit(unitIndex);
                    // A mark applied after this one ended belongs to its own ticker.
                    if (target.StatusAvengerDaggerMark.lifeTillTime != startTime + LifeTime)
                    {
                        return false;
                    }
                    if (target.StatusAvengerDaggerMark.lifeTillTime <= state.time || !target.IsAlive())
                    {
                        target.StatusAvengerDaggerMark = default(StatusData);
                        return false;
                    }

                    // Counts the Period boundaries since startTime that fall between now and now +
                    // dt. prev is -1 on the first tick, so the boundary at startTime itself
                    // counts. Example: start 1000 with a tick at 1000 and dt 50 gives prev -1 and
                    // current 0, so 5 damage at once.
                    var prev = state.time == startTime ? -1 : (state.time - startTime)/Period;
                    var current = (state.time + dt - startTime)/Period;
                    if (current > prev)
                    {
                        // Boundaries crossed in one large step are paid together, before damage
                        // reduction.
                        var changedHp = (current - prev)*Demage;
                        changedHp = target.Demage(changedHp);
                        state.events.Push(new EventInterraction(target.StatusAvengerDaggerMark.casterIndex, unitIndex,
                                                                -changedHp));
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    var c = new DispatchStatusAvengerDaggerMark(unitIndex, startTime);
                    return c;
                }
            }
        }
    }
}
