/*
 * A hit in two phases. First a delay runs, during which the caster's death cancels it. Then a
 * bullet flight begins, and its duration, taken from the distance at that moment, is added to
 * lifeTime. At the end the target takes fixed damage and the hit is recorded as a negative event.
 * Once the bullet is in flight, the caster's death no longer stops it.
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
            protected class DispatchDelayedBulletDemage : IDispatch
            {
                public readonly int demage;
                public readonly int unitIndex;
                public readonly int targetIndex;
                public readonly float speed;
                int lifeTime;
                int age;
                bool isBullet;

                public DispatchDelayedBulletDemage(int unitIndex, int targetIndex, float speed, int lifeTime, int age, bool isBullet, int demage)
                {
                    this.unitIndex = unitIndex;
                    this.targetIndex = targetIndex;
                    this.speed = speed;
                    this.lifeTime = lifeTime;
                    this.age = age;
                    this.isBullet = isBullet;
                    this.demage = demage;
                }

                public float GetProgress()
                {
                    return 1f*age/lifeTime;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    if (!isBullet)
                    {
                        if (!state.GetUnit(unitIndex).IsAlive())
                        {
                            // Setting age to lifeTime makes GetProgress read 1 for a cancelled
                            // shot.
                            age = lifeTime;
                            return false;
                        }
                    }

                    age += dt;
                    if (age >= lifeTime)
                    {
                        var target = state.GetUnit(targetIndex);
                        if (isBullet)
                        {

                            var hpChange = target.Demage(demage);
                            state.events.Push(new EventInterraction(unitIndex, targetIndex, -hpChange));
                            return false;
                        }
                        isBullet = true;

                        var affector = state.GetUnit(unitIndex);
                        // Example: lifeTime 300, distance 6 and speed 0.03 add 200, so the hit
                        // lands at age 500. Progress, which had reached 1 at the end of the delay,
                        // drops to 0.6 because it is now measured against the longer lifeTime.
                        var delatTime = (target.Position - affector.Position).Magnitude()/speed;
                        lifeTime += (int) delatTime;
                    }
                    return true;
                }

                public IDispatch Copy()
                {
                    var c =
                        new DispatchDelayedBulletDemage(unitIndex, targetIndex, speed, lifeTime, age, isBullet, demage);
                    return c;
                }
            }
        }
    }
}
