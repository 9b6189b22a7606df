/*
 * Holds the player-context payloads: level data, the common player record, heroes with their runes
 * and spells, and PvE mission progress. LevelData is the shared base. Common, Hero and Player
 * extend it and call its Serialize, and where each one makes that call fixes where the four level
 * fields sit in its layout. ArrayOf wraps a typed array so that lists of heroes, spells and
 * missions serialize as one array field and can print their items. The order of calls inside each
 * Serialize is the wire layout, so reader and writer must match call for call.
 */
namespace Shared.Protocol.PlayerContext {

/// <summary>
/// Base for the typed list payloads below. The whole list goes through the serializer as one array
/// field, and the subclasses here add only constructors and a labelled ToString.
/// </summary>
public abstract class ArrayOf<T> : Shared.BinarySerializer.IDataStruct
    where T : Shared.BinarySerializer.IDataStruct
{
    public T[] Items;

    public ArrayOf() {}
    public ArrayOf(T[] items) { Items = items; }

    #region IDataStruct implementation
    /// <summary>
    /// Virtual so that a subclass could put its own fields around the array; none of the subclasses
    /// in this file override it.
    /// </summary>
    public virtual bool Serialize(Shared.BinarySerializer.IBinarySerializer saver) {
        saver.Add(ref Items);
        return true;
    }
    #endregion
    /// <summary>
    /// Null and zero-length arrays both print as "[Array] EMPTY". Otherwise each item's own
    /// ToString is called, so every item must be non-null. Two items a and b give "[Array]{  a; b;
    /// }".
    /// </summary>
    public override string ToString() {
        string str = "[Array]";
        if(Items == null || Items.Length == 0)
            str += " EMPTY";
        else
        {
            str += "{ ";
            foreach(var x in Items)
            {
                str += string.Format(" {0};", x.ToString());
            }
            str += " }";
        }
        return str;
    }
}

/// <summary>
/// Level progress shared by Common, Hero and Player: the current level, total experience and the
/// experience bounds of that level. They are written as short, int, int, int in that order.
/// </summary>
public class LevelData : Shared.BinarySerializer.IDataStruct {
    public short Level;
    public int Experience;
    public int ExperienceStartLevel;
    public int ExperienceEndLevel;

    public LevelData() { }

    public LevelData(short level, int experience,
                     int experienceStartLevel, int experienceEndLevel)
    {
        Level = level;
        Experience = experience;
        ExperienceStartLevel = experienceStartLevel;
        ExperienceEndLevel = experienceEndLevel;
    }

    public virtual bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref Level);
        dst.Add(ref Experience);
        dst.Add(ref ExperienceStartLevel);
        dst.Add(ref ExperienceEndLevel);
        return true;
    }
}

/// <summary>
/// Player-wide record: name, battle state, four currency balances, a social id, conversions and PvP
/// tallies, plus the inherited level fields.
/// </summary>
public class Common : LevelData {
    public string PlayerName;
    public long BattleId;
    public bool WaitMakeTeam;
    public int SessionOrderId;

    public int GemsBalance;
    public int CoinsBalance;
    public int UncomBalance;
    public int RareBalance;

    public string FacebookId;
    public int Conversions;

    public int SyncPvpWins;
    public int SyncPvpDefeats;
    public int SyncPvpLeaves;
    public int AsyncPvpWins;
    public int AsyncPvpDefeats;

    public Common() {}

