/*
 * Carries online statistics as a binary-serializable reply: two integers, Common then Battle,
 * followed by a nested matchmaker statistics struct, in that exact order. The parameterless
 * constructor leaves every field at its default for Serialize to fill.
 */
namespace Shared.Protocol {

public class OnlineStatisticsResponse : Shared.BinarySerializer.IDataStruct {
    public int Common;
    public int Battle;
    public Shared.Meta.MatchmakerStatData.MatchmakerHoarder MatchMaker;

    public OnlineStatisticsResponse() { }

    public OnlineStatisticsResponse(int common, int battle, Shared.Meta.MatchmakerStatData.MatchmakerHoarder matchMaker) {
        this.Common = common;
        this.Battle = battle;
        this.MatchMaker = matchMaker;
    }

    #region IDataStruct implementation

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref this.Common);
        dst.Add(ref this.Battle);
        dst.Add<Shared.Meta.MatchmakerStatData.MatchmakerHoarder>(ref this.MatchMaker);
        return true;
    }

    #endregion
}
} // namespace Shared.Protocol
