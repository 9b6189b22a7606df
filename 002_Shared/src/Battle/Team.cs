/*
 * Describes one team and its spawners, and turns the team's index into a single-bit byte id.
 */
using Ionic.Zip;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class Team
            {
                public readonly int index;
                public readonly byte id;
                public readonly Spawner[] spawners;
                public bool hasPlayers;

                public Team(int index, Spawner[] spawners)
                {
                    this.index = index;
                    // A byte has eight bits, so only indexes 0 to 7 fit; index 3 gives id 8.
                    if (index > 7)
                        throw new BadStateException("id > 7");
                    this.id = (byte)(1 << index);
                    this.spawners = spawners;
                }

                public bool IsPlayerTeam()
                {
                    return index == (int) ETeamId.Left || index == (int) ETeamId.Right;
                }
            }
        }
    }
}
