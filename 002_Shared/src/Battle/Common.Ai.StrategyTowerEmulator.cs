/*
 * Emulates a tower's targeting and firing. Each Tick keeps a current target index. A non-hero
 * target is switched to an enemy hero in range that appears in the state's events hitting a
 * friendly hero. Targets that become invalid or leave range are dropped, a new target is searched
 * for no more often than every SelectTargetDelay time units, and the shot ability on slot 0 is
 * pushed when ready. The copy constructor and Fill carry over the unit, target and next scan time,
 * so a copy continues from the same point.
 */
using DBG;

namespace Shared.Battle
{
  public abstract partial class Common
  {
    protected partial class Ai
    {
      protected class StrategyTowerEmulator
      {
        private const int SHOT_SLOT_ID = 0;
        private const int SelectTargetDelay = 250;

        public int selfIndex;
        /// <summary>
        /// A negative value means no target.
        /// </summary>
        private int targetIndex;
        /// <summary>
        /// Earliest time at which FindTarget may run again.
        /// </summary>
        private int findTargetTime;

        public StrategyTowerEmulator(StrategyTowerEmulator strategy)
        {
          Fill(strategy);
        }

        public StrategyTowerEmulator(int selfIndex, int targetIndex, int findTargetTime)
        {
          this.selfIndex = selfIndex;
          this.targetIndex = targetIndex;
          this.findTargetTime = findTargetTime;
        }

        public void Fill(StrategyTowerEmulator tStrategy)
        {
          this.selfIndex = tStrategy.selfIndex;
          this.targetIndex = tStrategy.targetIndex;
          this.findTargetTime = tStrategy.findTargetTime;
        }

        public int GetTargetIndex ()
        {
          return targetIndex;
        }

        /// <summary>
        /// Returns false when the tower is dead or has no target after the scan, true otherwise,
        /// including while busy or while the shot is still reloading.
        /// </summary>
        public bool Tick(CommandQueue commandQueue, World world, StateWorld state, int dt)
        {
          var self = world.GetUnit(selfIndex);
          var selfState = state.GetUnit(selfIndex);
          if (!selfState.IsAlive())
          {
            return false;
          }

          AbilitySlot slot = self.GetActiveSlot(SHOT_SLOT_ID);
          // The range comes from the first ability description of the shot slot.
          float attackRange = slot.GetAbilityDescription(0).GetRange();

          // Hero retargeting only runs while a target is held; with none, only FindTarget can pick
          // one.
          if (targetIndex >= 0)
          {
            Unit target = world.GetUnit(targetIndex);
            // While the target is not a hero, an enemy hero in range hitting a friendly hero
            // becomes the new target; the last such event wins.
            if (target.unitType != UnitType.Hero)
            {
              int cEvent = state.GetEventCount();
              for (int i = 0; i < cEvent; i++)
              {
                EventInterraction eventInterraction = state.GetEvent(i);
                if (eventInterraction.affectorIndex < 0 || eventInterraction.targetIndex < 0)
                {
                  continue;
                }

                var eventAffector = world.GetUnit(eventInterraction.affectorIndex);
                if (eventAffector.IsInTeam(self) || eventAffector.unitType != UnitType.Hero)
                {
                  continue;
                }
                var eventTarget = world.GetUnit(eventInterraction.targetIndex);
                if (!eventTarget.IsInTeam(self) || eventTarget.unitType != UnitType.Hero)
                {
                  continue;
                }

                StateUnit eventAffectorState = state.GetUnit(eventInterraction.affectorIndex);
                if (!eventAffectorState.IsAlive())
                {
                  continue;
                }

                // The affector's size widens the range, and squared lengths avoid a square root.
                // Example: range 5 and size 1 compare squared distance against 36.
                float checkRange = attackRange + eventAffector.states.size;
                if ((eventAffectorState.Position - selfState.Position).Magnitude2() > checkRange * checkRange)
                {
                  continue;
                }

                targetIndex = eventInterraction.affectorIndex;
              }
            }
          }

          // While busy, the target is kept and nothing is pushed, but the tower still reports
          // itself active.
          if (selfState.BusyToTime > state.time)
          {
            return true;
          }

          if (targetIndex >= 0)
          {
            // check target can attack
            Unit target = world.GetUnit(targetIndex);
            StateUnit targetState = state.GetUnit(targetIndex);
            float checkRange = attackRange + target.states.size;
            if (!targetState.IsValidTargetFor(self.team.id) || (selfState.Position - targetState.Position).Magnitude2() > checkRange * checkRange)
            {
              // Clearing here lets the scan below pick a replacement in the same Tick if
              // findTargetTime has passed.
              targetIndex = -1;
            }
          }

          if (targetIndex < 0 && state.time >= findTargetTime)
          {
            targetIndex = FindTarget(attackRange, self, selfState, world, state);
            // The delay applies even when nothing was found, so an empty scan is retried 250 time
            // units later.
            findTargetTime = state.time + SelectTargetDelay;
          }

          if (targetIndex >= 0)
          {
            StateUnit targetState = state.GetUnit(targetIndex);
            if (state.time >= selfState.GetSlotState(slot, state.time).readiness)
            {
              commandQueue.PushCommandAbility(selfIndex, SHOT_SLOT_ID, new AbilityTarget(targetIndex, targetState.Position));
            }
            return true;
          }

          return false;
        }

        /// <summary>
        /// Returns the lowest index that is an enemy, a valid target and inside range plus its
        /// size, or -1 when none is.
        /// </summary>
        private int FindTarget(float attackRange, Unit self, StateUnit selfState, World world, StateWorld state)
        {
          // Towers are assumed to occupy the unit index range from Tower up to, not including,
          // Creep.
          int beg = world.unitsIndexByType[(int)UnitType.Tower];
          int end = world.unitsIndexByType[(int)UnitType.Creep];
          for (int i = beg; i < end; i++)
          {
            Unit target = world.GetUnit(i);
            if (target.IsInTeam(self)) continue;

            StateUnit targetState = state.GetUnit(i);
            if (!targetState.IsValidTargetFor(self.team.id)) continue;

            float checkRange = attackRange + target.states.size;
            if ((selfState.Position - targetState.Position).Magnitude2() > checkRange * checkRange) continue;

            return i;
          }
          return -1;
        }
      }
    }
  }
}
