/*
 * A single-target hit of fixed damage that lands once age reaches lifeTime, with the applied
 * amount recorded as a negative event. If the caster dies on any tick before then, the hit is
 * cancelled, and age is set to lifeTime so GetAge reports it as finished.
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
            protected class DispatchDelayedDemage : IDispatch
            {
                public readonly int demage;
                public readonly int unitIndex;
                public readonly int targetIndex;
                public readonly int lifeTime;
                int age;

                public DispatchDelayedDemage(int unitIndex, int targetIndex, int lifeTime, int age, int demage)
                {
                    this.unitIndex = unitIndex;
                    this.targetIndex = targetIndex;
                    this.lifeTime = lifeTime;
                    this.age = age;
                    this.demage = demage;
                }

                public int GetAge()
                {
                    return age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    if (!state.GetUnit(unitIndex).IsAlive())
                    {
                        age = lifeTime;
                        return false;
                    }

                    // The hit lands on the first tick where age reaches lifeTime, so with lifeTime
                    // 300 and steps of 40 it lands at age 320.
                    age += dt;
                    if (age >= lifeTime)
                    {
                        var target = state.GetUnit(targetIndex);
                        var hpChange = target.Demage(demage);
                        state.events.Push(new EventInterraction(unitIndex, targetIndex, -hpChange));
                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchDelayedDemage(unitIndex, targetIndex, lifeTime, age, demage);
                }
            }
        }
    }
}
