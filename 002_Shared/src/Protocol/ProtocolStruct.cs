/*
 * Defines the binary message bodies exchanged for battles, matchmaking, groups, presence, meta
 * commands and client requests. Every type implements IDataStruct with one Serialize method that
 * passes each field by ref to the serializer in a fixed order, and that order is the wire layout,
 * so both ends must run the same sequence. Enum fields travel as one byte and are assigned back
 * after Add, so a value the serializer fills in reaches the field. Parameterless constructors
 * leave fields at defaults for Serialize to fill, and several request types add validate methods
 * that check counts and lengths.
 */
using System;
using System.Reflection;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Shared.Protocol {
/// <summary>
/// Pairs a battle id with a node id, written in that order.
/// </summary>
public class AliveBattle : Shared.BinarySerializer.IDataStruct {
    public long battleId;
    public long nodeId;

    public AliveBattle() { }

    public AliveBattle(long battleId, long nodeId) {
        this.battleId = battleId;
        this.nodeId = nodeId;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref battleId);
        dst.Add(ref nodeId);
        return true;
    }
}


/// <summary>
/// Team list, battle script type, a node id to notify and a basket, written in that order with both
/// enums as single bytes.
/// </summary>
public class BattleCreateData : Shared.BinarySerializer.IDataStruct {
    public BattleTeam[] teams;
    public Battle.BattleScriptType location;
    public long notifyNodeId;
    public MatchMakerBasketType basket;

    public BattleCreateData() { }

    public BattleCreateData(BattleTeam[] teams, Battle.BattleScriptType location, long notifyNodeId, MatchMakerBasketType basket) {
        this.teams = teams;
        this.location = location;
        this.notifyNodeId = notifyNodeId;
        this.basket = basket;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref teams);
        // Writing the byte back after Add carries a value read from the stream into the field. The
        // cast does not check the byte against the enum's declared values.
        byte loc = (byte)location;
        dst.Add(ref loc);
        location = (Battle.BattleScriptType)loc;
        dst.Add(ref notifyNodeId);
        byte bskt = (byte)basket;
        dst.Add(ref bskt);
        basket = (MatchMakerBasketType)bskt;
        return true;
    }
}

/// <summary>
/// One side of a battle: a byte team id, its player slots and a friend group leader id.
/// </summary>
public class BattleTeam : Shared.BinarySerializer.IDataStruct {
    public class Player : Shared.BinarySerializer.IDataStruct {
        public long id;
        public bool inGroup;

        public Player() {}

        public Player(long id, bool inGroup) {
            this.id = id;
            this.inGroup = inGroup;
        }

        public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
            dst.Add(ref id);
            dst.Add(ref inGroup);
            return true;
        }

        /// <summary>
        /// Prints the id with a "g" suffix when inGroup is set, so id 42 in a group prints as
        /// "42g".
        /// </summary>
        public override string ToString() {
            return string.Format("{0}{1}", id, inGroup ? "g" : string.Empty);
        }
    }

    public byte teamId;
    public Player[] players;
    public long friendGroupLeaderId;

    public BattleTeam() { }

    public BattleTeam(byte teamId, Player[] players, long friendGroupLeaderId) {
        this.teamId = teamId;
        this.players = players;
        this.friendGroupLeaderId = friendGroupLeaderId;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref teamId);
        dst.Add(ref players);
        dst.Add(ref friendGroupLeaderId);
        return true;
    }

    /// <summary>
    /// Counts only filled slots. Null entries and ids of 0 or below are skipped, so players [5,
    /// null, 0] gives 1. The players array itself must be set, since its Length is read.
    /// </summary>
    public int getPlayerCount() {
        int res = 0;
        for(var i = 0; i < players.Length; i++) {
            if(players[i] != null && players[i].id > 0) {
                res++;
            }
        }
        return res;
    }
}

public class CheatData : Shared.BinarySerializer.IDataStruct {
    public const int MAX_LENGTH = 64;
    public string command;

    public CheatData() { }

    public CheatData(string command) {
        this.command = command;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref command);
        return true;
    }

    /// <summary>
    /// Null fails. Otherwise the trimmed command must have 1 to MAX_LENGTH (64) characters, so
    /// whitespace-only text fails while "  x  " passes as length 1. The stored command keeps its
    /// surrounding spaces.
    /// </summary>
    public bool validate() {
        if(command == null) {
            return false;
        }
        var cmd = command.Trim();
        return cmd.Length > 0 && cmd.Length <= MAX_LENGTH;
    }
}

