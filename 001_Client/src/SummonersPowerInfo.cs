/*
 * Plain data pairing a battle type with a short descId.
 */
using Shared;
using Shared.Meta;

public class SummonersPowerInfo
{
    public BattleType battleType;
    public short descId;
}
