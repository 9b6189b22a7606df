/*
 * Reports the start and outcome of connecting to a meta host.
 */
namespace Services.Statistic
{
    public interface IMetaStatistic
    {
        void BeginConnectMeta(string host);
        void EndConnectMeta(string host, bool status);
    }
}
