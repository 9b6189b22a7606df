/*
 * Manages battle description data. LoadBlob reads a description file and passes its bytes to
 * SetDescriptionsData. DescriptionsByPath records which unit ids came from which file path, so
 * that one path's entries can be unloaded or reloaded as a group. The data structs each pass their
 * fields by ref to an IBinarySerializer in a fixed order, and that order is the binary layout.
 * SummonersPowerDescriptions decodes a container of records into read-only wrappers and answers id
 * lookups and asset paths. UnitDescription exposes IUnitDescriptionData read-only and gets its
 * icon paths from a UnitDescriptionResources built from the unit's folder name.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Shared.BinarySerializer;
using Color32 = UnityEngine.Color32;

namespace Shared.Battle
{
  public abstract partial class Common
  {
    public sealed partial class Descriptions : IDescriptions
    {
      /// <summary>
      /// Returns true without reading anything when mStorage already holds this path and no reload
      /// is forced. It returns false only when the file does not exist.
      /// </summary>
      public bool LoadBlob( string descriptionPath, bool forceReload )
      {
        if ( mStorage.ContainsDescriptions( descriptionPath ) && !forceReload )
        {
          return true;
        }

        // On a forced reload, the path's earlier entries are unloaded before the file is read
        // again. The new bytes then start from an empty slot for this path instead of meeting
        // their own old ids.
        if ( forceReload && mStorage.ContainsDescriptions( descriptionPath ) )
        {
          this.UnLoadDescriptions( descriptionPath );
        }

        if ( File.Exists( descriptionPath ) )
        {
          // File.ReadAllBytes throws on I/O errors such as a locked or unreadable file. Nothing
          // here catches that, so the exception reaches the caller instead of producing a false
          // result.
          var bytes = File.ReadAllBytes( descriptionPath );
          SetDescriptionsData( descriptionPath, bytes );
        }
        else
        {
          Log.e( "LoadDescriptions: can't find descriptions blob, {0}" + descriptionPath );
          return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Keeps two maps in step: UnitDescriptions maps each id to its description, and
    /// mDescriptionsPaths maps each path to the ids it contributed. Unloading a path removes only
    /// the ids listed under it.
    /// </summary>
    protected sealed class DescriptionsByPath<T> where T : IUnitDescription
    {
      /// <summary>
      /// This field is public, so entries written into it directly are not listed under any path.
      /// The unload methods never remove such entries.
      /// </summary>
      public Dictionary<short, T> UnitDescriptions = new Dictionary<short, T>();

      private readonly Dictionary<string, List<short>> mDescriptionsPaths = new Dictionary<string, List<short>>();

      /// <summary>
      /// When the id is missing, logs an error and returns default(T), which is null for reference
      /// types. Callers must check the result, or call ContainsDescription first to avoid the log.
      /// </summary>
      public T GetUnitDescription( short descriptionId )
      {
        T desc;
        if ( this.UnitDescriptions.TryGetValue( descriptionId, out desc ) )
        {
          return desc;
        }

        Log.e( "Can't find unit description with id \"{0}\"", descriptionId );
        return default( T );
      }
      public bool ContainsDescriptions( string path )
      {
        return this.mDescriptionsPaths.ContainsKey( path );
      }
      public bool ContainsDescription( short descriptionId )
      {
        return this.UnitDescriptions.ContainsKey( descriptionId );
      }

      /// <summary>
      /// Paths are gathered into a separate list and removed after the loop, because removing keys
      /// from a Dictionary while enumerating its Keys throws InvalidOperationException. Entries
      /// that were added straight to UnitDescriptions stay.
      /// </summary>
      public void UnloadAllDescriptions()
      {
        var removed = new List<string>();

        foreach ( var path in this.mDescriptionsPaths.Keys )
        {
          if ( this.mDescriptionsPaths.ContainsKey( path ) )
          {
            var ids = this.mDescriptionsPaths[path];
            for ( int i = 0; i < ids.Count; i++ )
            {
              this.UnitDescriptions.Remove( ids[i] );
            }
            removed.Add( path );
          }
          else
          {
            Log.e( "dont have descriptions from file " + path );
          }
        }

        for ( int i = 0; i < removed.Count; i++ )
        {
          this.mDescriptionsPaths.Remove( removed[i] );
        }
      }

      /// <summary>
      /// An unknown path is only logged; nothing throws and neither map changes.
      /// </summary>
      public void UnLoadDescriptions( string dataPath )
      {
        if ( this.mDescriptionsPaths.ContainsKey( dataPath ) )
        {
          var ids = this.mDescriptionsPaths[dataPath];
          for ( int i = 0; i < ids.Count; i++ )
          {
            this.UnitDescriptions.Remove( ids[i] );
          }
          this.mDescriptionsPaths.Remove( dataPath );
        }
        else
        {
          Log.e( "dont have descriptions from file " + dataPath );
        }
      }
      /// <summary>
      /// Follows the same skip-or-reload rule as LoadBlob. The path entry is created even when
      /// newDescriptions is empty, so later non-forced calls for that path return early. An id that
      /// is already present, from any path, is logged and skipped, and the first owner keeps it.
      /// Example: path A holds id 5; adding path B with ids 5 and 6 registers only 6 under B, so
      /// unloading B leaves A's id 5 in place.
      /// </summary>
      public void AddDescriptions( string descriptionsPath, IDictionary<short, T> newDescriptions, bool forceReload )
      {
        if ( this.mDescriptionsPaths.ContainsKey( descriptionsPath ) && !forceReload )
        {
          return;
        }
        if ( forceReload && this.mDescriptionsPaths.ContainsKey( descriptionsPath ) )
        {
          this.UnLoadDescriptions( descriptionsPath );
        }

        // Needed after a forced reload, because UnLoadDescriptions removed the key. It also covers
        // the first load of a path.
        if ( !this.mDescriptionsPaths.ContainsKey( descriptionsPath ) )
        {
          this.mDescriptionsPaths.Add( descriptionsPath, new List<short>() );
        }

        foreach ( var unitDescription in newDescriptions )
        {
          if ( this.UnitDescriptions.ContainsKey( unitDescription.Key ) )
          {
            Log.e( "Duplicate unit description Id: {0}, {1}. Conflicts with: {2}", unitDescription.Value.DescriptionId, unitDescription.Value.Name, this.UnitDescriptions[unitDescription.Value.DescriptionId].Name );
          }
          else
          {
            this.UnitDescriptions.Add( unitDescription.Value.DescriptionId, unitDescription.Value );
            this.mDescriptionsPaths[descriptionsPath].Add( unitDescription.Value.DescriptionId );
          }
        }
      }
      /// <summary>
      /// Must be called before AddNewUnitDescription for a path not seen yet. That method indexes
      /// mDescriptionsPaths by the path and would otherwise throw KeyNotFoundException.
      /// </summary>
      public void AddNewPathIfNeeded( string descriptionsPath )
      {
        if ( !this.mDescriptionsPaths.ContainsKey( descriptionsPath ) )
        {
          this.mDescriptionsPaths.Add( descriptionsPath, new List<short>() );
        }
      }

      /// <summary>
      /// Unlike AddDescriptions, a duplicate unitId makes Dictionary.Add throw ArgumentException.
      /// The throw comes before the path list is touched, so the two maps stay consistent.
      /// </summary>
      public void AddNewUnitDescription( string descriptionsPath, short unitId, T unitDescription )
      {
        this.UnitDescriptions.Add( unitId, unitDescription );
        this.mDescriptionsPaths[descriptionsPath].Add( unitId );
      }
    }

    /// <summary>
    /// String names matching the three grow-parameter properties, BaseValue, LevelGrowth and
    /// TeamGrowth.
    /// </summary>
    protected sealed class GrowParameterConstants
    {
      public const string FN_GROW_PARAM_BASEVALUE = "BaseValue";
      public const string FN_GROW_PARAM_LEVEL_GROWTH = "LevelGrowth";
      public const string FN_GROW_PARAM_TEAM_GROWTH = "TeamGrowth";
    }

    /// <summary>
    /// Describes one integer stat as a base value plus a per-level growth and a per-team-experience
    /// growth. Evaluate chooses which growth applies from the unit class.
    /// </summary>
    public class IntGrowParameter : IDataStruct, IGrowParameter<int>
    {
      protected int mBaseValue;
      protected int mLevelGrowth;
      protected int mTeamGrowth;

      public int BaseValue
      {
        get { return mBaseValue; }
        set { mBaseValue = value; }
      }

      public int LevelGrowth
      {
        get { return mLevelGrowth; }
        set { mLevelGrowth = value; }
      }

      public int TeamGrowth
      {
        get { return mTeamGrowth; }
        set { mTeamGrowth = value; }
      }

      /// <summary>
      /// Computes a stat for the unit's current state. Only the PVP model is supported; any
      /// other model throws. Towers grow with team experience and monsters and summons with level.
      /// Any other class gets BaseValue alone. The growth part is always rounded up to a whole
      /// number. For example, with BaseValue 100, LevelGrowth 7 and level 2.5, a monster gets 100 +
      /// ceil(17.5) = 118. With TeamGrowth 3 and teamExp 1.2, a tower gets 100 + ceil(3.6) = 104.
      /// </summary>
      public int Evaluate( GrowthModel model, float teamExp, float level, UnitClassValue unitType )
      {
        if ( model != GrowthModel.PVP )
          throw new NotImplementedException( "non PVP RPG parameters are not implemented" );
        var result = this.BaseValue;
        // Tower is tested first, so a class value that matches both Tower and Neutral or Summoned
        // gets team growth only.
        if ( unitType.Matches( UnitClassType.Tower, false ) )
          result += (int)Math.Ceiling( this.TeamGrowth * teamExp );
        else if ( unitType.Matches( UnitClassType.Neutral, false ) || unitType.Matches( UnitClassType.Summoned, false ) )
          result += (int)Math.Ceiling( level * this.LevelGrowth );
        return result;
      }

      /// <summary>
      /// The order written is BaseValue, TeamGrowth, LevelGrowth, which differs from the
      /// declaration order. This sequence is the stored layout, so reordering these calls breaks
      /// existing blobs.
      /// </summary>
      public bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref mBaseValue );
        dst.Add( ref mTeamGrowth );
        dst.Add( ref mLevelGrowth );

        return true;
      }
    }

    /// <summary>
    /// The float counterpart of IntGrowParameter, with the same three values and the same class
    /// rules in Evaluate.
    /// </summary>
    public class FloatGrowParameter : IDataStruct, IGrowParameter<float>
    {
      protected float mBaseValue;
      protected float mLevelGrowth;
      protected float mTeamGrowth;

      public float BaseValue
      {
        get { return mBaseValue; }
        set { mBaseValue = value; }
      }

      public float LevelGrowth
      {
        get { return mLevelGrowth; }
        set { mLevelGrowth = value; }
      }

      public float TeamGrowth
      {
        get { return mTeamGrowth; }
        set { mTeamGrowth = value; }
      }

      /// <summary>
      /// The base stays fractional, but the growth term is rounded up and cast to an integer before
      /// it is added. Example: BaseValue 1.5, LevelGrowth 0.3 and level 2 for a summon give 1.5 +
      /// ceil(0.6) = 2.5. A tower with TeamGrowth 0.5 and teamExp 3 gets 1.5 + ceil(1.5) = 3.5.
      /// </summary>
      public float Evaluate( GrowthModel model, float teamExp, float level, UnitClassValue unitType )
      {
        if ( model != GrowthModel.PVP )
          throw new NotImplementedException( "non PVP RPG parameters are not implemented" );
        var result = this.BaseValue;
        if ( unitType.Matches( UnitClassType.Tower, false ) )
          result += (int)Math.Ceiling( this.TeamGrowth * teamExp );
        else if ( unitType.Matches( UnitClassType.Neutral, false ) || unitType.Matches( UnitClassType.Summoned, false ) )
          result += (int)Math.Ceiling( level * this.LevelGrowth );
        return result;
      }

      /// <summary>
      /// Uses the same field order as the integer version, so both kinds of parameter share one
      /// layout apart from value width.
      /// </summary>
      public bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref mBaseValue );
        dst.Add( ref mTeamGrowth );
        dst.Add( ref mLevelGrowth );

        return true;
      }
    }

    /// <summary>
    /// Base for stored records with an id and a tag. Id stays -1 until it is set, for example by
    /// deserialization.
    /// </summary>
    protected abstract class DescriptionBase : IDataStruct, IDescriptionBase
    {
      public short Id = -1;
      public string Tag;

      protected DescriptionBase()
      {
      }

      /// <summary>
      /// Explicit interface members give consumers read-only access to the public fields.
      /// </summary>
      short IDescriptionBase.Id
      {
        get { return Id; }
      }

      string IDescriptionBase.Tag
      {
        get { return Tag; }
      }

      /// <summary>
      /// Derived classes call this before their own fields, so Id and Tag lead every derived record
      /// in the stream.
      /// </summary>
      public virtual bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref Id );
        dst.Add( ref Tag );
        return true;
      }
    }

    // item
    protected class BuffData : IDataStruct, IBuffData
    {
      public RpgParameter Parameter;

      public bool IsPercent;

      public float Value;

      RpgParameter IBuffData.Parameter
      {
        get { return Parameter; }
      }

      bool IBuffData.IsPercent
      {
        get { return IsPercent; }
      }

      float IBuffData.Value
      {
        get { return Value; }
      }

      /// <summary>
      /// The serializer takes every field by ref, so the same method can fill the object or record
      /// it. Its call order is the record layout.
      /// </summary>
      public bool Serialize( IBinarySerializer dst )
      {
        // The enum is copied into a byte, passed by ref and copied back. The field therefore ends
        // up holding whatever value the serializer leaves in tmp, and it takes one byte in the
        // layout.
        byte tmp = (byte)Parameter;
        dst.Add( ref tmp );
        Parameter = (RpgParameter)tmp;
        dst.Add( ref IsPercent );
        dst.Add( ref Value );

        return true;
      }
    }

    /// <summary>
    /// The array is returned through the IEnumerable of the interface type by array covariance. A
    /// null Items array comes back as null, not as an empty sequence.
    /// </summary>
    protected class Equipment : IDataStruct, IEquipment
    {
      public EquipmentItemData[] Items;

      IEnumerable<IEquipmentItemData> IEquipment.Items
      {
        get { return Items; }
      }

      public bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref Items );
        return true;
      }
    }

    /// <summary>
    /// Power is stored ahead of the buff array.
    /// </summary>
    protected class EquipmentBuffData : IDataStruct, IEquipmentBuffData
    {
      public int Power;
      public BuffData[] Data;

      int IEquipmentBuffData.Power
      {
        get { return Power; }
      }

      IEnumerable<IBuffData> IEquipmentBuffData.Data
      {
        get { return Data; }
      }

      public bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref Power );
        dst.Add( ref Data );
        return true;
      }
    }

    /// <summary>
    /// The top-level equipment record holds items, then recipes, then level-up prices.
    /// CreateFromBytes hands the decoding to CommonDataConstructor.
    /// </summary>
    protected class EquipmentDataContainer : IDataStruct
    {
      public ItemData[] Items;
      public Recipe[] Recipes;
      public int[] LevelUpPrices;

      public bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref Items );
        dst.Add( ref Recipes );
        dst.Add( ref LevelUpPrices );

        return true;
      }

      public static EquipmentDataContainer CreateFromBytes( byte[] bytes )
      {
        return CommonDataConstructor<EquipmentDataContainer>.CreateFromBytes( bytes );
      }
    }

    protected class EquipmentItemData : IDataStruct, IEquipmentItemData
    {
      public EquipmentBuffData[] BuffsData;
      public short RecipeId;

      short IEquipmentItemData.RecipeId
      {
        get { return RecipeId; }
      }

      IEnumerable<IEquipmentBuffData> IEquipmentItemData.BuffsData
      {
        get { return BuffsData; }
      }

      /// <summary>
      /// RecipeId is written before BuffsData, the reverse of the declaration order; the layout
      /// follows the calls.
      /// </summary>
      public bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref RecipeId );
        dst.Add( ref BuffsData );
        return true;
      }
    }

    // item
    protected class Recipe : DescriptionBase, IDescriptionBase, IRecipe
    {
      /// <summary>
      /// Each entry holds the components for one level and sub-level of this recipe.
      /// </summary>
      public RecipeData[] Data;

      IEnumerable<IRecipeData> IRecipe.Data
      {
        get { return Data; }
      }

      public override bool Serialize( IBinarySerializer dst )
      {
        // Id and Tag must come first to match the stream, so base.Serialize runs before the
        // recipe's own array.
        base.Serialize( dst );
        dst.Add( ref Data );
        return true;
      }
    }

    protected class RecipeData : IDataStruct, IRecipeData
    {
      public byte Level;
      public byte SubLevel;

      public RecipeItemData[] Components;

      byte IRecipeData.Level
      {
        get { return Level; }
      }

      byte IRecipeData.SubLevel
      {
        get { return SubLevel; }
      }

      IEnumerable<IRecipeItemData> IRecipeData.Components
      {
        get { return Components; }
      }

      /// <summary>
      /// Level and SubLevel take one byte each, followed by the component array.
      /// </summary>
      public bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref Level );
        dst.Add( ref SubLevel );
        dst.Add( ref Components );
        return true;
      }
    }

    protected class RecipeItemData : IDataStruct, IRecipeItemData
    {
      public byte Count;
      public short ComponentId;

      short IRecipeItemData.ComponentId
      {
        get { return ComponentId; }
      }

      byte IRecipeItemData.Count
      {
        get { return Count; }
      }

      /// <summary>
      /// ComponentId is written before Count, the reverse of the declaration order.
      /// </summary>
      public bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref ComponentId );
        dst.Add( ref Count );
        return true;
      }
    }

    protected class ItemData : DescriptionBase, IDescriptionBase, IItemData
    {
      public ItemType ItemType;
      public short MaxStack;
      public byte MaxCount;
      public int SellPrice;

      ItemType IItemData.ItemType
      {
        get { return ItemType; }
      }

      short IItemData.MaxStack
      {
        get { return MaxStack; }
      }

      byte IItemData.MaxCount
      {
        get { return MaxCount; }
      }

      int IItemData.SellPrice
      {
        get { return SellPrice; }
      }

      /// <summary>
      /// The base fields come first, then the item type as one byte using the same round-trip as
      /// BuffData, then the stack, count and price fields.
      /// </summary>
      public override bool Serialize( IBinarySerializer dst )
      {
        base.Serialize( dst );
        byte tmp = (byte)ItemType;
        dst.Add( ref tmp );
        ItemType = (ItemType)tmp;
        dst.Add( ref MaxStack );
        dst.Add( ref MaxCount );
        dst.Add( ref SellPrice );
        return true;
      }
    }

    // unit classes
    [DebuggerDisplay( "Name = {Name}, Level = {AccountLevel}, Id = {Id}" )]
    protected class SummonersPower : ISummonersPower, ISummonersPowerData
    {
      /// <summary>
      /// Forwards every property to the wrapped data on each access; it keeps no values of its own.
      /// The constructor does not check for null, so a null data object makes every property throw
      /// NullReferenceException.
      /// </summary>
      private readonly ISummonersPowerData mData;
      public SummonersPower( ISummonersPowerData data )
      {
        this.mData = data;
      }
      public short Id { get { return this.mData.Id; } }
      public string Tag { get { return this.mData.Tag; } }
      public string Name { get { return this.mData.Name; } }
      public string Description { get { return this.mData.Description; } }
      public bool Enabled { get { return this.mData.Enabled; } }
      public byte AccountLevel { get { return this.mData.AccountLevel; } }
    }
    /// <summary>
    /// The serialized form of a summoner's power. Id is -1 until it is read.
    /// </summary>
    public class SummonersPowerData : IDataStruct, ISummonersPowerData
    {
      public short Id = -1;
      public string Tag;
      public string Name;
      public string Description;
      public bool Enabled;
      public byte AccountLevel;

      short ISummonersPowerData.Id { get { return Id; } }
      string ISummonersPowerData.Tag { get { return Tag; } }
      string ISummonersPowerData.Name { get { return Name; } }
      string ISummonersPowerData.Description { get { return Description; } }
      bool ISummonersPowerData.Enabled { get { return Enabled; } }
      byte ISummonersPowerData.AccountLevel { get { return AccountLevel; } }

      /// <summary>
      /// Fields are written in declaration order. This sequence is the stored layout that
      /// SummonersPowerDataContainer reads.
      /// </summary>
      public bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref Id );
        dst.Add( ref Tag );
        dst.Add( ref Name );
        dst.Add( ref Description );
        dst.Add( ref Enabled );
        dst.Add( ref AccountLevel );
        return true;
      }
    }
    public class SummonersPowerDataContainer : IDataStruct
    {
      public SummonersPowerData[] Data;

      public bool Serialize( IBinarySerializer dst )
      {
        dst.Add( ref Data );
        return true;
      }

      /// <summary>
      /// Decoding goes through CommonDataConstructor, as it does for EquipmentDataContainer.
      /// </summary>
      public static SummonersPowerDataContainer CreateFromBytes( byte[] bytes )
      {
        return CommonDataConstructor<SummonersPowerDataContainer>.CreateFromBytes( bytes );
      }
    }
    /// <summary>
    /// Holds wrappers in load order. Every lookup is a linear scan of that list.
    /// </summary>
    public class SummonersPowerDescriptions : ISummonersPowerDescriptions
    {
      private const string SUMMONERS_POWER_ICON_DIRECTORY = "Assets/_DATA/SummonerPower/Icons";
      private const string SUMMONERS_POWER_TUTORIAL_DIRECTORY = "Assets/_DATA/SummonerPower/Tutorials";
      private const string SUMMONERS_POWER_COMBINE_PATTERN = "{0}/sp_{1}.png";

      private List<SummonersPower> mDescriptions = new List<SummonersPower>();

      /// <summary>
      /// The file path is dataPath combined with a fixed asset-relative path. File.ReadAllBytes
      /// throws FileNotFoundException when the file is absent, so Create(string) and Init(string)
      /// throw instead of returning empty.
      /// </summary>
      private static byte[] GetBytes( string dataPath )
      {
        var filePath = Path.Combine( dataPath, "Assets/LogicResources/Runtime/Data/SummonersPower.bytes" );
        var bytes = File.ReadAllBytes( filePath );
        if ( bytes == null )
        {
          Log.e( "Summoners Power Data is null!" );
          return null;
        }

        return bytes;
      }

      public static SummonersPowerDescriptions Create( string dataPath )
      {
        return Create( GetBytes( dataPath ) );
      }
      /// <summary>
      /// Returns null for null or zero-length input, so callers must check the result. Otherwise it
      /// builds a new instance and runs Init on it.
      /// </summary>
      public static SummonersPowerDescriptions Create( byte[] bytes )
      {
        if ( bytes == null || bytes.Length == 0 )
        {
          return null;
        }

        var desc = new SummonersPowerDescriptions();
        desc.Init( bytes );

        return desc;
      }

      public void Init( string dataPath )
      {
        this.Init( GetBytes( dataPath ) );
      }

      /// <summary>
      /// The list is cleared first, so calling Init again replaces the loaded powers instead of
      /// appending to them. Null or empty bytes, or a container without a data array, leave the
      /// list empty instead of failing.
      /// </summary>
      public void Init( byte[] bytes )
      {
        this.mDescriptions.Clear();

        if ( bytes != null && bytes.Length > 0 )
        {
          var data = SummonersPowerDataContainer.CreateFromBytes( bytes );
          if ( data != null && data.Data != null )
          {
            foreach ( var dataItem in data.Data )
            {
              var item = new SummonersPower( dataItem );
              this.mDescriptions.Add( item );
            }
          }
        }
      }

      /// <summary>
      /// Lazy iterator: nothing runs until enumeration starts. The count is read once at that
      /// point, and the wrappers are yielded by index in load order.
      /// </summary>
      public IEnumerable<ISummonersPower> Descriptions
      {
        get
        {
          var count = this.mDescriptions.Count;
          for ( int i = 0; i < count; i++ )
          {
            yield return this.mDescriptions[i];
          }
        }
      }

      /// <summary>
      /// The first wrapper whose Id matches wins, and null is returned when none matches. Cost
      /// grows with the number of powers.
      /// </summary>
      public ISummonersPower GetSummonersPower( short descId )
      {
        var count = this.mDescriptions.Count;
        for ( int i = 0; i < count; i++ )
        {
          var desc = this.mDescriptions[i];
          if ( desc.Id == descId )
          {
            return desc;
          }
        }
        return null;
      }

      /// <summary>
      /// Returns null for an unknown id. Otherwise it builds a new slot-data object on every call,
      /// without caching.
      /// </summary>
      public IAbilitySlotData GetSlotData( short descId )
      {
        var power = this.GetSummonersPower( descId );
        if ( power == null )
        {
          return null;
        }

        return new SummonersPowerAbilitySlotData( power );
      }

      public IAbilityData GetAbilityData( short descId )
      {
        return this.GetAbilityData( this.GetSummonersPower( descId ) );
      }
      /// <summary>
      /// Resolves the power's Tag to an ability id and then to a resource id through the
      /// ResourceFactory singleton. It returns null when that resource id is not valid, and a newly
      /// built AbilityData otherwise.
      /// </summary>
      public IAbilityData GetAbilityData( ISummonersPower power )
      {
        if ( power == null )
        {
          return null;
        }

        IAbilityData data = null;
        var abilityId = ResourceFactory.Instance.GetAbilityId( power.Tag );
        var resId = ResourceFactory.Instance.GetAbilityResourceId( abilityId );
        if ( resId.IsValid )
        {
          data = new AbilityData( ResourceFactory.Instance.Build<AbilityResData>( resId ), null );
        }

        return data;
      }

      /// <summary>
      /// Example: descId 7 gives "Assets/_DATA/SummonerPower/Icons/sp_7.png". The file's existence
      /// is not checked.
      /// </summary>
      public string GetIconPath( short descId )
      {
        return string.Format( SUMMONERS_POWER_COMBINE_PATTERN, SUMMONERS_POWER_ICON_DIRECTORY, descId );
      }
      /// <summary>
      /// Uses the same pattern as the icon path, with the tutorials directory, so id 7 gives
      /// ".../Tutorials/sp_7.png".
      /// </summary>
      public string GetTutorialPath( short descId )
      {
        return string.Format( SUMMONERS_POWER_COMBINE_PATTERN, SUMMONERS_POWER_TUTORIAL_DIRECTORY, descId );
      }

      /// <summary>
      /// Presents one summoner's power as an ability slot. It has a single item, the fixed slot
      /// type SummonersPower, no combo, slot type id 0 and no global cooldown.
      /// </summary>
      protected class SummonersPowerAbilitySlotData : IAbilitySlotData
      {
        private SummonersPowerAbilitySlotItemData mSlot;
        private string mOverviewHeader;
        private string mOverview;

        public SummonersPowerAbilitySlotData( ISummonersPower power )
        {
          // The ability id is resolved from Tag once, here. The Tag also serves as the item name.
          // Name and Description are captured now, so they are not re-read from the power later.
          mSlot = new SummonersPowerAbilitySlotItemData( ResourceFactory.Instance.GetAbilityId( power.Tag ), power.Tag );
          mOverviewHeader = power.Name;
          mOverview = power.Description;
        }

        AbilitySlotType IAbilitySlotData.SlotType
        {
          get { return AbilitySlotType.SummonersPower; }
        }

        bool IAbilitySlotData.IsComboAbility
        {
          get { return false; }
        }

        int IAbilitySlotData.SlotTypeId
        {
          get { return 0; }
        }

        DeltaTime IAbilitySlotData.GlobalCooldown
        {
          get { return DeltaTime.Zero; }
        }

        IEnumerable<IAbilitySlotItemData> IAbilitySlotData.SlotItems
        {
          // Each enumeration yields exactly the one slot item built in the constructor.
          get { yield return mSlot; }
        }

        string IAbilitySlotData.OverviewHeader
        {
          get { return mOverviewHeader; }
        }

        string IAbilitySlotData.Overview
        {
          get { return mOverview; }
        }

        protected class SummonersPowerAbilitySlotItemData : IAbilitySlotItemData
        {
          private string mName;
          /// <summary>
          /// The -1 default is always replaced by the constructor argument.
          /// </summary>
          private int mAbilityId = -1;

          public SummonersPowerAbilitySlotItemData( int abilityId, string name )
          {
            mAbilityId = abilityId;
            mName = name;
          }

          int IAbilitySlotItemData.AbilityId
          {
            get { return mAbilityId; }
          }

          string IAbilitySlotItemData.Name
          {
            get { return mName; }
          }

          DeltaTime IAbilitySlotItemData.ActiveTimeout
          {
            get { return DeltaTime.Zero; }
          }
        }
      }
    }

    protected partial class UnitDescriptionData : IDataStruct, IUnitDescriptionData
    {
      public UnitClassType UnitClassType;
      public CharacterRole CharacterRole;

      public short DescriptionId;
      public AbilitySetData Abilities;
      public string Name;
      public string DisplayName;

      public float UnitLogicSize;
      public float VisibilityRadius;
      public int BaseDeathExp;
      public DeltaTime ReviveTimeout;

      public float HealthRegenerationBase;
      /// <summary>
      /// Health uses integer growth, and the other growing stats use float growth. All of them are
      /// evaluated per unit class through Evaluate, while the float fields ending in Base carry no
      /// growth rule.
      /// </summary>
      public IntGrowParameter Health;
      public FloatGrowParameter MagicResistance;
      public FloatGrowParameter Armor;
      public FloatGrowParameter AttackDamage;
      public FloatGrowParameter ArmorPenetration;
      public float CriticalStrikeChanceBase;
      public float CriticalStrikeDamageBase;
      public float AttackSpeedBase;
      public float LifeStealBase;
      public float SpeedBase;
      public FloatGrowParameter AbilityPower;
      public FloatGrowParameter MagicPenetration;
      public float SpellVampBase;

      public UnitRunesData UnitRunes;

      // frontend
      public string FolderName;
      public Color32 BackgroundColor;
      public Color32 ForegroundColor;
      public UnitSkinSetData mSkinData;
      public Equipment mEquipment;

      UnitClassType IUnitDescriptionData.UnitClassType
      {
        get { return UnitClassType; }
      }

      CharacterRole IUnitDescriptionData.CharacterRole
      {
        get { return CharacterRole; }
      }

      short IUnitDescriptionData.DescriptionId
      {
        get { return DescriptionId; }
      }

      IAbilitySetData IUnitDescriptionData.Abilities
      {
        get { return Abilities; }
      }

      string IUnitDescriptionData.Name
      {
        get { return Name; }
      }

      string IUnitDescriptionData.DisplayName
      {
        get { return DisplayName; }
      }

      float IUnitDescriptionData.UnitLogicSize
      {
        get { return UnitLogicSize; }
      }

      float IUnitDescriptionData.VisibilityRadius
      {
        get { return VisibilityRadius; }
      }

      int IUnitDescriptionData.BaseDeathExp
      {
        get { return BaseDeathExp; }
      }

      DeltaTime IUnitDescriptionData.ReviveTimeout
      {
        get { return ReviveTimeout; }
      }

      float IUnitDescriptionData.HealthRegenerationBase
      {
        get { return HealthRegenerationBase; }
      }

      IntGrowParameter IUnitDescriptionData.Health
      {
        get { return Health; }
      }

      FloatGrowParameter IUnitDescriptionData.MagicResistance
      {
        get { return MagicResistance; }
      }

      FloatGrowParameter IUnitDescriptionData.Armor
      {
        get { return Armor; }
      }

      FloatGrowParameter IUnitDescriptionData.AttackDamage
      {
        get { return AttackDamage; }
      }

      FloatGrowParameter IUnitDescriptionData.ArmorPenetration
      {
        get { return ArmorPenetration; }
      }

      float IUnitDescriptionData.CriticalStrikeChanceBase
      {
        get { return CriticalStrikeChanceBase; }
      }

      float IUnitDescriptionData.CriticalStrikeDamageBase
      {
        get { return CriticalStrikeDamageBase; }
      }

      float IUnitDescriptionData.AttackSpeedBase
      {
        get { return AttackSpeedBase; }
      }

      float IUnitDescriptionData.LifeStealBase
      {
        get { return LifeStealBase; }
      }

      float IUnitDescriptionData.SpeedBase
      {
        get { return SpeedBase; }
      }

      FloatGrowParameter IUnitDescriptionData.AbilityPower
      {
        get { return AbilityPower; }
      }

      FloatGrowParameter IUnitDescriptionData.MagicPenetration
      {
        get { return MagicPenetration; }
      }

      float IUnitDescriptionData.SpellVampBase
      {
        get { return SpellVampBase; }
      }

      IUnitRunesData IUnitDescriptionData.UnitRunes
      {
        get { return UnitRunes; }
      }

      string IUnitDescriptionData.FolderName
      {
        get { return FolderName; }
      }

      Color32 IUnitDescriptionData.BackgroundColor
      {
        get { return BackgroundColor; }
      }
    }

    /// <summary>
    /// Read-only view that reads each value from mData on every access. The constructor reads
    /// data.FolderName, so null data throws immediately. The resources object built from that
    /// folder serves every icon-path call.
    /// </summary>
    public class UnitDescription : IUnitDescription, IInitUnitParams, IInitRPGParams
    {
      public const string SKIN_BASE_NAME = "Base";

      private readonly IUnitDescriptionData mData;

      private readonly UnitDescriptionResources mUnitDescriptionResources;

      public UnitDescription( IUnitDescriptionData data )
      {
        this.mData = data;
        mUnitDescriptionResources = new UnitDescriptionResources( mData.FolderName );
      }

      public short DescriptionId
      {
        get { return this.mData.DescriptionId; }
      }

      public UnitClassType ClassType
      {
        get { return this.mData.UnitClassType; }
      }

      public CharacterRole CharacterRole
      {
        get { return this.mData.CharacterRole; }
      }

      public Color32 BackgroundColor
      {
        get { return this.mData.BackgroundColor; }
      }

      public Color32 ForegroundColor
      {
        get { return this.mData.ForegroundColor; }
      }

      public IAbilitySetData Abilities
      {
        get { return this.mData.Abilities; }
      }

      public string Name
      {
        get { return this.mData.Name; }
      }

      public string DisplayName
      {
        get { return this.mData.DisplayName; }
      }

      public float UnitLogicSize
      {
        get { return this.mData.UnitLogicSize; }
      }

      public float VisibilityRadius
      {
        get { return this.mData.VisibilityRadius; }
      }

      public int BaseDeathExp
      {
        get { return this.mData.BaseDeathExp; }
      }

      public DeltaTime ReviveTimeout
      {
        get { return this.mData.ReviveTimeout; }
      }

      public IntGrowParameter Health
      {
        get { return this.mData.Health; }
      }

      public float HealthRegenerationBase
      {
        get { return this.mData.HealthRegenerationBase; }
      }

      public FloatGrowParameter MagicResistance
      {
        get { return this.mData.MagicResistance; }
      }

      public FloatGrowParameter Armor
      {
        get { return this.mData.Armor; }
      }

      public FloatGrowParameter AttackDamage
      {
        get { return this.mData.AttackDamage; }
      }

      public FloatGrowParameter ArmorPenetration
      {
        get { return this.mData.ArmorPenetration; }
      }

      public float CriticalStrikeChanceBase
      {
        get { return this.mData.CriticalStrikeChanceBase; }
      }

      public float CriticalStrikeDamageBase
      {
        get { return this.mData.CriticalStrikeDamageBase; }
      }

      public float AttackSpeedBase
      {
        get { return this.mData.AttackSpeedBase; }
      }

      public float LifeStealBase
      {
        get { return this.mData.LifeStealBase; }
      }

      public float SpeedBase
      {
        get { return this.mData.SpeedBase; }
      }

      public FloatGrowParameter AbilityPower
      {
        get { return this.mData.AbilityPower; }
      }

      public FloatGrowParameter MagicPenetration
      {
        get { return this.mData.MagicPenetration; }
      }

      public float SpellVampBase
      {
        get { return this.mData.SpellVampBase; }
      }

      public IUnitRunesData UnitRunes
      {
        get { return this.mData.UnitRunes; }
      }

      public string SkinName( short skinId )
      {
        // The skin name comes from the data's SkinData lookup.
        return this.mData.SkinData.GetName( skinId );
      }

      /// <summary>
      /// skinId defaults to 0, so calls that omit it query skin 0. Note that GetData takes the skin
      /// id first and the data kind second.
      /// </summary>
      public string GetSkinData( UnitSkinDataKind dataType, short skinId = 0 )
      {
        return this.mData.SkinData.GetData( skinId, dataType );
      }

      public string GetIconRolePath()
      {
        // A static call: the role icon depends only on CharacterRole, not on this unit's folder.
        return UnitDescriptionResources.GetIconRolePath( this.CharacterRole );
      }

      public string GetAbilityIcon( int i )
      {
        // The ability index is passed unchanged to the folder-based resources object.
        return mUnitDescriptionResources.GetAbilityIcon( i );
      }

      public string GetRuneIcon100( int level, int orderInLevel )
      {
        // Level and order within the level are forwarded to the resources object built from this
        // unit's folder.
        return mUnitDescriptionResources.GetRuneIcon100( level, orderInLevel );
      }

      public string GetRuneIcon50( int level, int orderInLevel )
      {
        // Forwards the same arguments to the resources object's GetRuneIcon50.
        return mUnitDescriptionResources.GetRuneIcon50( level, orderInLevel );
      }

      public byte[] ActiveRunes
      {
        get { return null; }
      }
    }
  }
}