/// <summary>
/// Team layout for one battle: the teams, battle id, script type, a confirm time, a bots flag and
/// the basket. The index helpers below treat teams[0] and teams[1] as one flat list.
/// </summary>
public class CreateTeamInfo : Shared.BinarySerializer.IDataStruct {

    public BattleTeam[] teams;
    public long battleId;
    public Battle.BattleScriptType battleType;
    public long confirmTime;
    public bool withBots;
    public MatchMakerBasketType basket;

    public CreateTeamInfo() { }

    public CreateTeamInfo(BattleTeam[] teams,
            long battleId,
            Battle.BattleScriptType battleType,
            long confirmTime,
            bool withBots,
            MatchMakerBasketType basket) {
        this.teams = teams;
        this.battleId = battleId;
        this.battleType = battleType;
        this.confirmTime = confirmTime;
        this.withBots = withBots;
        this.basket = basket;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref teams);
        dst.Add(ref battleId);
        byte bt = (byte)battleType;
        dst.Add(ref bt);
        battleType = (Battle.BattleScriptType) bt;
        dst.Add(ref confirmTime);
        dst.Add(ref withBots);
        byte bskt = (byte)basket;
        dst.Add(ref bskt);
        basket = (MatchMakerBasketType)bskt;
        return true;
    }

    /// <summary>
    /// Maps a flat index back to a player id. With 3 players in team 0, index 1 is
    /// teams[0].players[1] and index 4 becomes teams[1].players[1]. The index must lie below
    /// getPlayersCount().
    /// </summary>
    public long getPlayerIdByIndex(int index) {
        if(index < teams[0].players.Length) {
            return teams[0].players[index].id;
        }
        index -= teams[0].players.Length;
        return teams[1].players[index].id;
    }

    public int getIndexByPlayerId(long playerId) {
        int teamId;
        return getIndexByPlayerId(playerId, out teamId);
    }

    /// <summary>
    /// Inverse of getPlayerIdByIndex: it searches team 0, then team 1, and offsets a team-1 hit by
    /// team 0's length. With 3 players in team 0, a match at team-1 position 1 returns 4. teamId
    /// receives the matching team's teamId byte, not its array position, and when neither team
    /// holds the id both the result and teamId are -1.
    /// </summary>
    public int getIndexByPlayerId(long playerId, out int teamId) {
        teamId = -1;
        var index = _indexOf(teams[0].players, playerId);
        if(index < 0) {
            index = _indexOf(teams[1].players, playerId);
            if(index >= 0) {
                index += teams[0].players.Length;
                teamId = teams[1].teamId;
            }
        }
        else {
            teamId = teams[0].teamId;
        }

        return index;
    }

    /// <summary>
    /// Linear scan that returns the first matching slot. Every slot must be non-null, since its id
    /// is read.
    /// </summary>
    private int _indexOf(BattleTeam.Player[] arr, long playerId) {
        for(var i = 0; i < arr.Length; i++) {
            if(arr[i].id == playerId) return i;
        }
        return -1;
    }

    /// <summary>
    /// Counts the first two teams only, the same span the flat index covers.
    /// </summary>
    public int getPlayersCount() {
        return teams[0].players.Length + teams[1].players.Length;
    }

    /// <summary>
    /// Visits team 0's players, then team 1's, passing each id together with its team's teamId.
    /// </summary>
    public void forEachPlayers(Action<long, byte> act) {
        forEachPlayers(teams[0], act);
        forEachPlayers(teams[1], act);
    }

    public void forEachPlayers(BattleTeam team, Action<long, byte> act) {
        var players = team.players;
        for(var i = 0; i < players.Length; i++) {
            act(players[i].id, team.teamId);
        }
    }

    /// <summary>
    /// Unlike the index helpers, this walks every team and returns the first one holding the id, or
    /// null when none does.
    /// </summary>
    public BattleTeam getPlayerTeam(long playerId) {
        for(var i = 0; i < teams.Length; i++) {
            if(Array.Exists(teams[i].players, p => p.id == playerId)) {
                return teams[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Flattens ids in team order into an array sized by getPlayersCount. With two teams, ids[i]
    /// matches getPlayerIdByIndex(i).
    /// </summary>
    public long[] getAllPlayers() {
        var ii = 0;
        var ids = new long[getPlayersCount()];
        for(var i = 0; i < teams.Length; i++) {
            var team = teams[i];
            for(var j = 0; j < team.players.Length; j++) {
                ids[ii++] = team.players[j].id;
            }
        }
        return ids;
    }
}

public class FriendGroupLeaveResponse : Shared.BinarySerializer.IDataStruct {
    public long playerId;
    public bool selfLeave;

    public FriendGroupLeaveResponse() {}

    public FriendGroupLeaveResponse(long playerId, bool selfLeave) {
        this.playerId = playerId;
        this.selfLeave = selfLeave;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref playerId);
        dst.Add(ref selfLeave);
        return true;
    }
}

public class GetPlayerInfoRequest : Shared.BinarySerializer.IDataStruct {
    public const int MAX_PLAYERS = 15;

    public long[] players;

    public GetPlayerInfoRequest() {}

    public GetPlayerInfoRequest(long[] players) {
        this.players = players;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref players);
        return true;
    }

    /// <summary>
    /// Accepts 1 to MAX_PLAYERS (15) ids. The ids themselves, including duplicates or zeros, are
    /// not checked.
    /// </summary>
    public bool validate() {
        return players != null && players.Length > 0 && players.Length <= MAX_PLAYERS;
    }
}

// Recieve from client
public class GroupJoinRequest : Shared.BinarySerializer.IDataStruct {

    /// <summary>
    /// Fixed-size group slots. An id of 0 or below marks a free slot, a convention shared by
    /// getPlayerCount, isFull, remove and insert.
    /// </summary>
    public long[] group;
    public Battle.BattleScriptType locationId; // Требуемый тип боя (PVE / PVP)
    public bool matchNow;
    public long leaderId;
    public MatchMakerBasketType basket;
    public long node;
    /// <summary>
    /// enterTime and waitTimeExpiry are left out of Serialize, so each side keeps its own values
    /// and they are not part of this layout.
    /// </summary>
    public int enterTime;
    public int waitTimeExpiry;

	// Only for deseriaization
    public GroupJoinRequest() { }
    /// <summary>
    /// Starts with three free slots (zeros) and leaderId 0.
    /// </summary>
    public GroupJoinRequest(Battle.BattleScriptType locationId, bool matchNow, MatchMakerBasketType basket, long node)
        : this(new long[3], locationId, matchNow, default(long), basket, node)
    { }

    /// <summary>
    /// The group array is stored as given, not copied, so later insert and remove calls also change
    /// the caller's array.
    /// </summary>
    public GroupJoinRequest(long[] group, Battle.BattleScriptType locationId, bool matchNow, long leaderId, MatchMakerBasketType basket, long node) {
        this.group = group;
        this.locationId = locationId;
        this.matchNow = matchNow;
        this.leaderId = leaderId;
        this.basket = basket;
        this.node = node;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref group);
        byte loc = (byte) locationId;
        dst.Add(ref loc);
        locationId = (Battle.BattleScriptType) loc;
        dst.Add(ref matchNow);
        dst.Add(ref leaderId);
        byte bskt = (byte)basket;
        dst.Add(ref bskt);
        basket = (MatchMakerBasketType)bskt;
        dst.Add(ref node);
        return true;
    }

    /// <summary>
    /// Counts slots holding a positive id: {7, 0, 9} gives 2.
    /// </summary>
    public int getPlayerCount() {
        var count = 0;
        for(var i = 0; i < group.Length; i++) {
            if(group[i] > 0) count++;
        }
        return count;
    }

    /// <summary>
    /// True when no slot is free; a zero-length group counts as full.
    /// </summary>
    public bool isFull() {
        for(var i = 0; i < group.Length; i++) {
            if(group[i] <= 0) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Clears only the first slot holding playerId; an absent id leaves the group unchanged.
    /// </summary>
    public void remove(long playerId) {
        for(var i = 0; i < group.Length; i++) {
            if(group[i] == playerId) {
                group[i] = 0;
                break;
            }
        }
    }

    /// <summary>
    /// Fills the first free slot. When the group is full the id is dropped without notice, and an
    /// id already present is not checked, so it can occupy two slots.
    /// </summary>
    public void insert(long playerId) {
        for(var i = 0; i < group.Length; i++) {
            if(group[i] <= 0) {
                group[i] = playerId;
                break;
            }
        }
    }
}

/// <summary>
/// Teams, battle id, script type byte and confirm time. The constructor takes battleType first but
/// Serialize writes teams first; the wire order is the Serialize order.
/// </summary>
public class JoinAnswer : Shared.BinarySerializer.IDataStruct {
    public BattleTeam[] teams;
    public long battleId;
    public Battle.BattleScriptType battleType;
    public long confirmTime;

    public JoinAnswer() { }

    public JoinAnswer(Battle.BattleScriptType battleType, long battleId, BattleTeam[] teams, long confirmTime) {
        this.battleType = battleType;
        this.battleId = battleId;
        this.teams = teams;
        this.confirmTime = confirmTime;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref teams);
        dst.Add(ref battleId);
        byte bt = (byte)battleType;
        dst.Add(ref bt);
        battleType = (Battle.BattleScriptType) bt;
        dst.Add(ref confirmTime);
        return true;
    }
}

// Recieve from client
public class JoinRequest : Shared.BinarySerializer.IDataStruct {

    /// <summary>
    /// Single-player counterpart of GroupJoinRequest, with one playerId in place of the group array
    /// and leader id, and the same field order otherwise.
    /// </summary>
    public long playerId;
    public Battle.BattleScriptType locationId;  // Требуемый тип боя (PVE / PVP)
    public bool matchNow;
    public MatchMakerBasketType basket;
    public long node;

    /// <summary>
    /// As in GroupJoinRequest, these two fields are left out of Serialize.
    /// </summary>
    public int enterTime;
    public int waitTimeExpiry;

    // Only for deseriaization
    public JoinRequest() { }

    public JoinRequest(long playerId, Battle.BattleScriptType locationId, bool matchNow, MatchMakerBasketType basket, long node) {
        this.playerId = playerId;
        this.locationId = locationId;
        this.matchNow = matchNow;
        this.basket = basket;
        this.node = node;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref playerId);
        byte loc = (byte) locationId;
        dst.Add(ref loc);
        locationId = (Battle.BattleScriptType) loc;
        dst.Add(ref matchNow);
        byte bskt = (byte)basket;
        dst.Add(ref bskt);
        basket = (MatchMakerBasketType)bskt;
        dst.Add(ref node);
        return true;
    }

    /// <summary>
    /// Zero battles gives FirstBattle, above the limit Common, otherwise Beginner; with a limit of
    /// 10, 10 battles is still Beginner and 11 is Common.
    /// </summary>
    public static MatchMakerBasketType getBasketType(int battlesCount, int beginnersMaxBattles) {
        // Zero is tested first, so a limit of 0 still yields FirstBattle for 0 battles. With a
        // non-negative limit, a negative count is neither zero nor above the limit and lands in
        // Beginner.
        return battlesCount == default(int) ? MatchMakerBasketType.FirstBattle : battlesCount > beginnersMaxBattles ? MatchMakerBasketType.Common : MatchMakerBasketType.Beginner;
    }

}

