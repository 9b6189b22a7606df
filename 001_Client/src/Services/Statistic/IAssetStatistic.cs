/*
 * Reports the start and end of a bundle load, with the end also carrying status, size and
 * progress.
 */
namespace Services.Statistic
{
    public interface IAssetStatistic
    {
        void BeginBundleLoad(bool fromInet, string name, bool isWiFi);
        void EndBundleLoad(bool status,  bool fromInet, string name, bool isWiFi, ulong sizeInBytes, float progress);
    }
}
