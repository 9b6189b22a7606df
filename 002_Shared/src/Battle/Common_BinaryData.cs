/*
 * Exposes a unit description's foreground colour, skin set and equipment through
 * IUnitDescriptionData, and moves all of its fields through one IBinarySerializer. Serialize
 * passes every field by ref, so the same call writes the fields out or fills them in when reading.
 * The fields go in one fixed order that the writer and the reader must share.
 */
using Shared.BinarySerializer;
using Geom3d;

namespace Shared.Battle
{
  public abstract partial class Common
  {
    protected partial class UnitDescriptionData : IDataStruct, IUnitDescriptionData
    {
      UnityEngine.Color32 IUnitDescriptionData.ForegroundColor { get { return ForegroundColor; } }

      //Skins
      IUnitSkinSetData IUnitDescriptionData.SkinData { get { return mSkinData; } }

      //Equipment
      IEquipment IUnitDescriptionData.Equipment
      {
        get
        {
          return mEquipment;
        }
      }

      //Serialization
      public bool Serialize(IBinarySerializer dst)
      {
        // The order of these calls is the binary layout, so adding, removing or reordering a field
        // breaks data written with the old order.
        dst.Add(ref DescriptionId);
        dst.Add<AbilitySetData>(ref Abilities);
        dst.Add(ref Name);
        dst.Add(ref UnitLogicSize);
        dst.Add(ref VisibilityRadius);
        dst.Add(ref BaseDeathExp);
        dst.Add(ref ReviveTimeout);
        dst.Add<IntGrowParameter>(ref Health);

        dst.Add(ref HealthRegenerationBase);
        dst.Add<FloatGrowParameter>(ref MagicResistance);
        dst.Add<FloatGrowParameter>(ref Armor);
        dst.Add<FloatGrowParameter>(ref AttackDamage);
        dst.Add<FloatGrowParameter>(ref ArmorPenetration);
        dst.Add(ref CriticalStrikeChanceBase);
        dst.Add(ref CriticalStrikeDamageBase);
        dst.Add(ref AttackSpeedBase);
        dst.Add(ref LifeStealBase);
        dst.Add(ref SpeedBase);
        dst.Add<FloatGrowParameter>(ref AbilityPower);
        dst.Add<FloatGrowParameter>(ref MagicPenetration);
        dst.Add(ref SpellVampBase);
        dst.Add<UnitRunesData>(ref UnitRunes);
        dst.Add(ref FolderName);

        dst.Add(ref DisplayName);

        // The enum travels as a byte and is assigned back, so on reading the stored value replaces
        // the old one; a value above 255 would not fit in the byte.
        byte bval = (byte)UnitClassType;
        dst.Add(ref bval);
        UnitClassType = (UnitClassType)bval;

        // CharacterRole goes the same way but as an int.
        int ival = (int)CharacterRole;
        dst.Add(ref ival);
        CharacterRole = (CharacterRole)ival;

        dst.Add(ref BackgroundColor);
        dst.Add(ref ForegroundColor);

        dst.Add<UnitSkinSetData>(ref mSkinData);

        dst.Add<Equipment>(ref mEquipment);

        return true;
      }
    }
  }
}