/// <summary>
/// Player ids announced together. The single-id constructor wraps one id in a one-element array, so
/// both constructors produce the same shape.
/// </summary>
public class LeaveNotify : Shared.BinarySerializer.IDataStruct {

    public long[] playerIds;

    public LeaveNotify() { }

    public LeaveNotify(long playerId) {
        playerIds = new[] {playerId};
    }

    public LeaveNotify(long[] playerIds) {
        this.playerIds = playerIds;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref playerIds);
        return true;
    }
}

/// <summary>
/// Envelope made of a type byte, a payload typed only as IDataStruct, and the sender node id. The
/// payload is written between the type and the sender id.
/// </summary>
public class MatchMakerMessage : Shared.BinarySerializer.IDataStruct {
    public MatchMakerMessageType type;
    public Shared.BinarySerializer.IDataStruct data;

    public long senderNodeId;

    public MatchMakerMessage() { }

    public MatchMakerMessage(MatchMakerMessageType type, Shared.BinarySerializer.IDataStruct data, long senderNodeId) {
        this.type = type;
        this.data = data;
        this.senderNodeId = senderNodeId;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        var t = (byte)type;
        dst.Add(ref t);
        type = (MatchMakerMessageType) t;
        dst.Add(ref data);
        dst.Add(ref senderNodeId);
        return true;
    }
}