    /// <summary>
    /// The layout differs from declaration order. SessionOrderId is written after the PvP counters,
    /// and the four LevelData fields come last, after every Common field, whereas Hero and Player
    /// write them first.
    /// </summary>
    public override bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref PlayerName);
        dst.Add(ref BattleId);
        dst.Add(ref WaitMakeTeam);

        dst.Add(ref GemsBalance);
        dst.Add(ref CoinsBalance);
        dst.Add(ref UncomBalance);
        dst.Add(ref RareBalance);

        dst.Add(ref FacebookId);
        dst.Add(ref Conversions);

        dst.Add(ref SyncPvpWins);
        dst.Add(ref SyncPvpDefeats);
        dst.Add(ref SyncPvpLeaves);
        dst.Add(ref AsyncPvpWins);
        dst.Add(ref AsyncPvpDefeats);
        dst.Add(ref SessionOrderId);
        if (!base.Serialize(dst)) return false;

        return true;
    }

    /// <summary>
    /// Format indices do not follow argument order. SessionOrderId is argument 15 but is shown
    /// second, and BattleId and WaitMakeTeam (5 and 6) are shown before the balances (1 to 4).
    /// </summary>
    public override string ToString() {
        return string.Format(
            "[Common] PlayerName = '{0}'; SessionOrderId = '{15}'; BID = '{5}'; WMT = '{6}'; Balance: (Gems = '{1}'; Coins = '{2}'; Uncom = '{3}'; Rare = '{4}'); Conv = '{7}'; Experience = '{8}'; Level = '{9}'; SyncPvp: (Wins = '{10}'; Defeats = '{11}'; Leaves = '{12}'); AsyncPvp: (Wins = '{13}'; Defeats = '{14}')",
            PlayerName, GemsBalance, CoinsBalance, UncomBalance, RareBalance, BattleId, WaitMakeTeam, Conversions, Experience, Level, SyncPvpWins, SyncPvpDefeats, SyncPvpLeaves, AsyncPvpWins, AsyncPvpDefeats, SessionOrderId
        );
    }
}

/// <summary>
/// Pairs one hero's active runes with its rune sets; both are written as nested structs, active
/// runes first.
/// </summary>
public class HeroRunesData : Shared.BinarySerializer.IDataStruct {
    public HeroActiveRunes HeroRunes;
    public HeroRuneSets HeroRuneSets;

    public HeroRunesData() {}

    #region IDataStruct implementation

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add<HeroActiveRunes>(ref HeroRunes);
        dst.Add<HeroRuneSets>(ref HeroRuneSets);
        return true;
    }

    #endregion

    public override string ToString() {
        return string.Format("[HeroRunesData] {0}; {1}", HeroRunes, HeroRuneSets);
    }
}

/// <summary>
/// Per-hero level data plus the hero id, a rune level and a second LevelData snapshot in
/// OldLevelData.
/// </summary>
public class Hero : LevelData {
    public short Id;
    public short RunesLevel;
    public LevelData OldLevelData;

    public Hero()
    {}

    public Hero(short id, short level, short runesLevel,
                int experience, int experienceStartLevel, int experienceEndLevel)
        :base(level, experience, experienceStartLevel, experienceEndLevel)
    {
        Id = id;
        RunesLevel = runesLevel;
    }

    /// <summary>
    /// Base level fields go first, then Id, RunesLevel and the nested OldLevelData. The early
    /// return hands a base failure straight to the caller.
    /// </summary>
    public override bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        if(!base.Serialize(dst))
            return false;
        dst.Add(ref Id);
        dst.Add(ref RunesLevel);
        dst.Add<LevelData>(ref OldLevelData);
        return true;
    }

    /// <summary>
    /// Gives the fraction of the current level completed: (Experience - ExperienceStartLevel) /
    /// (ExperienceEndLevel - ExperienceStartLevel). With bounds 100 and 200 and 150 experience it
    /// gives 0.5, and equal bounds return 1 instead of dividing by zero. The result is not clamped,
    /// so experience outside the bounds gives a value below 0 or above 1. Each read also writes a
    /// debug log line.
    /// </summary>
    public float Progress {
        get {
            global::Log.d("Progress for {0}", this);
            int difference = ExperienceEndLevel - ExperienceStartLevel;
            if(difference == 0) return 1f;
            // Casting one operand to float keeps the division fractional; with all ints, 50 / 100
            // would give 0.
            return (this.Experience - (float)this.ExperienceStartLevel)
                /
                difference;
        }
    }

    public override string ToString() {
        return string.Format("[Hero] ID = {0}; Level = {1}; Runes Level = {2}; Experience = {3}; ExperienceStartLevel = {4}; ExperienceEndLevel = {5}",
            Id, Level, RunesLevel, Experience, ExperienceStartLevel, ExperienceEndLevel);
    }
}

