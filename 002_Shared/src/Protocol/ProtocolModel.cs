/*
 * Provides the shared protocol plumbing and its message types. ProtocolReader and Writers hand out
 * reused readers and writers that are reset before use. ZLibCompressor and ZLibDecompressor turn
 * byte arrays into deflate data and back, each through one long-lived stream. Each message class
 * implements IDataStruct, whose Serialize passes every field by ref to IBinarySerializer.Add, so
 * the same method both writes and reads and the order of those calls is the wire layout. Changing
 * that order, or a field's type, on one side breaks compatibility with the other.
 */
using Ionic.Zlib;
using ExitGames.Client.Photon;

using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using Shared.BinarySerializer;
using Shared.Battle;
using Shared.Pool;

namespace Shared.Protocol
{
    public class ProtocolDummyWriter : DummyWriter
    {
        public ProtocolDummyWriter ():base(true){
        }
    }
    public static class ProtocolReader
    {
        /// <summary>
        /// Resets the reader taken from DataReaderSingleton to read data from the given offset,
        /// with the first overload starting at 0, and returns it ready to use.
        /// </summary>
        public static DataReader ThreadInstance( byte[] data) {
            DataReader reader = DataReaderSingleton<ModelFactory>.Instance; 
            reader.Reset(data, 0);
            return reader;
        }
        public static DataReader ThreadInstance( byte[] data, int offset) {
            DataReader reader = DataReaderSingleton<ModelFactory>.Instance; 
            reader.Reset(data, offset);
            return reader;
        }
    }

    /// <summary>
    /// Writer built on a new ModelFactory that can live in an object pool; Collect resets it so a
    /// writer taken back out of the pool starts empty, while Initialize and Restore need no work.
    /// </summary>
    public sealed class ProtocolWriter : DataWriter, ICollectable
    {
        public ProtocolWriter():base( new ModelFactory())
        {
        }

        void ICollectable.Initialize (IObjectPool owner)
        {
        }

        void ICollectable.Collect ()
        {
            Reset ();
        }
       
        void ICollectable.Restore ()
        {
        }
    }
    
    /// <summary>
    /// Process-wide registry of one ProtocolWriter per managed thread id, created in the static
    /// constructor and reached through the the property.
    /// </summary>
    public sealed class Writers
    {
        static Writers _the;

        /// <summary>
        /// Entries are added on a thread's first getWriter call and never removed; the capacity of
        /// 16 only presizes the dictionary.
        /// </summary>
        Dictionary<int, ProtocolWriter> _dictOfWriters = new Dictionary<int, ProtocolWriter> (16);
        private Writers ()
        {
        }

        static Writers ()
        {
            _the = new Writers ();
        }

        public static Writers the {
            get {
                return _the;
            }
        }