/// <summary>
/// Presence list with one Entry per player, each holding an id and a one-byte FriendOnlineStatus.
/// </summary>
public class OnlineStatusResponse : Shared.BinarySerializer.IDataStruct {

    public Entry[] players;

    public OnlineStatusResponse() { }

    public OnlineStatusResponse(Entry[] players) {
        this.players = players;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref players);
        return true;
    }

    public class Entry : Shared.BinarySerializer.IDataStruct {

        public long playerId;
        public FriendOnlineStatus onlineStatus;

        public Entry() {}

        public Entry(long playerId, FriendOnlineStatus onlineStatus) {
            this.playerId = playerId;
            this.onlineStatus = onlineStatus;
        }

        public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
            dst.Add(ref playerId);
            byte bt = (byte)onlineStatus;
            dst.Add(ref bt);
            onlineStatus = (FriendOnlineStatus) bt;
            return true;
        }
    }
}


/// <summary>
/// Same shape as MatchMakerMessage without the sender id: a type byte followed by the payload.
/// </summary>
public class PrivateNodeMessage : Shared.BinarySerializer.IDataStruct {
    public PrivateNodeMessageType type;
    public Shared.BinarySerializer.IDataStruct data;

    public PrivateNodeMessage() { }

    public PrivateNodeMessage(PrivateNodeMessageType type, Shared.BinarySerializer.IDataStruct data) {
        this.type = type;
        this.data = data;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        var t = (byte)type;
        dst.Add(ref t);
        type = (PrivateNodeMessageType) t;
        dst.Add(ref data);
        return true;
    }
}
} // namespace Shared.Protocol


