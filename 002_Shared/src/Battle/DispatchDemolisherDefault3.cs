/*
 * Waits OffsetTime ms, then strikes once through an oriented rectangle placed at the target and
 * aligned with the caster-to-target line. Every living, targetable enemy hero that roughly touches
 * the rectangle is damaged, and the dispatch ends. The rectangle is built at hit time from both
 * units' current positions, so movement during the delay shifts where it lands.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchDemolisherDefault3 : IDispatch
            {
                public const int OffsetTime = 600;

                static readonly Vector2D rectSize = new Vector2D(1.25f, 0.75f);
                static readonly Vector2D rectOffset = new Vector2D(1, 0);


                const int Demage = 100;

                public readonly int unitIndex;
                public readonly int targetIndex;
                int age;

                public DispatchDemolisherDefault3(int unitIndex, int targetIndex, int age = 0)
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
                        // A dead caster cancels the strike; age is set to OffsetTime so GetAge
                        // reads it as finished.
                        age = OffsetTime;
                        return false;
                    }

                    age += dt;

                    if (age >= OffsetTime)
                    {
                        Unit unit = world.GetUnit(unitIndex);
                        StateUnit stateUnit = state.GetUnit(unitIndex);
                        StateUnit stateTarget = state.GetUnit(targetIndex);

                        // Direction from caster to target, at unit length: caster at (0,0) and
                        // target at (3,4) gives (0.6,0.8).
                        Vector2D direction = (stateTarget.Position - stateUnit.Position).Normalize();

                        Vector2D rectCenter = rectOffset;
                        // rectOffset is turned by direction before being added to the target's
                        // position, so the offset follows the caster-to-target line instead of a
                        // fixed world axis.
                        rectCenter.Rotate(direction);
                        rectCenter += stateTarget.Position;

                        RectangleOriented rectangle = new RectangleOriented(rectCenter, rectSize, direction);

                        int unitsBegin = world.unitsIndexByType[(int)UnitType.Hero];
                        int unitsEnd = world.unitsIndexByType[(int)UnitType.Hero + 1];
                        for (int i = unitsBegin; i < unitsEnd; i++)
                        {
                            Unit targetUnit = world.GetUnit(i);
                            StateUnit targetStateUnit = state.GetUnit(i);

                            if (targetUnit.IsInTeam(unit) || targetStateUnit.Untargetable || !targetStateUnit.IsAlive())
                                continue;

                            // The target itself is hit only if it overlaps the rectangle and
                            // passes the same enemy checks; it gets no separate damage.
                            if (!rectangle.IsRoughlyIntersect(targetStateUnit.Position, targetUnit.states.size))
                                continue;

                            // Demage to hero.
                            int realDemage = targetStateUnit.Demage(Demage);
                            state.events.Push(new EventInterraction(unitIndex, i, -realDemage));
                        }

                        return false;
                    }

                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchDemolisherDefault3(unitIndex, targetIndex, age);
                }
            }
        }
    }
}
