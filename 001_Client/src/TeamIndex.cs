/// <summary>
/// A team's index in the battle topology (PlayerRole.TeamId) as the scoreboard lays the teams out.
/// </summary>
public enum TeamIndex
{
    Left,
    Right
}
