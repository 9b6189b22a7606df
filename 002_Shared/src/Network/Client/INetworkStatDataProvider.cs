namespace Network.Client
{
	/// <summary>
	/// A connection whose ping and traffic are shown or recorded.
	/// </summary>
	public interface INetworkStatDataProvider
	{
		NetworkStatData NetworkStatData { get; }
		string HostName { get; }
	}
}
