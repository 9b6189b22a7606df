/// <summary>
/// A team's index in the battle topology (PlayerRole.TeamId) as the scoreboard lays the teams out;
/// team 0 is the environment's (Shared.Battle.ETeamId).
/// </summary>
public enum TeamIndex
{
    Left = 1,
    Right = 2
}
