/*
 * Runs a two-phase shot on one age counter. First comes a wind-up lasting the given lifeTime. Then
 * comes a bullet flight, whose length is added to lifeTime from the caster-to-target distance. It
 * ends with an explosion around the target's position at that moment, which damages enemy heroes
 * and ends the dispatch. isBullet records which phase is active, and Copy carries it with age and
 * lifeTime.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchGunsmithDefault3 : IDispatch
            {
                const float speed = 0.01f;
                const float ExplosionRadius = 2.0f;
                const int Demage = 78;

                public readonly int unitIndex;
                public readonly int targetIndex;

                bool isBullet;
                int lifeTime;
                int age;

                public DispatchGunsmithDefault3(int unitIndex, int targetIndex, int lifeTime, int age, bool isBullet)
                {
                    this.unitIndex = unitIndex;
                    this.targetIndex = targetIndex;
                    this.lifeTime = lifeTime;
                    this.age = age;
                    this.isBullet = isBullet;
                }

                public float GetProgress()
                {
                    // Progress against the current lifeTime, so it drops when the flight is added.
                    // lifeTime 400 reads 1.0 at age 400, then 400/900 ≈ 0.44 once a 5-unit flight
                    // adds 500 ms.
                    return age * 1.0f / lifeTime;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    StateUnit stateUnit = state.GetUnit(unitIndex);

                    // Only the wind-up is cancelled by the caster's death; age is set to lifeTime
                    // so GetProgress reads 1.
                    if (!isBullet && !stateUnit.IsAlive())
                    {
                        age = lifeTime;
                        return false;
                    }

                    age += dt;
                    
                    if (age < lifeTime)
                    {
                        // Continue flying.
                        return true;
                    }

                    StateUnit stateTarget = state.GetUnit(targetIndex);

                    if (!isBullet)
                    {
                        // The first hit.
                        isBullet = true;
                        
                        StateUnit stateOwner = state.GetUnit(unitIndex);
                        float distance = (stateTarget.Position - stateOwner.Position).Magnitude();

                        // Flight time is distance over speed, 0.01 units per ms, measured once
                        // when the bullet starts; the target may move during the flight.
                        lifeTime += (int)(distance / speed);

                        return true;
                    }
                    else
                    {
                        // Creating an explosion effect.

                        Unit unit = world.GetUnit(unitIndex);

                        int unitsBegin = world.unitsIndexByType[(int)UnitType.Hero];
                        int unitsEnd = world.unitsIndexByType[(int)UnitType.Hero + 1];
                        for (int i = unitsBegin; i < unitsEnd; i++)
                        {
                            Unit targetUnit = world.GetUnit(i);
                            StateUnit targetStateUnit = state.GetUnit(i);

                            if (targetUnit.IsInTeam(unit) || targetStateUnit.Untargetable || !targetStateUnit.IsAlive())
                                continue;

                            float radius = ExplosionRadius + targetUnit.states.size;
                            // The blast is centred on the target's position when the flight ends
                            // and reaches ExplosionRadius plus each hero's size, checking every
                            // enemy hero, not only the target.
                            if ((targetStateUnit.Position - stateTarget.Position).Magnitude2() > radius * radius)
                                continue;

                            // Demage to hero.
                            int realDemage = targetStateUnit.Demage(Demage);
                            state.events.Push(new EventInterraction(unitIndex,i, -realDemage));
                        }

                        return false;
                    }
                }

                public IDispatch Copy()
                {
                    return new DispatchGunsmithDefault3(unitIndex, targetIndex, lifeTime, age, isBullet);
                }
            }
        }
    }
}
