/*
 * Key for the result value of an end-battle action.
 */
namespace Shared.Battle
{
    public static class ScenarioActionEndBattleConstants
    {
        public const string RESULT = "Result";
    }
}
