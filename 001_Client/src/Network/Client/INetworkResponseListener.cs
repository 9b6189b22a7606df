namespace Network.Client
{
    /// <summary>
    /// Owner of meta queries and local response handlers; removing an owner's handlers drops its
    /// pending replies.
    /// </summary>
    public interface INetworkResponseListener
    {
    }
}
