/*
 * Slides the caster at a fixed velocity for lifeTime ms. On the tick that time runs out, it stuns
 * and damages the unit at targetIndex, then ends. lifeTime is the time remaining, so Copy passes
 * it back unchanged.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class DispatchDemolisher3 : IDispatch
            {
                const int Demage = 74;
                const int StunTime = 1000;

                readonly int unitIndex;
                readonly int targetIndex;
                readonly Vector2D speed;
                int lifeTime;


                public DispatchDemolisher3(int unitIndex, int targetIndex, Vector2D speed, int lifeTime)
                {
                    this.unitIndex = unitIndex;
                    this.targetIndex = targetIndex;
                    this.speed = speed;
                    this.lifeTime = lifeTime;
                }

                public bool Tick(StateWorld state, World world, int dt)
                {
                    if (!state.GetUnit(unitIndex).IsAlive())
                    {
                        // A dead caster ends the slide with no hit; lifeTime 0 marks it spent.
                        lifeTime = 0;
                        return false;
                    }
                    
                    StateUnit stateUnit = state.GetUnit(unitIndex);

                    // Clamping dt makes total travel exactly speed times the starting lifeTime:
                    // 100 ms left with dt 33 moves for 33, 33, 33 and then 1 ms.
                    dt = System.Math.Min(dt, lifeTime);

                    stateUnit.Position += speed * dt;
                    lifeTime -= dt;

                    // The hit lands on the final clamped step, wherever the caster and target then
                    // stand.
                    if (lifeTime <= 0)
                    {
                        StateUnit targetStateUnit = state.GetUnit(targetIndex);

                        targetStateUnit.BusyToTime = System.Math.Max(targetStateUnit.BusyToTime, state.time + StunTime);

                        int realDemage = targetStateUnit.Demage(Demage);
                        state.events.Push(new EventInterraction(unitIndex, targetIndex, -realDemage));

                        return false;
                    }

                    return true;
                }

                public IDispatch Copy()
                {
                    return new DispatchDemolisher3(unitIndex, targetIndex, speed, lifeTime);
                }
            }
        }
    }
}
