/*
 * The same smoke-then-jump movement as the damaging dash, but with no hit test. The smoke advances
 * until its age exceeds MaxLifeTime, then the caster jumps for the converted time. At the end, any
 * remapping of slot ToSlot is cancelled. The caster's death ends it at any point, and the jump
 * moves the caster while position only tracks the smoke.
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
            protected class DispatchAvenger31 : IDispatch
            {
                public const float MaxRange = 5f;
                public const float SpeedSmoke = 0.035f;
                public const float SpeedJump = 0.015f;
                public const int MaxLifeTime = 142;
                public const int ToSlot = 3;
                public readonly int unitIndex;
                public readonly Vector2D direction;
                Vector2D position;
                bool inJump;
                int age;

                public DispatchAvenger31(int unitIndex, Vector2D direction, Vector2D position, bool inJump, int age = 0)
                {
                    this.unitIndex = unitIndex;
                    this.direction = direction;
                    this.position = position;
                    this.inJump = inJump;
                    this.age = age;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    var affector = state.GetUnit(unitIndex);
                    if (!affector.IsAlive())
                    {
                        return false;
                    }

                    if (!inJump)
                    {
                        age += dt;
                        position += (float) (SpeedSmoke*dt)*direction;
                        if (age > MaxLifeTime)
                        {
                            // Jump time of equal distance: SpeedJump * newAge = SpeedSmoke *
                            // oldAge, so 150 becomes 350.
                            age = (int) (age*SpeedSmoke/SpeedJump);
                            inJump = true;
                        }
                        return true;
                    }

                    age -= dt;
                    if (age > 0)
                    {
                        affector.Position += (float) (SpeedJump*dt)*direction;
                        return true;
                    }

                    // Maps ToSlot to itself with tillTime equal to now. GetSlotSynonim needs
                    // tillTime to be strictly later than the current time, so any replacement on
                    // that slot ends here.
                    affector.SetSlotSynonim(ToSlot, ToSlot, state.time);
                    return false;
                }

                public IDispatch Copy()
                {
                    return new DispatchAvenger31(unitIndex, direction, position, inJump, age);
                }
            }
        }
    }
}
