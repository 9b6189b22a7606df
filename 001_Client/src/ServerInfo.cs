/// <summary>
/// Address, name and key of a meta or battle server, as login and the battle node answer give
/// them.
/// </summary>
public class ServerInfo
{
    public string ServerAddress;
    public string ServerName;
    public string ServerKey;
}
