/*
 * A single-target hit that lands OffsetTime after it starts, unless the caster dies first. An
 * active dagger mark on the target adds DemageMark and is then cleared, so one mark boosts one
 * hit. The applied amount is pushed as a negative event.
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
            protected class DispatchAvengerDefault3 : IDispatch
            {
                public const int OffsetTime = 450;
                const int Demage = 112;
        const int DemageMark = 138;
                public readonly int unitIndex;
                public readonly int targetIndex;
                int age;

                public DispatchAvengerDefault3(int unitIndex, int targetIndex, int age = 0)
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
                        // Example: a marked target takes 112 + 138 = 250 before its damage
                        // reduction, against 112 otherwise.
                        if (target.StatusAvengerDaggerMark.lifeTillTime > state.time)
                        {
                            dmg += DemageMark;
                            // Resetting to default also makes the mark's periodic ticker stop on
                            // its next tick.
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
                    return new DispatchAvengerDefault3(unitIndex, targetIndex, age);
                }
            }
        }
    }
}
