/*
 * String keys for a set-passability action: the conditional area id, a passable flag, and the team
 * and passable masks.
 */
using Geom2d;

namespace Shared.Battle
{
    public static class ScenarioActionSetPassabilityConstants
    {
        public const string CONDITIONAL_AREA_ID = "ConditionalAreaID";
        public const string PASSABLE = "Passable";
        public const string TEAM_MASK = "TeamMask";
        public const string PASSABLE_MASK = "PassableMask";
    }
}
