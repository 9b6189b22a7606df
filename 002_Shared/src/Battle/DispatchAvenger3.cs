/*
 * A two-phase dash. A smoke marker travels from position along direction until it outlives
 * MaxLifeTime or touches an enemy. Then the caster jumps the same way for a time that covers the
 * distance the smoke travelled. When the jump ends, the first enemy found in a rectangle ahead of
 * the smoke's final position takes damage, and slot ToSlot is remapped to FromSlot for
 * ReplaceTime. The caster's death ends the dash at any point.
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
            protected class DispatchAvenger3 : IDispatch
            {
                public const float MaxRange = 5f;
                public const float SpeedSmoke = 0.035f;
                public const float SpeedJump = 0.015f;
                public const int Demage = 214;
                public const int MaxLifeTime = 142;
                public const int FromSlot = 5;
                public const int ToSlot = 3;
                public const int ReplaceTime = 3000;
                public readonly int unitIndex;
                public readonly Vector2D direction;
                public static readonly Vector2D smokeRectSize = new Vector2D(0.75f, 0.5f);
                public static readonly Vector2D smokeRectOffset = new Vector2D(1f, 0);
                public static readonly Vector2D hitRectSize = new Vector2D(0.5f, 0.75f);
                public static readonly Vector2D hitRectOffset = new Vector2D(0.75f, 0);
                Vector2D position;
                bool inJump;
                int age;

                public DispatchAvenger3(int unitIndex, Vector2D direction, Vector2D position, bool inJump, int age = 0)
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


                    // In the smoke phase age counts up; in the jump phase it counts down to zero.
                    if (!inJump)
                    {
                        position += (float) (SpeedSmoke*dt)*direction;
                        if (age > MaxLifeTime)
                        {
                            // Converts smoke time into a jump of equal distance, since SpeedJump *
                            // newAge = SpeedSmoke * oldAge: an age of 150 becomes 150 * 0.035 /
                            // 0.015 = 350, a jump of 5.25 units.
                            age = (int) (age*SpeedSmoke/SpeedJump);
                            inJump = true;
                            return true;
                        }

                        // The probe rectangle sits smokeRectOffset ahead of the smoke, rotated to
                        // face direction.
                        var rectPosition = smokeRectOffset;
                        rectPosition.Rotate(direction);
                        rectPosition += position;
                        var rect = new RectangleOriented(rectPosition, smokeRectSize, direction);

                        var unitAffector = world.GetUnit(unitIndex);
                        var heroesStateUnitStartIdx = world.unitsIndexByType[(int) UnitType.Hero];
                        var monstersStateUnitStopIdx = world.unitsIndexByType[(int) UnitType.Neutral];
                        // Scans indices from the first Hero index up to, but not including, the
                        // first Neutral index, skipping allies, untargetable units and dead units.
                        for (int i = heroesStateUnitStartIdx; i < monstersStateUnitStopIdx; i++)
                        {
                            var target = world.GetUnit(i);
                            var targetState = state.GetUnit(i);
                            if (target.IsInTeam(unitAffector) || targetState.Untargetable || !targetState.IsAlive())
                            {
                                continue;
                            }

                            if (!rect.IsRoughlyIntersect(targetState.Position, target.states.size))
                            {
                                continue;
                            }

                            // Touching one enemy is enough to start the jump early, with the same
                            // time conversion as the timeout.
                            age = (int) (age*SpeedSmoke/SpeedJump);
                            inJump = true;
                            break;
                        }
                        // Also runs on the tick that started the jump, so that tick's dt is added
                        // to the converted jump time.
                        age += dt;
                        return true;
                    }


                    age -= dt;
                    if (age > 0)
                    {
                        // The jump moves the caster, while position stays where the smoke stopped.
                        affector.Position += (float) (SpeedJump*dt)*direction;
                        return true;
                    }

                    // The hit rectangle is measured from the smoke's final position, not from the
                    // caster.
                    var rectPosition2 = hitRectOffset;
                    rectPosition2.Rotate(direction);
                    rectPosition2 += position;
                    var rect2 = new RectangleOriented(rectPosition2, hitRectSize, direction);
                    var unitAffector2 = world.GetUnit(unitIndex);
                    var heroesStateUnitStartIdx2 = world.unitsIndexByType[(int) UnitType.Hero];
                    var monstersStateUnitStopIdx2 = world.unitsIndexByType[(int) UnitType.Neutral];
                    for (int i = heroesStateUnitStartIdx2; i < monstersStateUnitStopIdx2; i++)
                    {
                        var target = world.GetUnit(i);
                        var targetState = state.GetUnit(i);
                        if (target.IsInTeam(unitAffector2) || targetState.Untargetable || !targetState.IsAlive())
                        {
                            continue;
                        }

                        if (!rect2.IsRoughlyIntersect(targetState.Position, target.states.size))
                        {
                            continue;
                        }

                        var hpChange = targetState.Demage(Demage);
                        state.events.Push(new EventInterraction(unitIndex, i, -hpChange));

                        // Only the first enemy found is hit. The dispatch ends whether or not
                        // anything was hit.
                        affector.SetSlotSynonim(ToSlot, FromSlot, state.time + ReplaceTime);
                        break;
                    }
                    return false;

                }

                public IDispatch Copy()
                {
                    return new DispatchAvenger3(unitIndex, direction, position, inJump, age);
                }
            }
        }
    }
}
