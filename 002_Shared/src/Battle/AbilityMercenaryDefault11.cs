/*
 * Builds DispatchMercenaryDefault11 against a target unit, carrying a velocity vector. Apply uses
 * a zero vector and age 0. BuildDispatches also writes a slow status into unitsStates for each
 * mapped unit under a blinkable-tagged status. It adds a DispatchStatusMercenary1Slow for each
 * such unit before deciding whether to rebuild the main dispatch.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected class AbilityMercenaryDefault11 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        public AbilityMercenaryDefault11(int castTime) : base(castTime)
        {
        }

        public bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world)
        {
          DispatchMercenaryDefault11 dispatch = new DispatchMercenaryDefault11(unitIndex, target.targetIndex, new Vector2D(), 0);
          state.dispatches.Push(dispatch);
          return true;
        }

        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world,
          StateUnit[] unitsStates)
        {
          if (buildData.ability == null) return;

          if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out int unitIndex)) return;

          if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out int targetIndex)) return;

          int age = buildData.ability.Age.MilliSeconds;

          MoveStatus moveStatus = null;
          //find move status
          for (int i = 0; i < buildData.statuses.Count; i++)
          {
            BaseStatus status = buildData.statuses[i];

            // This runs for every status whatever its target, ahead of the caster filter below.
            // The slow records the caster index and expires 2000 ms after the current tick start.
            if (status.HasTags((byte)Ai.STATUS_TAG.TAG_BLINKABLE))
            {
              if (idMap.TryGetValue(status.Target.Id, out int unitIndex2))
              {
                unitsStates[unitIndex2].StatusMercenarySlow = new StatusData((byte)Ai.STATUS_TAG.TAG_BLINKABLE, unitIndex, iWorld.TickStart.MilliSeconds + 2000);
                dispatches.Add(new DispatchStatusMercenary1Slow(unitIndex2));
              }
            }

            // There is no break, so the last MoveStatus on the caster is the one used.
            if (!status.Target.Id.Equals(buildData.ability.Caster.UnitId)) continue;
            if (!(status is MoveStatus)) continue;
            moveStatus = (MoveStatus)status;
          }

          // Without a move status, the main dispatch is rebuilt only within 300 ms of the cast.
          // Slow dispatches added above stay in the list either way.
          if (age > 300 && moveStatus == null) return;

          Vector2D direction = new Vector2D();
          if (moveStatus != null)
          {
            // The move displacement is scaled by a fixed factor. With no move status, the vector
            // stays zero, as in Apply.
            direction = WorldStateBuilder.Convert(moveStatus.Trajectory.EndPosition - moveStatus.Trajectory
                                                    .StartPosition) * 0.001764706f;
          }

          IDispatch sDispatch = new DispatchMercenaryDefault11(unitIndex, targetIndex, direction, age);
          dispatches.Add(sDispatch);
        }
      }
    }
  }
}
