/*
 * UnitClassType gives each unit class one bit of a byte, and UnitClassMask names unions of those
 * bits. For example, Unit 0x1F is Hero|Minion|Tower|Neutral|Summoned, and DeadHero 0x41 is
 * Hero|Corpse.
 */
using System;

namespace Shared.Battle
{
    [Flags]
    public enum UnitClassType : byte
    {
        Unknown = 0x00,
        Hero = 0x01,
        Minion = 0x02,
        Tower = 0x04,
        Neutral = 0x08,
        Summoned = 0x10,
        Glyph = 0x20,
        Corpse = 0x40,
        Supervisor = 0x80
    }

    [Flags]
    public enum UnitClassMask : byte
    {
        Unknown = 0x00,
        DeadHero = 0x41,
        DeadMinion = 0x00,
        DeadTower = 0x00,
        DeadNeutral = 0x00,
        DeadSummoned = 0x00,
        DeadGlyph = 0x00,
        Unit = 0x1F,
        UnitNotBuilding = 0x1B,
        IgnoreBush = 0x3A,
        Unmovable = 0x24,
        NotAUnit = 0xA0,
        Dead = 0x40,
        PseudoUnit = 0xE0,
    }
}
