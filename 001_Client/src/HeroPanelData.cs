/*
 * Mutable data handed to the hero info content panels. The updatedSections flags mark which parts
 * changed. The constructor calls Clear, so a new object has the same values as one that has been
 * reset.
 */
using UnityEngine;
using UISystem;
using Client.UI;
using Shared.Meta;
using static Shared.Meta.Purchases;

using I2.Loc;
using static Shared.Battle.Common;

public class HeroPanelData
{
  /// <summary>
  /// Flags can be combined. For example, Runes | RuneSets is 0xC, and All is 0x1F.
  /// </summary>
  [System.Flags]
  public enum Section
  {
    None = 0,
    Description = 0x1,
    Hero = 0x2,
    Runes = 0x4,
    RuneSets = 0x8,
    Purchases = 0x10,
    All = Description | Hero | Runes | RuneSets | Purchases
  }

  public Section updatedSections = Section.None;

  public UnitDescription description;

  public short[] requiredHeroLevelPerRuneLevel;

  public RuneData[] activeRunes;
  public RuneSetData[] runeSets;

  public bool isHeroBought;

  public short heroLevel;
  public short heroRuneLevel;
  /// <summary>
  /// Clear does not reset this value, so it keeps whatever was last set.
  /// </summary>
  public float heroExpProgress;

  public Price[] prices;

  public HeroPanelData()
  {
    Clear();
  }

  public void Clear()
  {
    updatedSections = Section.None;

    description = null;

    requiredHeroLevelPerRuneLevel = null;

    activeRunes = null;
    runeSets = null;

    isHeroBought = false;

    // The level resets to 1, while the rune level resets to 0.
    heroLevel = 1;
    heroRuneLevel = 0;

    prices = null;
  }
}
