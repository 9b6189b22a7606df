namespace Shared.Battle
{
    /// <summary>
    /// The result the end-battle action of a scenario sets; the stored scenario data holds it as
    /// an integer under ScenarioActionEndBattleConstants.RESULT.
    /// </summary>
    public enum EndBattleResult
    {
        Win = 0,
        Lose = 1
    }
}