public class Heroes : ArrayOf<Hero> {
    public Heroes()
        : base()
    {}

    public Heroes(Hero[] items)
        : base(items)
    {}

    public override string ToString() {
        return string.Format("[Heroes] {0}", base.ToString());
    }
}

/// <summary>
/// Rune list tied to one hero. It extends Runes and writes HeroId ahead of everything the base
/// class writes.
/// </summary>
public class HeroActiveRunes : Runes {
    public short HeroId;

    public HeroActiveRunes()
    {}
    public HeroActiveRunes(short heroId, Rune[] items)
        : base(items)
    {
        HeroId = heroId;
    }
    public override bool Serialize(Shared.BinarySerializer.IBinarySerializer saver)
    {
        saver.Add(ref HeroId);
        base.Serialize(saver);
        return true;
    }

    public override string ToString()
    {
        return string.Format("[HeroActiveRunes] HID: {0}; {1}", HeroId, base.ToString());
    }
}

/// <summary>
/// Links a hero description id to a spell description id for one battle type. ToString labels
/// descriptionId as PowerId.
/// </summary>
public class HeroSpell : Shared.BinarySerializer.IDataStruct
{
    public short heroDescriptionId;
    public Shared.Meta.BattleType battleType;
    public short descriptionId;

    public HeroSpell() { }
    public HeroSpell(short heroDescriptionId, Shared.Meta.BattleType battleType, short descriptionId)
    {
        this.heroDescriptionId = heroDescriptionId;
        this.battleType = battleType;
        this.descriptionId = descriptionId;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst)
    {
        dst.Add(ref heroDescriptionId);
        // The battle type travels as one byte between the two short ids. It is cast back after
        // Add, so a byte that Add replaces lands in battleType.
        byte bt = (byte)battleType;
        dst.Add(ref bt);
        battleType = (Shared.Meta.BattleType) bt;
        dst.Add(ref descriptionId);
        return true;
    }

    public override string ToString() {
        return string.Format("[HeroSpell] HeroId: {0} BattleType: {1}; PowerId = {2}",
            heroDescriptionId, battleType, descriptionId);
    }
}

public class HeroSpells : ArrayOf<HeroSpell>
{
    public HeroSpells()
        : base()
    { }

    public HeroSpells(HeroSpell[] items)
        : base(items)
    { }

    public override string ToString() {
        return string.Format("[HeroSpells] {0}", base.ToString());
    }
}

/// <summary>
/// Account-level progress: the inherited level fields followed by a nested OldLevelData snapshot.
/// This is the same trailing shape as Hero, without the hero fields.
/// </summary>
public class Player : LevelData {
    public LevelData OldLevelData;

    public Player() {}

    public Player(short level, int experience,
                  int experienceStartLevel, int experienceEndLevel)
        : base(level, experience, experienceStartLevel, experienceEndLevel)
    {}

    public override bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        if(!base.Serialize(dst))
            return false;
        dst.Add<LevelData>(ref OldLevelData);
        return true;
    }
}

public class PveMissions : ArrayOf<PveMission>
{
    public PveMissions()
        : base()
    {}
    public PveMissions(PveMission[] missions)
        : base(missions)
    { }

    public override string ToString()
    {
        return string.Format("[PveMissions] {0}", base.ToString());
    }
}

/// <summary>
/// Progress on one PvE mission, keyed by its string id, with attempts, a completion flag and stars
/// in that wire order.
/// </summary>
public class PveMission : Shared.BinarySerializer.IDataStruct
{
    public string MissionId;
    public short Attempts;
    public bool Completed;
    public short Stars;

    public PveMission()
    {}

    #region IDataStruct implementation

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst)
    {
        dst.Add(ref MissionId);
        dst.Add(ref Attempts);
        dst.Add(ref Completed);
        dst.Add(ref Stars);
        return true;
    }

    #endregion

    public override string ToString() {
        return string.Format("[PveMission] MissionId = '{0}'; Attempts = '{1}'; Completed = '{2}'; Stars = '{3}'",
            MissionId, Attempts, Completed, Stars);
    }
}

} // namespace Shared.Protocol.PlayerContext
