/*
 * Reports asset bundle loading as a pair of begin and end statistic events, timing each load with
 * a tracker keyed by the bundle name.
 */
namespace Services.Statistic
{
    using System.Collections.Generic;

    internal class AssetStatistic : BaseStatisticImpl, IAssetStatistic
    {
        private const string EVT_BEGIN = "beginBundleLoad";
        private const string EVT_END = "endBundleLoad";

        public AssetStatistic(ICommonStatistic statistic)
            : base(statistic)
        {
        }

        void IAssetStatistic.BeginBundleLoad(bool fromInet, string name, bool isWiFi)
        {
            // The timer key combines the end event name with the bundle name. EndBundleLoad pops
            // the same key, so both calls must pass the same name, while loads of different
            // bundles are timed separately.
            mStatistic.PushTimeTracking(EVT_END + ":" + name);
            var data = new Dictionary<string, object>
            {
                { "name", name },
                { "fromInet", fromInet },
                { "inetType", NetworkType(isWiFi) }
            };
            mStatistic.SendEvent(EVT_BEGIN, data, StatisticExtraDataFlags.None);
        }

        void IAssetStatistic.EndBundleLoad(bool status, bool fromInet, string name, bool isWiFi, ulong downloadSize, float progress)
        {
            long time = mStatistic.PopTimeTracking(EVT_END + ":" + name);
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "name", name },
                { "fromInet", fromInet },
                { "status", status },
                { "durationMs", time },
                { "inetType", NetworkType(isWiFi) },
                { "progress", progress }
            };
            // Speed is size divided by the tracked time; for example, 2000000 over 500 gives 4000.
            // A time of 0 or less leaves speed out of the event.
            if (time > 0)
            {
                data["speed"] = (float)downloadSize / time;
            }
            mStatistic.SendEvent(EVT_END, data, StatisticExtraDataFlags.None);
        }

        private string NetworkType(bool isWiFi)
        {
            return isWiFi ? "WiFi" : "DataNetwork";
        }
    }
}
