/// <summary>
/// Plain data for one party member: id, name, icon path, host flag.
/// </summary>
public class PartyMemberInfo
{
    public long playerID;
    public string name;
    public string iconPath;
    public bool isHost;
}
