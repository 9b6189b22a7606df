/// <summary>
/// The player's common values as the meta server pushes them in the player context.
/// </summary>
public class CommonData
{
    public string PlayerName;
    public string FacebookID;
    public int Conversions;
    public short PlayerLevel;
    public long BattleId;
    public bool WaitMakeTeam;
    public int SessionOrderId;

    public int GemsBalance;
    public int CoinsBalance;
    public int UncomBalance;
    public int RareBalance;

    public int SyncPvpWins;
    public int SyncPvpDefeats;
    public int SyncPvpLeaves;
    public int AsyncPvpWins;
    public int AsyncPvpDefeats;
}

/// <summary>
/// One hero the player owns, with its level and experience.
/// </summary>
public struct HeroData
{
    public short ID;
    public short Level;
    public short RunesLevel;
    public int experience;
    public int experienceStartLevel;
    public int experienceEndLevel;
}

public struct RuneData
{
    public short RuneID;
}

/// <summary>
/// The runes a hero wears now.
/// </summary>
public struct ActiveRuneData
{
    public short HeroID;
    public RuneData[] Runes;
}

/// <summary>
/// A named set of runes of a hero; one set of a hero is its default.
/// </summary>
public struct RuneSetData
{
    public short RuneSetID;
    public string Name;
    public bool IsDefault;
    public RuneData[] Runes;
}

public struct HeroRuneSetsData
{
    public short HeroID;
    public RuneSetData[] RuneSets;
}

/// <summary>
/// How many friends are online and whether a friendship invite waits for an answer.
/// </summary>
public struct FriendsData
{
    public int onlineFriendCount;
    public bool hasUnconfirmInvite;
}
