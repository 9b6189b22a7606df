/*
 * A single-target hit that lands OffsetTime after it starts, unless the caster dies first. An
 * active dagger mark on the target adds DemageMark and is consumed, so each mark boosts at most
 * one hit. The applied amount is recorded as a negative event.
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
            protected class DispatchAvengerDefault1 : IDispatch
            {
                public const int  OffsetTime = 300;
                const int Demage = 39;
                const int DemageMark = 138;
                public readonly int unitIndex;
                public readonly int targetIndex;
                int age;

                public DispatchAvengerDefault1(int unitIndex, int targetIndex, int age)
                {
                    this.unitIndex = unitIndex;
                    this.targetIndex = targetIndex;
                    this.age = age;
                }

                public int GetAge()
                {
                    return age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    if (!state.GetUnit(unitIndex).IsAlive())
                    {
                        return false;
                    }

                    age += dt;
                    if (age >= OffsetTime)
                    {
                        var target = state.GetUnit(targetIndex);

                        int dmg = Demage;
                        // Example: with an active mark the raw damage is 39 + 138 = 177 before the
                        // target's damage reduction.
                        if (target.StatusAvengerDaggerMark.lifeTillTime > state.time)
                        {
                            dmg += DemageMark;
                            // Clearing the mark also stops its periodic ticker, which ends as soon
                            // as the stored lifeTillTime no longer equals its start time plus
                            // LifeTime.
                            target.StatusAvengerDaggerMark = default(StatusData);
                        }


                        var hpChange = target.Demage(dmg);
                        state.events.Push(new EventInterraction(unitIndex, targetIndex, -hpChange));
                        return false;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchAvengerDefault1(unitIndex, targetIndex, age);
                }
            }
        }
    }
}
