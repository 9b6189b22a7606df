/*
 * A delayed single-target projectile. During a wind-up of OffsetTime the caster's death cancels
 * it. After that comes a flight whose duration is taken from the distance at the end of the
 * wind-up. Then it deals damage, records an event and tries to put the dagger mark on the target.
 * Tick returns false once it has finished.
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
            protected class DispatchAvenger1 : IDispatch
            {
                public const int OffsetTime = 350;
                public const float Speed = 0.025f;
                public const int Demage = 62;
                public readonly int unitIndex;
                public readonly int targetIndex;
                int flyTime;
                int age;

                public DispatchAvenger1(int unitIndex, int targetIndex, int flyTime, int age = 0)
                {
                    this.unitIndex = unitIndex;
                    this.targetIndex = targetIndex;
                    this.flyTime = flyTime;
                    this.age = age;
                }

                /// <summary>
                /// A negative flyTime means the flight is not computed yet and counts as zero, so
                /// progress is measured against the wind-up alone until then.
                /// </summary>
                public float GetProgress()
                {
                    return age*1f/(OffsetTime + (flyTime >= 0 ? flyTime : 0));
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    var affector = state.GetUnit(unitIndex);
                    age += dt;
                    if (age < OffsetTime)
                    {
                        return affector.IsAlive();
                    }

                    var target = state.GetUnit(targetIndex);
                    // Computed once and then kept, so later movement doesn't move the hit; a
                    // distance of 5 gives 5 / 0.025 = 200 units of flight after the 350 wind-up.
                    if (flyTime < 0)
                    {
                        flyTime = (int) ((target.Position - affector.Position).Magnitude()/Speed);
                    }
                    if (age < OffsetTime + flyTime)
                    {
                        return true;
                    }

                    var hpChange = target.Demage(Demage);
                    state.events.Push(new EventInterraction(unitIndex, targetIndex, -hpChange));

                    DispatchStatusAvengerDaggerMark.Apply(targetIndex, unitIndex, state);


                    return false;
                }

                public IDispatch Copy()
                {
                    return new DispatchAvenger1(unitIndex, targetIndex, flyTime, age);
                }
            }
        }
    }
}