        /// <summary>
        /// The lock guards only the lookup and insert, and the writer itself is then used without a
        /// lock, relying on each thread having its own entry. Reset runs on every call, so anything
        /// written earlier on the same thread is discarded; finish with one message before calling
        /// getWriter again.
        /// </summary>
        public ProtocolWriter getWriter ()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            ProtocolWriter writer = null;
            lock (_dictOfWriters) {
                if (!_dictOfWriters.TryGetValue (threadId, out writer)) {
                    writer = new ProtocolWriter ();
                    _dictOfWriters.Add (threadId, writer);
                }
            }
            if (writer != null) {
                writer.Reset ();
            }
            return writer;
        }
    }

    /// <summary>
    /// Deflates at best compression through one DeflateStream kept open over an internal
    /// MemoryStream; the final true keeps that MemoryStream open if the DeflateStream is disposed.
    /// </summary>
    public class ZLibCompressor {
        private readonly MemoryStream mPackedStream;
        private readonly DeflateStream mCompressor;

        public ZLibCompressor() {
            mPackedStream   = new MemoryStream();
            mCompressor = new DeflateStream(mPackedStream, CompressionMode.Compress, CompressionLevel.BestCompression, true);
            // Full flush makes the Flush in Pack push all pending input out as complete deflate
            // output, so each packed array can be sent right away.
            mCompressor.FlushMode = FlushType.Full;
        }

        /// <summary>
        /// Writes the input, flushes, copies out what was produced and empties the MemoryStream, so
        /// successive results are consecutive pieces of one deflate stream rather than separate
        /// streams. A null data throws on data.Length.
        /// </summary>
        public byte[] Pack(byte[] data) {
            mCompressor.Write(data, 0, data.Length);
            mCompressor.Flush();

            byte[] packed = mPackedStream.ToArray();
            mPackedStream.SetLength(0);

            return packed;
        }
    }

    /// <summary>
    /// Counterpart to ZLibCompressor: compressed pieces are written into one DeflateStream in
    /// decompress mode, which writes the inflated bytes into an internal MemoryStream.
    /// </summary>
    public class ZLibDecompressor {
        private readonly MemoryStream mUnpackedStream;
        private readonly DeflateStream mDecompressor;

        public ZLibDecompressor() {
            mUnpackedStream = new MemoryStream();
            mDecompressor = new DeflateStream(mUnpackedStream, CompressionMode.Decompress);
        }

        /// <summary>
        /// The result comes from BytesPool.AllocateNoLess with the inflated length as the requested
        /// size, and only that many leading bytes are filled by Read, e.g. indexes 0 to 99 for 100
        /// inflated bytes. That length is not returned, so the caller must know the size of what it
        /// decodes.
        /// </summary>
        public byte[] Unpack(byte[] data, int offset, int count) {

            mDecompressor.Write(data, offset, count);
            mDecompressor.Flush();

            byte[] unpacked = BytesPool.AllocateNoLess((int)mUnpackedStream.Length);
            // Rewinds first because the decompressor left the position at the end; SetLength(0)
            // afterwards empties the buffer for the next piece.
            mUnpackedStream.Position = 0;
            mUnpackedStream.Read(unpacked, 0, (int)mUnpackedStream.Length);
            mUnpackedStream.SetLength(0);

            return unpacked;
        }
    }
    /// <summary>
    /// Progress is kept as a byte, so the int constructor wraps values above 255; for example, 300
    /// becomes 44.
    /// </summary>
    public class BattleLoadingProgress : IDataStruct
    {
        BattleTopology.PlayerRole mRole;
        byte mProgress;
        public BattleLoadingProgress() {
            
        }
        public BattleLoadingProgress(BattleTopology.PlayerRole role, int progress) {
            mRole = role;
            mProgress = (byte)progress;
        }
        public BattleLoadingProgress(BattleTopology.PlayerRole role, byte progress) {
            mRole = role;
            mProgress = progress;
        }

        public BattleTopology.PlayerRole Role {
            get {
                return mRole;
            }
        }
        public int Progress {
            get {
                return mProgress;
            }
        }

        public bool Serialize(IBinarySerializer saver) {
            saver.Add(ref mRole);
            saver.Add(ref mProgress);
            return true;
        }
    }

    public class TrustedLogicTickData : IDataStruct {
        public LogicMessage[] messages;
        public TrustedLogicTickData() {}
        public TrustedLogicTickData(LogicMessage[] messages) {
            this.messages = messages;
        }

        public bool Serialize(IBinarySerializer saver) {
			saver.Add(ref messages);
            return true;
        }
    }

    /// <summary>
    /// Holds one tick's id, duration and commands. Init replaces all three and stores the commands
    /// array by reference, not as a copy.
    /// </summary>
    public class UntrustedLogicTickData : IDataStruct
    {
        DeltaTime mLength;
        ID<LogicTick> mTickId;
        IDataStruct[] mCommands;
        public UntrustedLogicTickData()
        {
        }

        public void Init(ID<LogicTick> tickId, DeltaTime tickLength, IDataStruct[] commands)
        {
            mTickId = tickId;
            mLength = tickLength;
            mCommands = commands;
        }

        /// <summary>
        /// Empties the commands and zeroes the length but leaves the tick id as it was.
        /// </summary>
        public void Reset()
        {
            mCommands = new IDataStruct[0];
            mLength = DeltaTime.Zero;
        }

        public bool Serialize(IBinarySerializer saver)
        {
			saver.Add(ref mTickId);
			saver.Add(ref mLength);
			saver.Add(ref mCommands);
            return true;
        }

        public ID<LogicTick> TickId
        {
            get { return mTickId; }
        }

        public IDataStruct[] Commands
        {
            get { return mCommands; }
        }

        public DeltaTime Length
        {
            get { return mLength; }
        }
    }
    public class BattleTopologyModel:IDataStruct {
        public List<IDLong<IClient>[]> playerRoles;

        public BattleTopologyModel() {
        }
        /// <summary>
        /// The list is sent as a count followed by each array. On read, a fresh list replaces
        /// playerRoles; on write, a null list is sent as count 0, so it comes back as an empty list
        /// rather than null.
        /// </summary>
        public bool Serialize(IBinarySerializer saver) {
            int playerRolesCount = 0;
            if (saver.isReader()) {
                saver.Add(ref playerRolesCount);
                playerRoles = new List<IDLong<IClient>[]>();
                for (int i = 0; i < playerRolesCount; i++) {
                    IDLong<IClient>[] pr = null;
                    saver.Add(ref pr);
                    playerRoles.Add(pr);
                }
            } else {
                playerRolesCount = playerRoles!=null?playerRoles.Count:0;
                saver.Add(ref playerRolesCount);
                for (int i = 0; i < playerRolesCount; i++) {
                    IDLong<IClient>[] pr = playerRoles[i];
                    saver.Add(ref pr);
                }
            }
            return true;
        }
    }
    /// <summary>
    /// Pairs a MessageType with its payload; the type is held in an int so it can be passed by ref
    /// to Add, and the messageType property casts in both directions.
    /// </summary>
    public class MessageWrapper:IDataStruct
    {
        private int _messageType;
        public IDataStruct messageData;
        
        public MessageWrapper(){
        }
        
        public MessageWrapper(MessageType type, IDataStruct data){
            _messageType = (int)type;
            messageData = data;
        }

        public MessageType messageType{
            get { return (MessageType)_messageType;}
            set { _messageType = (int)value;}
        }

        public bool Serialize(IBinarySerializer saver) {
            saver.Add(ref _messageType);
            saver.Add(ref messageData);
            return true;
        }
    }
    
    public class AcceptBattleResponse : IDataStruct
    {
        public long battleId;
        public string battleNode;
        public string battleHost;
        public string token;

        public AcceptBattleResponse() { }

        public AcceptBattleResponse(long battleId, string battleNode, string battleHost, string token)
        {
            this.battleId = battleId;
            this.battleNode = battleNode;
            this.battleHost = battleHost;
            this.token = token;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref battleId);
            dst.Add(ref battleNode);
            dst.Add(ref battleHost);
            dst.Add(ref token);
            return true;
        }
    }
    public class BanRequest : IDataStruct
    {
        public long[] targetIds;
        public int unbanTime;
        public string reason;
		
        public BanRequest(){ }

        public bool Serialize(IBinarySerializer dst) {
            dst.Add(ref targetIds);
            dst.Add(ref unbanTime);
            dst.Add(ref reason);
            return true;
        }

        /// <summary>
        /// True only when there is at least one target, reason is non-empty and at most reasonLimit
        /// characters, and every target id is positive and differs from punisher. For example,
        /// targetIds {5, 7} with punisher 7 fails, as does {0}; unbanTime is not checked.
        /// </summary>
        public bool validate(long punisher, int reasonLimit)
        {
            if (targetIds != null && targetIds.Length > 0
                && !string.IsNullOrEmpty(reason) && reason.Length <= reasonLimit)
            {
                for (int i = 0; i < targetIds.Length; i++)
                {
                    if (targetIds[i] == punisher || targetIds[i] <= 0)
                    {
                        return false;
                    }
                }

                return true;
            }
            return false;
        }
    }
    public class BanResponse : IDataStruct
    {
        public int unbanTime;
        public string reason;

        public BanResponse() { }
        public BanResponse(int unbanTime, string reason)
        {
            this.unbanTime = unbanTime;
            this.reason = reason;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref unbanTime);
            dst.Add(ref reason);
            return true;
        }
    }
    /// <summary>
    /// Message body with no fields: Serialize adds nothing and reports success.
    /// </summary>
    public class Empty : IDataStruct
    {
        public Empty() { }
        public bool Serialize(IBinarySerializer dst)
        {
            return true;
        }
    }
    public class ForceStartBattleRequest : IDataStruct
    {
        public JoinBattleRequest data;
        public ForceStartBattleRequest () { }
        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref data);
            return true;
        }
    }
    public class FriendGroupInviteData : IDataStruct
    {
        public long playerId;
        public string name;
        public string avatar;
        public int expiry;

        public FriendGroupInviteData() { }
        public FriendGroupInviteData(long playerId, string name, string avatar, int expiry)
        {
            this.playerId = playerId;
            this.name = name;
            this.avatar = avatar;
            this.expiry = expiry;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref playerId);
            dst.Add(ref name);
            dst.Add(ref avatar);
            dst.Add(ref expiry);
           
            return true;
        }
    }
    public class FriendInfo : IDataStruct 
    {
        public long playerId;
        public string name;
        public int level;
        public string avatar;
        public FriendRequestStatus relationship;
        public FriendOnlineStatus onlineStatus;
        public FriendInfo() { }
        public FriendInfo(long playerId, string name, int level, string avatar, FriendRequestStatus relationship, FriendOnlineStatus onlineStatus)
        {
            this.playerId = playerId;
            this.name = name;
            this.level = level;
            this.avatar = avatar;
            this.relationship = relationship;
            this.onlineStatus = onlineStatus;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref playerId);
            dst.Add(ref name);
            dst.Add(ref level);
            dst.Add(ref avatar);

            // Enums travel as one byte each: tmp is loaded from the field, passed to Add, then
            // cast back. On read the field takes the received value, and on write it stays
            // unchanged; enum values above 255 would not survive the cast.
            byte tmp = (byte)relationship;
            dst.Add(ref tmp);
            relationship = (FriendRequestStatus)tmp;

            tmp = (byte)onlineStatus;
            dst.Add(ref tmp);
            onlineStatus = (FriendOnlineStatus)tmp;

            return true;
        }
    }
    public class FriendListPartRequest : IDataStruct
    {
        public const int MAX_LIMIT = 15;
        public enum Type : byte
        {
            All = 0,
            Confirmed,
            Incomming,
            Outgoing,
            /// <summary>
            /// max is not a list kind; it marks the end of the valid range for validate.
            /// </summary>
            max,
        }
        public Type type;
        public short offset;
        public short limit;
        public FriendListPartRequest() { }
        public FriendListPartRequest(Type type, short offset, short limit)
        {
            this.type = type;
            this.offset = offset;
            this.limit = limit;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            byte tmp = (byte)type;
            dst.Add(ref tmp);
            type = (Type)tmp;
            dst.Add(ref offset);
            dst.Add(ref limit);

            return true;
        }

        public bool validate()
        {
            // Accepts a type below max, offset 0 or more, and limit from 1 to MAX_LIMIT; for
            // example, offset 30 with limit 15 passes, while limit 0 or 16 fails.
            return type >= 0 && type < Type.max && offset >= 0 && limit > 0 && limit <= MAX_LIMIT;
        }
    }
    public class FriendListPartResponce : IDataStruct
    {
        public FriendInfo[] friends;

        public FriendListPartResponce() { }
        public FriendListPartResponce(FriendInfo[] friends)
        {
            this.friends = friends;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref friends);
            return true;
        }
    }
    public class FriendStatisticResponce : IDataStruct
    {
        public short onlineCount;
        public bool unconfirmInvite;

        public FriendStatisticResponce() { }
        /// <summary>
        /// The count is narrowed to short, so counts above 32767 wrap to negative numbers, e.g.
        /// 32768 becomes -32768.
        /// </summary>
        public FriendStatisticResponce(int onlineCount, bool unconfirmInvite)
        {
            this.onlineCount = (short)onlineCount;
            this.unconfirmInvite = unconfirmInvite;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref onlineCount);
            dst.Add(ref unconfirmInvite);
            return true;
        }
    }
    public class FriendsGroupInfo : IDataStruct
    {
        public long[] group;

        public FriendsGroupInfo() { }
        public FriendsGroupInfo(long[] group)
        {
            this.group = group;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref group);
            return true;
        }
    }
    public class JoinBattleRequest : IDataStruct
    {
        public BattleScriptType locationId;
        public bool matchNow;

        public JoinBattleRequest() { }
        public JoinBattleRequest(BattleScriptType locationId, bool matchNow)
        {
            this.locationId = locationId;
            this.matchNow = matchNow;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            // Same one-byte enum round trip as in FriendInfo.
            byte tmp = (byte)locationId;
            dst.Add(ref tmp);
            locationId = (BattleScriptType)tmp;
            dst.Add(ref matchNow);
            return true;
        }

        public bool validate()
        {
            // Accepts locationId from 0 up to but not including ColiseumOneShop; the single &
            // evaluates both comparisons, which has the same result here since neither has side
            // effects.
            return locationId >= 0 & locationId < BattleScriptType.ColiseumOneShop;
        }
    }
    public class JoinBattleResponse : IDataStruct
    {
        public bool res;

        public JoinBattleResponse() { }
        public bool Serialize(IBinarySerializer dst)
        {
            dst.Add(ref res);
            return true;
        }
    }
    public class JoinBattleState : IDataStruct
    {
        public enum State : byte
        {
            Break = 0,
            /// <summary>
            /// REJECTED_BY_SERVER shares value 0 with Break, so the two cannot be told apart once
            /// serialized.
            /// </summary>
            REJECTED_BY_SERVER = Break,

            WaitAcceptTeam,
            WaitAcceptHeroes,
            WaitStartBattle,
            ProcessBattle,
        }

        public State state;
        public BattleTeam team;
        public long teamConfirmTime;
        public long heroConfirmTime;
        public long[] playerAcceptTeam;
        public SelectedHero[] playerSelectHero;
        public SelectedRunes runes;
        public SelectedHero[] playerViewHero;
        public long battleId;
        public SelectedSummonersPower[] summonersPowers;

        public JoinBattleState() { }
        public JoinBattleState(State state, BattleTeam team, long teamConfirmTime, long heroConfirmTime, long[] playerAcceptTeam, SelectedHero[] playerSelectHero, SelectedRunes runes, SelectedHero[] playerViewHero, long battleId, SelectedSummonersPower[] summonersPowers)
        {
            this.state = state;
            this.team = team;
            this.teamConfirmTime = teamConfirmTime;
            this.heroConfirmTime = heroConfirmTime;
            this.playerAcceptTeam = playerAcceptTeam;
            this.playerSelectHero = playerSelectHero;
            this.runes = runes;
            this.playerViewHero = playerViewHero;
            this.battleId = battleId;
            this.summonersPowers = summonersPowers;
        }

        public bool Serialize(IBinarySerializer dst)
        {
            byte tmp = (byte)state;
            dst.Add(ref tmp);
            state = (State)tmp;
            dst.Add(ref team);
            dst.Add(ref teamConfirmTime);
            dst.Add(ref heroConfirmTime);
            dst.Add(ref playerAcceptTeam);
            dst.Add(ref playerSelectHero);
            dst.Add(ref runes);
            dst.Add(ref playerViewHero);
            dst.Add(ref battleId);
            dst.Add(ref summonersPowers);
            return true;
        }

        /// <summary>
        /// Compares state, the lengths of the three player arrays and each playerViewHero entry
        /// through its Equal; team, both confirm times, runes, battleId and summonersPowers are
        /// ignored. All three arrays on both states must be non-null, or the length checks throw
        /// NullReferenceException.
        /// </summary>
        public bool Equal(JoinBattleState otherState)
        {
            bool result = state == otherState.state &&//можно было бы сравнивать по времени confirmTime, но нам нет нужды обновлятся одному из клиентов. 
                          playerAcceptTeam.Length == otherState.playerAcceptTeam.Length &&//сравнивать только размеры, но не содержимое списков, т.к. оно не меняется с каждым вызовом GetState, в отпличии от confirmTime
                          playerViewHero.Length == otherState.playerViewHero.Length &&
                          playerSelectHero.Length == otherState.playerSelectHero.Length;

            if (result)
            {
                // Runs only when the lengths already match, so otherState.playerViewHero[i] stays
                // in range; each entry must be non-null because Equal is called on it.
                for (int i = 0; i < playerViewHero.Length; ++i)
                {
                    result = result && playerViewHero[i].Equal(otherState.playerViewHero[i]);
                }
            }

            return result;
        }
    }
}
