/*
 * A cloud at a fixed position that adds DemageReduction to its caster's incoming damage reduction
 * while the caster stands inside it. The affected flag records whether the bonus is currently
 * applied. That way the bonus is added once on entering, and removed once on leaving or when the
 * cloud expires. Only during the opening delay does the caster's death end the cloud early.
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
            protected class DispatchAvenger2 : IDispatch
            {
                public const int OffsetTime = 200;
                public const float CloudRadius = 4f;
                public const int LifeTime = 6000;
                public const float DemageReduction = 0.5f;
                public readonly int unitIndex;
                public readonly Vector2D position;
                public bool affected;
                public int age;

                public DispatchAvenger2(int unitIndex, Vector2D position, bool affected, int age = 0)
                {
                    this.unitIndex = unitIndex;
                    this.position = position;
                    this.affected = affected;
                    this.age = age;
                }

                public int GetAge()
                {
                    return age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    var affector = state.GetUnit(unitIndex);
                    age += dt;
                    if (age < OffsetTime)
                    {
                        return affector.IsAlive();
                    }

                    //сначала проверяем, закончилось время, или нет. 
                    if (age > 6200)
                    {
                        // Expiry removes a bonus that is still applied, so the caster's reduction
                        // returns to its earlier value.
                        if (affected)
                        {
                            affector.IncomingDemageReduction -= DemageReduction;
                        }
                        return false;
                    }

                    var unitAffector = world.GetUnit(unitIndex);
                    // The radius grows by the caster's size and is compared squared, which avoids
                    // a square root. With size 0.5, the caster is inside when the squared distance
                    // is below 4.5 * 4.5 = 20.25.
                    var radius = CloudRadius + unitAffector.states.size;
                    var newAffected = (affector.Position - position).Magnitude2() < radius*radius;
                    if (!affected && newAffected)
                    {
                        affector.IncomingDemageReduction += DemageReduction;
                        affected = true;
                    }
                    else if (affected && !newAffected)
                    {
                        affector.IncomingDemageReduction -= DemageReduction;
                        affected = false;
                    }

                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchAvenger2(unitIndex, position, affected, age);
                }
            }
        }
    }
}
