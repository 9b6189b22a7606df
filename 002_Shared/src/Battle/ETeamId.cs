namespace Shared.Battle
{
    /// <summary>
    /// The two opposing teams of a battle by their team id (team 0 holds the neutrals; a PVE
    /// win goes to team 1).
    /// </summary>
    public enum ETeamId
    {
        Left = 1,
        Right = 2
    }
}