namespace Shared.Protocol {
using Common.MetaGame;

/// <summary>
/// Shared envelope for meta commands: the payload first, then Command as one byte, then SubCommand.
/// Subclasses append after these three fields, so the base order must stay fixed.
/// </summary>
public abstract class MetaMessage : Shared.BinarySerializer.IDataStruct {
    public Shared.BinarySerializer.IDataStruct Data;
    public MetaCommand Command;
    public byte SubCommand;

    protected MetaMessage() { }

    protected MetaMessage(Shared.BinarySerializer.IDataStruct data, MetaCommand command, byte subCommand) {
        Data = data;
        Command = command;
        SubCommand = subCommand;
    }

    public virtual bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref Data);
        var cmd = (byte)Command;
        dst.Add(ref cmd);
        Command = (MetaCommand)cmd;
        dst.Add(ref SubCommand);
        return true;
    }
}

/// <summary>
/// Adds nothing to the base, so a request holds exactly the three base fields.
/// </summary>
public class MetaMessageRequest : MetaMessage {
    public MetaMessageRequest() { }

    public MetaMessageRequest(Shared.BinarySerializer.IDataStruct data, MetaCommand command, byte subCommand)
        : base(data, command, subCommand) { }
}

public class MetaMessageResponse : MetaMessage {
    public Error State;

    public MetaMessageResponse() { }

    public MetaMessageResponse(Shared.BinarySerializer.IDataStruct data, MetaCommand command, byte subCommand, Error state)
        : base(data, command, subCommand) {
        State = state;
    }

    /// <summary>
    /// Writes the base fields first and the Error state as one trailing byte, so a response has the
    /// request layout plus one byte.
    /// </summary>
    public override bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        base.Serialize(dst);
        var st = (byte) State;
        dst.Add(ref st);
        State = (Error) st;
        return true;
    }
}
} // namespace Shared.Protocol


namespace Shared.Protocol {
using Common.MetaGame;
using Shared.Meta;
using System;
using BinarySerializer;
using ExitGames.Client.Photon;

#region Out packages
public class ClientInfoRequest : Shared.BinarySerializer.IDataStruct {
    public PlatformType Platform;

    public ClientInfoRequest() {}

    /// <summary>
    /// A byte read from the stream can hold any value from 0 to 255, and the cast accepts it.
    /// Enum.IsDefined rejects values that are not declared members of PlatformType.
    /// </summary>
    public bool Validate() {
		return Enum.IsDefined(typeof(PlatformType), Platform);
	}
	#region IDataStruct implementation
    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        var pt = (byte)Platform;
        dst.Add(ref pt);
        Platform = (PlatformType)pt;
        return true;
    }
	#endregion

}

