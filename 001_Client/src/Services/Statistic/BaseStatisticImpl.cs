/*
 * Base for statistic collectors, giving each subclass the shared statistic sink.
 */
namespace Services.Statistic
{
    abstract class BaseStatisticImpl
    {
        protected ICommonStatistic mStatistic;

        protected BaseStatisticImpl(ICommonStatistic statistic)
        {
            mStatistic = statistic;
        }
    }
}
