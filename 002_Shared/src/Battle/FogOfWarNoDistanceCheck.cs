using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    /// <summary>
    /// The brush-only fog: range is not checked, so a unit outside a bush is seen by every team,
    /// and a unit in a bush only by a team with an observer in the same bush.
    /// </summary>
    protected partial class FogOfWarNoDistanceCheck
    {
      public const int MAX_TEAMS_COUNT = FogOfWar.MAX_TEAMS_COUNT;
      public const int MAX_UNITS_IN_TEAM_COUNT = FogOfWar.MAX_UNITS_IN_TEAM_COUNT;

      private bool ComputeVisibility(IWorld world, IUnit u, bool unitInBush, int unitBushID, TeamData[] td, int teamId)
      {
        if (u.ClassType.Matches(UnitClassType.Neutral, false) || u.Role.TeamId == teamId || !unitInBush)
        {
          return true;
        }

        TeamData foreignTeam = td[teamId];
        for (int j = 0; j < foreignTeam.Units.Count; ++j)
        {
          if (foreignTeam.Units[j].BushID == unitBushID)
          {
            return true;
          }
        }
        return false;
      }

      private struct TeamData
      {
        public List<UnitData> Units;
      }

      private struct UnitData
      {
        public int BushID;
      }
    }
  }
}
