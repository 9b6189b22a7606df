/*
 * Gathers nine statistic interfaces as read-only properties. Battle quality reporting comes
 * through BattleStatistic, which extends IBattleQualityStatistic.
 */
using Services.Statistic;
namespace Services.Statistic
{
    public interface IStatisticProvider
    {
        IUIStatistic UiStatistic{get;}
        IPromoCodeActivation PromoCodeActivation {get;}
        ISpStatistic SummonersPower {get;}
        ICommonStatistic CommonStatistic {get;}

        IBattleStatistic     BattleStatistic   {get;}
        IFacebookStatistic   Facebook          {get;}
        IAssetStatistic      Assets {get;}
        IMetaStatistic Meta {get;}
        IMatchMakerStatistic MatchMaker { get; }
    }
}
