/*
 * Keeps one spell id per battle type for each hero description id. Init feeds server HeroSpell
 * items through SetHeroSpell, which creates a hero's list on first use and overwrites any entry
 * with the same battle type, so a later duplicate wins. GetHeroPower finds a pair with a linear
 * scan of that hero's short list.
 */
using System.Collections.Generic;

using Shared.Meta;
using Shared.Protocol.PlayerContext;

public class HeroesPowers
{
    private Dictionary<short, List<SummonersPowerInfo>> mPowers = new Dictionary<short, List<SummonersPowerInfo>>();

    public void Init(HeroSpells data)
    {
        // A null set or a null item array leaves existing entries as they are; Init never clears
        // earlier mappings.
        if (data == null || data.Items == null)
        {    
            return;
        } 

        for (int i = 0; i < data.Items.Length; ++i)
        {
            HeroSpell summonerInfo = data.Items[i];
            SetHeroSpell(summonerInfo.heroDescriptionId, summonerInfo.battleType, summonerInfo.descriptionId);
        }
    }

    public void SetHeroSpell(short heroDescId, BattleType battleType, short spellId)
    {    
        List<SummonersPowerInfo> powersInfo = null;
        if (!mPowers.TryGetValue(heroDescId, out powersInfo))
        {
            powersInfo = new List<SummonersPowerInfo>();
            mPowers.Add(heroDescId, powersInfo);
        }

        SummonersPowerInfo powerInfo = null;
        for (int i = 0; i < powersInfo.Count; ++i)
        {
            powerInfo = powersInfo[i];
            if (powerInfo.battleType == battleType)
            {
                powerInfo.descId = spellId;
                return;
            }
        }

        powerInfo = new SummonersPowerInfo();
        powerInfo.battleType = battleType;
        powerInfo.descId = spellId;
        powersInfo.Add(powerInfo);
    }

    public short GetHeroPower(short heroDescId, BattleType battleType)
    {
        List<SummonersPowerInfo> powersInfo;
        if (mPowers.TryGetValue(heroDescId, out powersInfo))
        {
            for (int i = 0; i < powersInfo.Count; ++i)
            {
                if (powersInfo[i].battleType == battleType)
                {
                    return powersInfo[i].descId;
                }
            }
        }
        
        // An unknown hero, or a battle type with no entry for that hero, returns 1 instead of
        // failing.
        return 1;
    }
}
