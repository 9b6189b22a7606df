/*
 * Rebuilds DispatchDemolisher3 from server data for a caster hero moving toward a target. The
 * dispatch's velocity is the caster's move trajectory scaled by SpeedScale. Its remaining lifetime
 * is MaxLifeTime minus the move status age.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    protected partial class AiTrusted : Common.Ai
    {
      protected partial class DemolisherAbility3 : AbilityAbstract, IAbility, AiTrusted.IAbilityBuilder
      {
        public void BuildDispatches(IServerWorld iWorld, List<IDispatch> dispatches, AbilityBuildData buildData, Dictionary<ID<IEntity>, int> idMap, World world,
          StateUnit[] unitsStates)
        {
          if (!idMap.TryGetValue(buildData.ability.Caster.UnitId, out int ownerIndex)) return;
          if (!idMap.TryGetValue(buildData.ability.PrimalTarget.Target.TargetAsEntity, out int targetIndex)) return;
          for (int i = 0; i < buildData.statuses.Count; i++)
          {
            BaseStatus status = buildData.statuses[i];
            // Only statuses on a hero that is the caster itself and that are MoveStatus instances
            // are considered.
            if (!status.Target.ClassType.Matches(UnitClassType.Hero)) continue;
            if (!status.Target.Id.Equals(buildData.ability.Caster.UnitId)) continue;
            var moveStatus = status as MoveStatus;
            if (moveStatus == null) continue;
            // A move status 250 ms old leaves MaxLifeTime minus 250. At or past MaxLifeTime the
            // status is skipped and the search goes on.
            int lifeTime = MaxLifeTime - moveStatus.Age.MilliSeconds;
            if (lifeTime <= 0) continue;
            Vector2D start = AiTrusted.WorldStateBuilder.Convert(moveStatus.Trajectory.StartPosition);
            Vector2D end = AiTrusted.WorldStateBuilder.Convert(moveStatus.Trajectory.EndPosition);
            Vector2D speeds = (end - start) * SpeedScale;
            IDispatch sDispatch = new DispatchDemolisher3(ownerIndex, targetIndex, speeds, lifeTime);
            dispatches.Add(sDispatch);
            // Only the first usable move status produces a dispatch.
            break;
          }
        }
      }
    }
  }
}
