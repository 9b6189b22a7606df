/*
 * Small per-player selection payloads: a chosen hero id, a raw rune byte array and a chosen spell
 * id. Each is keyed by a long player id, which is always written first.
 */
namespace Shared.Protocol {

public class SelectedHero : Shared.BinarySerializer.IDataStruct {

    public long playerId;
    public short heroId;


    public SelectedHero() { }

    public SelectedHero(long playerId, short heroId) {
        this.playerId = playerId;
        this.heroId = heroId;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref playerId);
        dst.Add(ref heroId);
        return true;
    }

    /// <summary>
    /// Compares both ids, so other must be non-null. This is a separate method, not an override of
    /// Equals, so == and collections still use reference equality.
    /// </summary>
    public bool Equal(SelectedHero other) {
        return other.heroId == heroId && other.playerId == playerId;
    }

    public override string ToString() {
        return string.Format("pid: {0}, hid: {1}", playerId, heroId);
    }
}

public class SelectedRunes : Shared.BinarySerializer.IDataStruct {

    public long playerId;
    /// <summary>
    /// Rune choices as raw bytes, written as one array after the player id.
    /// </summary>
    public byte[] runes;


    public SelectedRunes() { }

    public SelectedRunes(long playerId, byte[] runes) {
        this.playerId = playerId;
        this.runes = runes;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref playerId);
        dst.Add(ref runes);
        return true;
    }
}

public class SelectedSummonersPower : Shared.BinarySerializer.IDataStruct {
    public long playerId;
    public short spellId;

    public SelectedSummonersPower() { }

    public SelectedSummonersPower(long playerId, short spellId) {
        this.playerId = playerId;
        this.spellId = spellId;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref playerId);
        dst.Add(ref spellId);
        return true;
    }
}
} // namespace Shared.Protocol
