/*
 * Holds battle-wide shared definitions on the abstract partial class Common: a serializer that
 * accepts every value and writes nothing, the AlgorithmID value key, marker attributes for tagging
 * classes, constructors and methods, and static startup helpers. RegistrateProtoModels fills
 * ModelFactory with one constructor per numeric message code, so it has to run before any message
 * can be built from its code. SetResorcesBlobData loads the resource blob into
 * ResourceFactory.Instance and only then seeds the animation and resource helpers from the names
 * that blob holds. AlgorithmIdsPair shows the IBinarySerializer pattern, where Serialize passes
 * each field by ref in a fixed order. CompareValues evaluates a CompareOperation on two ints or
 * two floats.
 */
using Shared.BinarySerializer;
using Color32 = UnityEngine.Color32;
using Shared.Meta;
using static Shared.Meta.Purchases;
using Shared.Protocol;
using PlayerContext = Shared.Protocol.PlayerContext;
using Quests = Shared.Protocol.Quests;
using PromoCodes = Shared.Protocol.PromoCodes;
using Rewards = Shared.Protocol.Rewards;
using System;
using System.Collections.Generic;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        /// <summary>
        /// The constructor is protected and the class is abstract, so Common is only ever created
        /// as part of a derived type; the nested types and static members are usable without any
        /// instance.
        /// </summary>
        protected Common () { }

        #region Serializer

        #region VoidSerializer

        /// <summary>
        /// IBinarySerializer that ignores every value. Running a Serialize method against it walks
        /// all of that method's Add calls without reading or writing any data, and it reports
        /// itself as a writer through isReader.
        /// </summary>
        public sealed class VoidSerializer : IBinarySerializer
        {
            /// <summary>
            /// A single shared instance is enough because the serializer keeps no state. Every call
            /// leaves its argument exactly as it was.
            /// </summary>
            public static VoidSerializer Instance = new VoidSerializer ();

            /// <summary>
            /// Each scalar overload from here on has an empty body, so the ref argument is neither
            /// read nor assigned and the caller's variable keeps its value.
            /// </summary>
            public void Add (ref char v) { }

            public void Add (ref bool v) { }

            public void Add (ref byte v) { }

            public void Add (ref sbyte v) { }

            public void Add (ref short v) { }

            public void Add (ref ushort v) { }

            public void Add (ref int v) { }

            public void Add (ref uint v) { }

            public void Add (ref long v) { }

            public void Add (ref ulong v) { }

            public void Add (ref float v) { }

            public void Add (ref double v) { }

            public void Add (ref string v) { }

            /// <summary>
            /// Time, TimeSpan and DeltaTime overloads are empty like the primitive ones; a time
            /// field passed through this serializer stays unchanged.
            /// </summary>
            public void Add (ref Time v) { }

            public void Add (ref TimeSpan v) { }

            public void Add (ref DeltaTime v) { }

            public void Add (ref Color32 c) { }

            /// <summary>
            /// Geometry overloads for 2D vectors, rects, rotations and 3D vectors also do nothing,
            /// so structs of these types are neither copied nor reset.
            /// </summary>
            public void Add (ref Geom2d.Vector v) { }

            public void Add (ref Geom2d.Rect r) { }

            public void Add (ref Geom2d.Rotation v) { }

            public void Add (ref Geom3d.Vector3 v) { }

            /// <summary>
            /// The ID and IDLong overloads are generic over the tagged type, so one empty method
            /// covers every identifier type; AddIDLong has its own name while the others share Add.
            /// </summary>
            public void Add<T> (ref ID<T> v) { }

            public void AddIDLong<T> (ref IDLong<T> v) { }

            public void Add (ref AlgorithmID v) { }

            public void Add (ref ResourceID v) { }

            /// <summary>
            /// PlayerRole is a battle-topology value; like every other overload this one ignores
            /// it.
            /// </summary>
            public void Add (ref BattleTopology.PlayerRole v) { }

            /// <summary>
            /// Array overloads take the array by ref. Because the bodies are empty, a null array
            /// stays null and no new array is allocated, whatever its length.
            /// </summary>
            public void Add (ref byte[] v) { }

            public void Add (ref bool[] v) { }

            public void Add (ref int[] v) { }

            public void Add (ref long[] v) { }

            public void Add (ref ushort[] v) { }

            public void Add (ref short[] v) { }

            public void Add (ref float[] v) { }

            /// <summary>
            /// Generic arrays of IDs are accepted with any tag type and are also left untouched.
            /// </summary>
            public void Add<T> (ref ID<T>[] v) { }

            public void Add<T> (ref IDLong<T>[] v) { }

            public void Add (ref Time[] v) { }

            public void Add (ref DeltaTime[] v) { }

            public void Add (ref AlgorithmID[] v) { }

            public void Add (ref ResourceID[] v) { }

            public void Add (ref string[] v) { }

            /// <summary>
            /// Unlike the void overloads, the IDataStruct overloads return a bool. This one returns
            /// true without calling the struct's own Serialize, so nested data is never visited and
            /// the pass always reports success.
            /// </summary>
            public bool Add<T> (ref T v) where T : IDataStruct
            {
                return true;
            }

            /// <summary>
            /// Arrays of IDataStruct also return true at once; the elements are not iterated, so a
            /// null or empty array gives the same result as a full one.
            /// </summary>
            public bool Add<T> (ref T[] v) where T : IDataStruct
            {
                return true;
            }

            /// <summary>
            /// Lists behave like arrays here: the result is true and the list reference, including
            /// null, is left as is.
            /// </summary>
            public bool Add<T> (ref List<T> v) where T : IDataStruct
            {
                return true;
            }

            /// <summary>
            /// Returns false, so code that branches on isReader treats this serializer as the
            /// writing side and does not expect values to be filled in.
            /// </summary>
            public bool isReader ()
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Two-int key naming an algorithm by a type id and a data id. It is a value type with
        /// field-by-field equality, so copies compare equal and it can serve as a dictionary key.
        /// </summary>
        public struct AlgorithmID : IEquatable<AlgorithmID>
        {
            /// <summary>
            /// Both fields are private and written only by the constructor and FromRawData, which
            /// makes the struct mutable only through that method.
            /// </summary>
            int mTypeId;
            int mSDataId;

            /// <summary>
            /// The sentinel uses 0 for both parts. A default(AlgorithmID) also has both fields at
            /// 0, so it equals Invalid.
            /// </summary>
            public static readonly AlgorithmID Invalid = new AlgorithmID (0, 0);

            /// <summary>
            /// Stores both ids as given; no range check is applied, so negative or zero values are
            /// accepted and only IsValid judges them later.
            /// </summary>
            public AlgorithmID (int typeId, int dataId)
            {
                mTypeId = typeId;
                mSDataId = dataId;
            }

            public int TypeId { get { return mTypeId; } }
            public int DataId { get { return mSDataId; } }

            /// <summary>
            /// Both parts must differ from 0 for the id to count as valid. For example (3, 7) is
            /// valid, while (3, 0) and (0, 7) are both invalid because the &amp;&amp; fails on one
            /// side.
            /// </summary>
            public bool IsValid { get { return mTypeId != Invalid.mTypeId && mSDataId != Invalid.mSDataId; } }

            /// <summary>
            /// Overwrites both parts of an existing value in place. Since this is a struct, calling
            /// it on a copy such as a property result changes only that copy.
            /// </summary>
            public void FromRawData (int typeId, int dataId)
            {
                mTypeId = typeId;
                mSDataId = dataId;
            }

            #region Implementation of System.Object

            /// <summary>
            /// XOR of the two parts: (1, 2) gives 1 ^ 2 = 3, and (2, 1) also gives 3. Equal ids
            /// therefore always hash alike, and the swapped pair lands in the same bucket and is
            /// then told apart by Equals.
            /// </summary>
            public override int GetHashCode ()
            {
                return mTypeId.GetHashCode () ^ mSDataId.GetHashCode ();
            }

            /// <summary>
            /// Any object that is not a boxed AlgorithmID, null included, compares unequal.
            /// Otherwise the value is unboxed and checked with the typed Equals.
            /// </summary>
            public override bool Equals (object obj)
            {
                return (obj is AlgorithmID)
                    ? Equals ((AlgorithmID)obj)
                    : false;
            }

            /// <summary>
            /// Formats as type id, a colon, then data id, so new AlgorithmID(4, 12) prints as 4:12
            /// and Invalid prints as 0:0.
            /// </summary>
            public override string ToString ()
            {
                return string.Format ("{0}:{1}", mTypeId, mSDataId);
            }

            #endregion

            #region Implementation of IEquatable<AlgorithmID>

            /// <summary>
            /// Delegates to the == operator, so typed Equals, object Equals and both operators all
            /// agree on one rule.
            /// </summary>
            public bool Equals (AlgorithmID other)
            {
                return this == other;
            }

            /// <summary>
            /// Two ids are equal only when both the type id and the data id match.
            /// </summary>
            public static bool operator == (AlgorithmID id1, AlgorithmID id2)
            {
                return
                    id1.mTypeId == id2.mTypeId &&
                    id1.mSDataId == id2.mSDataId;
            }

            /// <summary>
            /// Written as the exact negation of ==: a difference in either part makes the ids
            /// unequal.
            /// </summary>
            public static bool operator != (AlgorithmID id1, AlgorithmID id2)
            {
                return
                    id1.mTypeId != id2.mTypeId ||
                    id1.mSDataId != id2.mSDataId;
            }

            #endregion
        }

        /// <summary>
        /// Serializable pair of algorithm ids. Both members start as Invalid, so a pair that was
        /// never assigned fails IsValid on each side.
        /// </summary>
        protected sealed class AlgorithmIdsPair : IDataStruct
        {
            public AlgorithmID First = AlgorithmID.Invalid;
            public AlgorithmID Second = AlgorithmID.Invalid;

            #region IDataStruct implementation

            /// <summary>
            /// Passes First and then Second to the serializer by ref, which lets the serializer
            /// assign the fields directly. The order defines the binary layout, so swapping the two
            /// calls would swap the values when data written one way is read the other. It always
            /// returns true.
            /// </summary>
            public bool Serialize (IBinarySerializer dst)
            {
                dst.Add (ref First);
                dst.Add (ref Second);
                return true;
            }

            #endregion
        }

        /// <summary>
        /// Marker attribute limited to classes with no data; its meaning comes from code that looks
        /// for it.
        /// </summary>
        [AttributeUsage (AttributeTargets.Class)] public class AdditionalInfoAttribute : Attribute { }
        /// <summary>
        /// Base of the Ignore markers. It declares no AttributeUsage of its own, while each
        /// subclass narrows its use to classes.
        /// </summary>
        protected class IgnoreAttribute : Attribute { }
        /// <summary>
        /// The three Ignore subclasses differ only by type, so a check for IgnoreAttribute matches
        /// all of them, while a check for a subclass matches only that kind.
        /// </summary>
        [AttributeUsage (AttributeTargets.Class)] protected class IgnoreStaticDataAttribute : IgnoreAttribute { }
        [AttributeUsage (AttributeTargets.Class)] protected class IgnoreResourceDataAttribute : IgnoreAttribute { }
        [AttributeUsage (AttributeTargets.Class)] protected class IgnoreAlgorithmAttribute : IgnoreAttribute { }

        /// <summary>
        /// Abstract base for attributes that record an AlgorithmsType. The value is set once in the
        /// constructor and has a private setter, so it cannot change after the attribute is built.
        /// </summary>
        [AttributeUsage (AttributeTargets.Class)]
        protected abstract class BaseStaticDataAttribute : Attribute
        {
            protected BaseStaticDataAttribute (AlgorithmsType algorithmsType)
            {
                AlgorithmsType = algorithmsType;
            }
            public AlgorithmsType AlgorithmsType { get; private set; }
        }

        /// <summary>
        /// This subclass declares usage on interfaces, which replaces the class-only usage declared
        /// on the base.
        /// </summary>
        [AttributeUsage (AttributeTargets.Interface)]
        protected class CommonStaticDataAttribute : BaseStaticDataAttribute
        {
            public CommonStaticDataAttribute (AlgorithmsType algorithmsType) : base (algorithmsType) { }
        }

        #region Class Constructors injection

        /// <summary>
        /// Method attribute that lists one to three types. Each overload chains to the one with
        /// fewer parameters, so types are added in argument order: type1 first, then type2, then
        /// type3.
        /// </summary>
        [AttributeUsage (AttributeTargets.Method)]
        protected class LateCtorAttribute : Attribute
        {
            /// <summary>
            /// The field initializer for mConstructedTypes runs before this body, so the list
            /// already exists here. ConstructedTypes wraps that same list read-only rather than
            /// copying it, so types added by the chained constructors after this point still appear
            /// in it.
            /// </summary>
            public LateCtorAttribute (Type type)
            {
                mConstructedTypes.Add (type);
                ConstructedTypes = new System.Collections.ObjectModel.ReadOnlyCollection<Type> (mConstructedTypes);
            }

            public LateCtorAttribute (Type type1, Type type2) : this (type1)
            {
                mConstructedTypes.Add (type2);
            }

            public LateCtorAttribute (Type type1, Type type2, Type type3) : this (type1, type2)
            {
                mConstructedTypes.Add (type3);
            }

            /// <summary>
            /// Read-only view over mConstructedTypes; callers can enumerate the types but cannot
            /// add to or remove from them.
            /// </summary>
            public System.Collections.ObjectModel.ReadOnlyCollection<Type> ConstructedTypes { get; private set; }

            readonly List<Type> mConstructedTypes = new List<Type> ();
        }

        /// <summary>
        /// Marker for constructors with no data; which constructor it picks out is decided by code
        /// that looks for it.
        /// </summary>
        [AttributeUsage (AttributeTargets.Constructor)]
        protected class MainCtorAttribute : Attribute
        {
            public MainCtorAttribute () { }
        }

        #endregion        

        #endregion

        /// <summary>
        /// File names of the two data blobs, kept as constants so that loaders and builders use the
        /// same names.
        /// </summary>
        public const string RESOURCES_BLOB_NAME = "resources.bytes";
        public const string ALGORITHMS_BLOB_NAME = "algorithms.bytes";

        /// <summary>
        /// Registers a model constructor for each message code with ModelFactory, grouped by
        /// message family. Each entry pairs an enum value cast to int with a typed constructor, so
        /// codes from the different enums are keyed only by their numeric values. It has to run
        /// before any code-based message construction.
        /// </summary>
        public static void RegistrateProtoModels ()
        {
            //Global messages
            ModelFactory.Append ((int)MessageCode.Wrapper, new TypedModelConstructor<MessageWrapper> ());
            // Battle setup, tick data and player command messages use the plain
            // TypedModelConstructor.
            ModelFactory.Append ((int)MessageCode.BattleDescription, new TypedModelConstructor<BattleDescription> ());
            ModelFactory.Append ((int)MessageCode.TrustedLogicTickData, new TypedModelConstructor<TrustedLogicTickData> ());
            ModelFactory.Append ((int)MessageCode.UntrustedLogicTickData, new TypedModelConstructor<UntrustedLogicTickData> ());
            ModelFactory.Append ((int)MessageCode.MoveToCommand, new TypedModelConstructor<MoveToCommand> ());
            ModelFactory.Append ((int)MessageCode.SetActiveHeroCommand, new TypedModelConstructor<SetActiveHeroCommand> ());
            ModelFactory.Append ((int)MessageCode.TryCastAbilityCommand, new TypedModelConstructor<TryCastAbilityCommand> ());
            ModelFactory.Append ((int)MessageCode.TryCancelAbilityCommand, new TypedModelConstructor<TryCancelAbilityCommand> ());
            ModelFactory.Append ((int)MessageCode.PingCommand, new TypedModelConstructor<PingCommand> ());
            ModelFactory.Append ((int)MessageCode.BattleLoadingProgress, new TypedModelConstructor<BattleLoadingProgress> ());

            //Statistics
            ModelFactory.Append ((int)MessageCode.BattleTopology, new TypedModelConstructor<BattleTopologyModel> ());
            ModelFactory.Append ((int)MessageCode.Statistics, new TypedModelConstructor<StatisticsModel> ());
            ModelFactory.Append ((int)MessageCode.SummaryTeamStatistics, new TypedModelConstructor<SummaryTeamStatisticsModel> ());
            ModelFactory.Append ((int)MessageCode.SummaryHeroStatistics, new TypedModelConstructor<SummaryHeroStatisticsModel> ());

            //BattleMessages

            // Unit
            ModelFactory.Append ((int)MessageCode.EntityUpdate, new TypedModelConstructorWithPool<LogicMessages.EntityUpdateMessage> ());

            // Inner logic messages
            ModelFactory.Append ((int)MessageCode.SyncTime, new TypedModelConstructorWithPool<LogicMessages.SyncTimeMessage> ());

            // Statistics
            ModelFactory.Append ((int)MessageCode.AddStatistics, new TypedModelConstructorWithPool<LogicMessages.StatisticsMessage> ());

            // InputSystem
            ModelFactory.Append ((int)MessageCode.UnitCreate, new TypedModelConstructorWithPool<LogicMessages.UnitCreateMessage> ());
            ModelFactory.Append ((int)MessageCode.UnitOnCreate, new TypedModelConstructorWithPool<LogicMessages.UnitOnCreateMessage> ());

            ModelFactory.Append ((int)MessageCode.DispatchCreate, new TypedModelConstructorWithPool<LogicMessages.DispatchCreateMessage> ());
            ModelFactory.Append ((int)MessageCode.DispatchOnCreate, new TypedModelConstructorWithPool<LogicMessages.DispatchOnCreateMessage> ());

            // AI
            ModelFactory.Append ((int)MessageCode.RefreshAIPolicy, new TypedModelConstructorWithPool<LogicMessages.RefreshAIPolicyMessage> ());

            // Controllable Unit Change
            ModelFactory.Append ((int)MessageCode.ChangeControllableUnitSetMessage, new TypedModelConstructorWithPool<LogicMessages.ChangeControllableUnitSetMessage> ());

            // Unit Respawn
            ModelFactory.Append ((int)MessageCode.UnitRespawnTimes, new TypedModelConstructorWithPool<LogicMessages.UnitRespawnTimesMessage> ());

            // Cheats
            ModelFactory.Append ((int)MessageCode.CheatResponse, new TypedModelConstructorWithPool<Blueprints.CheatResponce> ());

            // CombatComponent

            ModelFactory.Append ((int)AbilityMessageCode.AbilitySet, new TypedModelConstructor<AbilitySetData> ());
            ModelFactory.Append ((int)AbilityMessageCode.AbilitySlot, new TypedModelConstructor<AbilitySlotData> ());
            ModelFactory.Append ((int)AbilityMessageCode.AbilitySlotItem, new TypedModelConstructor<AbilitySlotItemData> ());

            // Blueprints

            // DamageSystem
            ModelFactory.Append ((int)DamageMessageCode.HPChange, new TypedModelConstructorWithPool<Blueprints.HPChange> ());

            ModelFactory.Append ((int)MessageCode.Disconnect, new TypedModelConstructorWithPool<LogicMessages.DisconnectMessage> ());
            ModelFactory.Append ((int)MessageCode.KillUnit, new TypedModelConstructorWithPool<Blueprints.KillUnit> ());
            ModelFactory.Append ((int)MessageCode.TowerPing, new TypedModelConstructorWithPool<Blueprints.TowerPing> ());
            ModelFactory.Append ((int)MessageCode.StartSpawnMinions, new TypedModelConstructorWithPool<Blueprints.StartSpawnMinions> ());
            // Cheats is one of the few MessageCode entries in this block that uses the plain
            // constructor; the blueprints around it are pooled.
            ModelFactory.Append ((int)MessageCode.Cheats, new TypedModelConstructor<CheatCommand> ());
            ModelFactory.Append ((int)MessageCode.MoveCameraToPoint, new TypedModelConstructorWithPool<Blueprints.MoveCameraToPoint> ());
            ModelFactory.Append ((int)MessageCode.ReturnCameraToPlayer, new TypedModelConstructorWithPool<Blueprints.ReturnCameraToPlayer> ());
            ModelFactory.Append ((int)MessageCode.TryCastAbilityResult, new TypedModelConstructorWithPool<Blueprints.TryCastResult> ());
            ModelFactory.Append ((int)MessageCode.EndBattle, new TypedModelConstructorWithPool<Blueprints.EndBattle> ());
            ModelFactory.Append ((int)MessageCode.PlayerPing, new TypedModelConstructorWithPool<Blueprints.PlayerPing> ());
            ModelFactory.Append ((int)MessageCode.PositionPing, new TypedModelConstructorWithPool<Blueprints.PositionPing> ());

            // Common
            ModelFactory.Append ((int)CommonMessageCode.JalverixProto_ObjectValueChar, new TypedModelConstructor<ObjectValueChar> ());
            ModelFactory.Append ((int)CommonMessageCode.JalverixProto_ObjectValueFloat, new TypedModelConstructor<ObjectValueFloat> ());
            ModelFactory.Append ((int)CommonMessageCode.JalverixProto_ObjectValueDouble, new TypedModelConstructor<ObjectValueDouble> ());
            ModelFactory.Append ((int)CommonMessageCode.JalverixProto_ObjectValueShort, new TypedModelConstructor<ObjectValueShort> ());
            ModelFactory.Append ((int)CommonMessageCode.JalverixProto_ObjectValueByte, new TypedModelConstructor<ObjectValueByte> ());
            ModelFactory.Append ((int)CommonMessageCode.JalverixProto_ObjectValueLong, new TypedModelConstructor<ObjectValueLong> ());
            ModelFactory.Append ((int)CommonMessageCode.JalverixProto_ObjectValueBoolean, new TypedModelConstructor<ObjectValueBoolean> ());
            ModelFactory.Append ((int)CommonMessageCode.JalverixProto_ObjectValueInt, new TypedModelConstructor<ObjectValueInt> ());
            ModelFactory.Append ((int)CommonMessageCode.JalverixProto_ObjectValueString, new TypedModelConstructor<ObjectValueString> ());
            ModelFactory.Append ((int)CommonMessageCode.JalverixProto_UnitRespawnTimes, new TypedModelConstructor<UnitRespawnTimes> ());

            // Debug Context
            ModelFactory.Append ((int)DebugMessageCode.InstantiateGraphicPrefab, new TypedModelConstructor<XDebug.InstantiatePrefabMessage> ());
            ModelFactory.Append ((int)DebugMessageCode.DestroyGraphicInstance, new TypedModelConstructor<XDebug.DestroyInstance> ());
            ModelFactory.Append ((int)DebugMessageCode.SetTextMessage, new TypedModelConstructor<XDebug.SetTextMessage> ());
            ModelFactory.Append ((int)DebugMessageCode.SetEntityProperty, new TypedModelConstructor<XDebug.SetEntityProperty> ());
            ModelFactory.Append ((int)DebugMessageCode.RemoveEntityProperty, new TypedModelConstructor<XDebug.RemoveEntityProperty> ());
            
            // Meta and lobby traffic is keyed by ChatMessageCode: battle joining, hero and rune
            // selection, friends, shop boxes and items, quests, rewards, promo codes and battle
            // results.
            ModelFactory.Append ((int)ChatMessageCode.MetaMessageRequest, new TypedModelConstructor<MetaMessageRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.MetaMessageResponse, new TypedModelConstructor<MetaMessageResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.JoinBattleRequest, new TypedModelConstructor<JoinBattleRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.JoinBattleResponse, new TypedModelConstructor<JoinBattleResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.AcceptBattleResponse, new TypedModelConstructor<AcceptBattleResponse> ());
            // AcceptBattleRequest is mapped to the Empty model instead of a type of its own.
            ModelFactory.Append ((int)ChatMessageCode.AcceptBattleRequest, new TypedModelConstructor<Empty> ());
            ModelFactory.Append ((int)ChatMessageCode.ForceStartBattleRequest, new TypedModelConstructor<ForceStartBattleRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.SetHeroRequest, new TypedModelConstructor<SetHeroRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.CreateTeamInfo, new TypedModelConstructor<CreateTeamInfo> ());
            ModelFactory.Append ((int)ChatMessageCode.JoinBattleState, new TypedModelConstructor<JoinBattleState> ());
            ModelFactory.Append ((int)ChatMessageCode.SelectHeroData, new TypedModelConstructor<SelectedHero> ());
            ModelFactory.Append ((int)ChatMessageCode.SelectRunesData, new TypedModelConstructor<SelectedRunes> ());
            ModelFactory.Append ((int)ChatMessageCode.UpdateRuneSetRequest, new TypedModelConstructor<UpdateRuneSetRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.BattleTeam, new TypedModelConstructor<BattleTeam> ());
            // Nested types such as BattleTeam.Player and GeoPing.Entry get their own codes, so
            // they can be built by code just like top-level messages.
            ModelFactory.Append ((int)ChatMessageCode.Player, new TypedModelConstructor<BattleTeam.Player> ());
            ModelFactory.Append ((int)ChatMessageCode.OnlineStatisticsResponse, new TypedModelConstructor<OnlineStatisticsResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.SetRunesRequest, new TypedModelConstructor<SetRunesRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.PlayerNameRequest, new TypedModelConstructor<PlayerNameRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.Ban, new TypedModelConstructor<BanRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.BanResponse, new TypedModelConstructor<BanResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.FriendListPartRequest, new TypedModelConstructor<FriendListPartRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.FriendListPartResponce, new TypedModelConstructor<FriendListPartResponce> ());
            ModelFactory.Append ((int)ChatMessageCode.FriendStatisticResponce, new TypedModelConstructor<FriendStatisticResponce> ());
            ModelFactory.Append ((int)ChatMessageCode.FriendInfo, new TypedModelConstructor<FriendInfo> ());
            ModelFactory.Append ((int)ChatMessageCode.GetHeroRunesRequest, new TypedModelConstructor<GetHeroRunesRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.Box, new TypedModelConstructor<Box> ());
            ModelFactory.Append ((int)ChatMessageCode.Item, new TypedModelConstructor<Item> ());
            ModelFactory.Append ((int)ChatMessageCode.ItemParam, new TypedModelConstructor<ItemParam> ());
            ModelFactory.Append ((int)ChatMessageCode.Price, new TypedModelConstructor<Price> ());
            ModelFactory.Append ((int)ChatMessageCode.AllBoxes, new TypedModelConstructor<AllBoxes> ());
            ModelFactory.Append ((int)ChatMessageCode.PlayerPurchaseRequest, new TypedModelConstructor<PlayerPurchaseRequest> ());
            // Quest, reward and promo-code types come from the Protocol namespaces aliased in the
            // usings, while Meta.Rewards.Reward and the Meta battle result types are named with
            // the Meta prefix.
            ModelFactory.Append ((int)ChatMessageCode.SlotInfo, new TypedModelConstructor<Quests.SlotInfo> ());
            ModelFactory.Append ((int)ChatMessageCode.GetSlotsInfoResponse, new TypedModelConstructor<Quests.GetSlotsInfoResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.CheckSlotsRequest, new TypedModelConstructor<Quests.CheckSlotsRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.CheckSlotsResponse, new TypedModelConstructor<Quests.CheckSlotsResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.QuestSlotsInfo, new TypedModelConstructor<Quests.SlotsInfo> ());
            ModelFactory.Append ((int)ChatMessageCode.RewardInfo, new TypedModelConstructor<Rewards.RewardInfo> ());
            ModelFactory.Append ((int)ChatMessageCode.RewardsResponse, new TypedModelConstructor<Rewards.RewardsResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.ResourcesInfo, new TypedModelConstructor<PlayerResources> ());
            ModelFactory.Append ((int)ChatMessageCode.Reward, new TypedModelConstructor<Meta.Rewards.Reward> ());
            ModelFactory.Append ((int)ChatMessageCode.GeoPingResponse, new TypedModelConstructor<GeoPing> ());
            ModelFactory.Append ((int)ChatMessageCode.GeoPingResponseEntry, new TypedModelConstructor<GeoPing.Entry> ());
            ModelFactory.Append ((int)ChatMessageCode.FriendGroupLeaveResponce, new TypedModelConstructor<FriendGroupLeaveResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.FriendsGroupInfo, new TypedModelConstructor<FriendsGroupInfo> ());
            ModelFactory.Append ((int)ChatMessageCode.CheatInfo, new TypedModelConstructor<CheatData> ());
            ModelFactory.Append ((int)ChatMessageCode.GetPlayerInfoRequest, new TypedModelConstructor<GetPlayerInfoRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.GroupInvite, new TypedModelConstructor<FriendGroupInviteData> ());
            ModelFactory.Append ((int)ChatMessageCode.OnlineStatusResponse, new TypedModelConstructor<OnlineStatusResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.SaveAsyncBattleResultRequest, new TypedModelConstructor<SaveAsyncBattleResultRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.BattlePlayerResult, new TypedModelConstructor<Meta.BattlePlayerResult> ());
            ModelFactory.Append ((int)ChatMessageCode.BattleTeamResult, new TypedModelConstructor<Meta.BattleTeamResult> ());
            ModelFactory.Append ((int)ChatMessageCode.BattleResult, new TypedModelConstructor<Meta.BattleResult> ());
            ModelFactory.Append ((int)ChatMessageCode.SaveAsyncBattleResultResponse, new TypedModelConstructor<SaveAsyncBattleResultResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.StatisticIdRequest, new TypedModelConstructor<StatisticIdRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.SetFacebookAccountRequest, new TypedModelConstructor<SetFacebookAccountRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.SetSummonersPowerRequest, new TypedModelConstructor<SetSummonersPowerRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.ActivatePromoCodeRequest, new TypedModelConstructor<PromoCodes.ActivatePromoCodeRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.ActivatePromoCodeResponse, new TypedModelConstructor<PromoCodes.ActivatePromoCodeResponse> ());
            ModelFactory.Append ((int)ChatMessageCode.ClientInfoRequest, new TypedModelConstructor<ClientInfoRequest> ());
            ModelFactory.Append ((int)ChatMessageCode.SelectSummonersPowerRequest, new TypedModelConstructor<SelectedSummonersPower> ());
            ModelFactory.Append ((int)ChatMessageCode.PveMissionResult, new TypedModelConstructor<SaveAsyncPveBattleResultRequest> ());
            
            //player context messages
            ModelFactory.Append ((int)PlayerContextMessageCode.Common, new TypedModelConstructor<PlayerContext.Common> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.Rune, new TypedModelConstructor<PlayerContext.Rune> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.Runes, new TypedModelConstructor<PlayerContext.Runes> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.Hero, new TypedModelConstructor<PlayerContext.Hero> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.ActiveRunes, new TypedModelConstructor<PlayerContext.HeroActiveRunes> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.Heroes, new TypedModelConstructor<PlayerContext.Heroes> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.RuneSet, new TypedModelConstructor<PlayerContext.HeroRuneSet> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.RuneSets, new TypedModelConstructor<PlayerContext.HeroRuneSets> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.StartupData, new TypedModelConstructor<PlayerContext.StartupData> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.LatestRuneSet, new TypedModelConstructor<PlayerContext.HeroRunesData> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.Quests, new TypedModelConstructor<PlayerContext.Quests> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.Spell, new TypedModelConstructor<PlayerContext.HeroSpell> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.Spells, new TypedModelConstructor<PlayerContext.HeroSpells> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.Player, new TypedModelConstructor<PlayerContext.Player> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.LevelData, new TypedModelConstructor<PlayerContext.LevelData> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.PveMission, new TypedModelConstructor<PlayerContext.PveMission> ());
            ModelFactory.Append ((int)PlayerContextMessageCode.PveMissions, new TypedModelConstructor<PlayerContext.PveMissions> ());

            //MatchMaker
            ModelFactory.Append ((int)MatchMakerMessageCode.MatchMakerMessage, new TypedModelConstructor<MatchMakerMessage> ());
            ModelFactory.Append ((int)MatchMakerMessageCode.JoinRequest, new TypedModelConstructor<JoinRequest> ());
            ModelFactory.Append ((int)MatchMakerMessageCode.LeaveNotify, new TypedModelConstructor<LeaveNotify> ());
            ModelFactory.Append ((int)MatchMakerMessageCode.PrivateNodeMessage, new TypedModelConstructor<PrivateNodeMessage> ());
            ModelFactory.Append ((int)MatchMakerMessageCode.JoinAnswer, new TypedModelConstructor<JoinAnswer> ());
            ModelFactory.Append ((int)MatchMakerMessageCode.AliveBattle, new TypedModelConstructor<AliveBattle> ());
            ModelFactory.Append ((int)MatchMakerMessageCode.GroupJoinRequest, new TypedModelConstructor<GroupJoinRequest> ());
            ModelFactory.Append ((int)MatchMakerMessageCode.BattleCreateData, new TypedModelConstructor<BattleCreateData> ());
            ModelFactory.Append ((int)MatchMakerMessageCode.MatchmakerStatData, new TypedModelConstructor<Meta.MatchmakerStatData> ());
            ModelFactory.Append ((int)MatchMakerMessageCode.Data, new TypedModelConstructor<Meta.MatchmakerStatData.MatchmakerHoarder> ());


            //Debug
            ModelFactory.Append ((int)DebugMessageCode.InternalBlueprintDebug, new TypedModelConstructorWithPool<DebugBlueprints.DebugUniversalBlueprint> ());
        }

        /// <summary>
        /// Returns false and leaves the helpers untouched when ResourceFactory rejects the blob.
        /// Only after a successful load does it read animation, resource and GUI resource names
        /// from the factory, so the helpers are always seeded from the blob that was just accepted.
        /// </summary>
        public static bool SetResorcesBlobData (byte[] data)
        {
            if (!ResourceFactory.Instance.SetBlobData (data))
            {
                return false;
            }
            // The three init calls run in a fixed order; each takes its names from
            // ResourceFactory.Instance, which must already hold the new blob.
            AnimationHelper.InitAnimations (ResourceFactory.Instance.GetAnimationNames ());
            ResourcesHelper.InitResources (ResourceFactory.Instance.GetResourceNames ());
            ResourcesHelper.InitGuiResources (ResourceFactory.Instance.GetGuiResourceNames ());
            return true;
        }

        /// <summary>
        /// Applies the operation as val1 op val2, for example Less with 3 and 5 gives true and
        /// GraterOrEqual with 5 and 5 gives true. Any value outside the six known cases returns
        /// false.
        /// </summary>
        public static bool CompareValues (CompareOperation operation, int val1, int val2)
        {
            switch (operation)
            {
                case CompareOperation.Equal: return val1 == val2;
                case CompareOperation.NotEqual: return val1 != val2;
                case CompareOperation.Less: return val1 < val2;
                case CompareOperation.LessOrEqual: return val1 <= val2;
                case CompareOperation.Grater: return val1 > val2;
                case CompareOperation.GraterOrEqual: return val1 >= val2;
                default: return false;
            }
        }

        /// <summary>
        /// Float version of the same switch. Equal and NotEqual use exact comparison, so 0.1f +
        /// 0.2f tested against 0.3f can fail. If either value is NaN, every case returns false
        /// except NotEqual, which returns true; unknown operations return false.
        /// </summary>
        public static bool CompareValues (CompareOperation operation, float val1, float val2)
        {
            switch (operation)
            {
                case CompareOperation.Equal: return val1 == val2;
                case CompareOperation.NotEqual: return val1 != val2;
                case CompareOperation.Less: return val1 < val2;
                case CompareOperation.LessOrEqual: return val1 <= val2;
                case CompareOperation.Grater: return val1 > val2;
                case CompareOperation.GraterOrEqual: return val1 >= val2;
                default: return false;
            }
        }

    }
}
