/*
 * Holds the AI's snapshot of a match: teams, glyphs and units. Units are stored grouped by type,
 * so index ranges from unitsIndexByType select a single type. Units are looked up by array index
 * or, more slowly, by entity id.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class World
            {
                public const int EnviromentTeamId = 0;

                public readonly bool isPVP;
                public readonly Team[] teams;
                public readonly Glyph[] glyphs;
                public readonly Unit[] units;
                public readonly int[] unitsIndexByType;

                public World(bool isSharedTransport, Team[] teams, Glyph[] glyphs, Unit[] units, int[] unitsIndexByType)
                {
                    // The match counts as PVP exactly when the transport is not shared.
                    isPVP = !isSharedTransport;
                    this.teams = teams;
                    this.glyphs = glyphs;
                    this.units = units;
                    this.unitsIndexByType = unitsIndexByType;
                }

                public int GetUnitsCount()
                {
                    return units.Length;
                }

                public Unit GetUnit(int index)
                {
                    return units[index];
                }

                public int GetUnitIndexById(ID<IEntity> id)
                {
                    // A linear scan that returns the first unit whose id equals the given one, or
                    // -1 if none does.
                    for (int i = 0; i < units.Length; i++)
                    {
                        if (units[i].id.Equals(id))
                            return i;
                    }
                    return -1;
                }
            }
        }
    }
}
