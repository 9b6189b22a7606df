using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        /// <summary>
        /// Restores the health of living units by their regeneration per second. A heal always
        /// restores at least 1 HP, so the fractions of each tick are gathered per unit and healed
        /// in whole points.
        /// </summary>
        protected class HealthRegenerationSystem
        {
            private readonly Dictionary<ID<IEntity>, float> mAccumulated = new Dictionary<ID<IEntity>, float>();

            public void Tick(IServerWorld world)
            {
                float seconds = (float)world.TickSpan.Length.Seconds;
                var units = world.UnitRepository.All;
                for (int i = 0; i < units.Count; ++i)
                {
                    IUnitImpl unit = units[i];
                    ITrustedUnitDefense defense = unit.TrustedUnitDefense;
                    if (!unit.IsAlive || defense.HealthRegeneration <= 0f || defense.Health >= defense.MaxHealth)
                    {
                        mAccumulated.Remove(unit.Id);
                        continue;
                    }

                    float accumulated;
                    mAccumulated.TryGetValue(unit.Id, out accumulated);
                    accumulated += defense.HealthRegeneration * seconds;
                    if (accumulated >= 1f)
                    {
                        float whole = (float)System.Math.Floor(accumulated);
                        defense.Heal(whole, true);
                        accumulated -= whole;
                    }
                    mAccumulated[unit.Id] = accumulated;
                }
            }
        }
    }
}
