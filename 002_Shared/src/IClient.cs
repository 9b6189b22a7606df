namespace Shared
{
    /// <summary>
    /// Id kind of a player connected to a battle: IDLong&lt;IClient&gt; holds the player id.
    /// </summary>
    public interface IClient
    {
    }
}
