/*
 * Progression statuses numbered from 1: Start, Complete, Fail.
 */
namespace GameAnalyticsSDK
{
    public enum GAProgressionStatus {
        Start = 1,
        Complete,
        Fail,
    }
}