/// <summary>
/// List of entries, each a short ping and an ip string, bounded by validate.
/// </summary>
public class GeoPing : Shared.BinarySerializer.IDataStruct {
    public const int MAX_COUNT = 10;

    public Entry[] data;

    public GeoPing() {
    }

    public GeoPing(Entry[] data) {
        this.data = data;
    }

    #region IDataStruct implementation
    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref data);
        return true;
    }
    #endregion

    /// <summary>
    /// Requires 1 to MAX_COUNT (10) entries and stops at the first entry that fails its own
    /// validate. Every entry must be non-null.
    /// </summary>
    public bool validate() {
        if(data == null || data.Length == 0 || data.Length > MAX_COUNT) {
            return false;
        }
        for(var i = 0; i < data.Length; i++) {
            if(!data[i].validate()) return false;
        }
        return true;
    }

    public class Entry : Shared.BinarySerializer.IDataStruct {
        public const int MAX_IP_LENGTH = 40;
        public const int MIN_IP_LENGTH = 7;

        public short ping;
        public string ip;

        public Entry() { }

        public Entry(short ping, string ip) {
            this.ping = ping;
            this.ip = ip;
        }

        #region IDataStruct implementation
        public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
            dst.Add(ref ping);
            dst.Add(ref ip);
            return true;
        }

        /// <summary>
        /// Rejects a negative ping, a null string or one longer than MAX_IP_LENGTH (40). The string
        /// must also have no leading or trailing whitespace, checked by comparing its length with
        /// the trimmed length, and be at least MIN_IP_LENGTH (7) characters long. A 6-character
        /// string fails and a 7-character one passes.
        /// </summary>
        public bool validate() {
            if(ping < 0 || ip == null || ip.Length > MAX_IP_LENGTH) {
                return false;
            }
            var t_ip = ip.Trim();
            return ip.Length == t_ip.Length && t_ip.Length >= MIN_IP_LENGTH;
        }
        #endregion
    }
}

public class PlayerNameRequest : Shared.BinarySerializer.IDataStruct {
    public string playerName;

    public PlayerNameRequest() { }

    public PlayerNameRequest(string playerName) {
        this.playerName = playerName;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer saver) {
        saver.Add(ref playerName);
        return true;
    }

    /// <summary>
    /// Rejects null, empty and any name with leading or trailing whitespace, since such a name
    /// differs from its trimmed form. A whitespace-only name trims to empty and fails.
    /// </summary>
    public bool Validate() {
		return !String.IsNullOrEmpty(playerName)
			&& playerName.CompareTo(playerName.Trim()) == 0
			&& playerName.Length > 0
		;
	}
}

public class PlayerPurchaseRequest : Shared.BinarySerializer.IDataStruct {
    public long purchaseBoxId;
    public long priceId;

    public PlayerPurchaseRequest() { }

    public PlayerPurchaseRequest(long purchaseBoxId, long priceId) {
        this.purchaseBoxId = purchaseBoxId;
        this.priceId = priceId;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref purchaseBoxId);
        dst.Add(ref priceId);
        return true;
    }

	/// <summary>
	/// Only purchaseBoxId must be positive; priceId is not checked.
	/// </summary>
	public bool Validate() {
		return purchaseBoxId > 0;
	}

}

// Информация на основе фейсбука
public sealed class SetFacebookAccountRequest : Shared.BinarySerializer.IDataStruct {
    public string UserId;
    public string EmailAddress;

    public SetFacebookAccountRequest() { }

    public SetFacebookAccountRequest(string userId, string emailAddress) {
        UserId = userId;
        EmailAddress = emailAddress;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref UserId);
        dst.Add(ref EmailAddress);
        return true;
    }

    /// <summary>
    /// Only UserId is required; EmailAddress may be null or empty.
    /// </summary>
    public bool Validate() {
		return !String.IsNullOrEmpty(UserId);
	}
}

/// <summary>
/// A player id plus a byte array that is written as one array field and not interpreted here.
/// </summary>
public class StoredClientMessage : Shared.BinarySerializer.IDataStruct {

    public long playerId;
    public byte[] message;

    public StoredClientMessage() { }

    public StoredClientMessage(long playerId, byte[] message) {
        this.playerId = playerId;
        this.message = message;
    }

    public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst) {
        dst.Add(ref playerId);
        dst.Add(ref message);
        return true;
    }
}

#endregion
} // namespace Shared.Protocol
