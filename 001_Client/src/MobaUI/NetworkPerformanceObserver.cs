using System.Text;
using Network.Client;

namespace MobaUI
{
    /// <summary>
    /// Writes the network figures of the battle connection under the dashboard's text.
    /// </summary>
    public class NetworkPerformanceObserver
    {
        public INetworkStatDataProvider NetworkStatDataProvider;

        public void CollectData(ref StringBuilder builder)
        {
            // Nothing is written before a battle connection hands over its provider.
            if (NetworkStatDataProvider == null)
                return;

            NetworkStatData data = NetworkStatDataProvider.NetworkStatData;
            builder.AppendLine("Ping: " + data.Ping);
            builder.AppendLine("PingDelta: " + data.PingDelta);
            builder.AppendLine("IncomingKb: " + ((int)(data.IncomingKb * 100)) / 100.0);
        }
    }
}
