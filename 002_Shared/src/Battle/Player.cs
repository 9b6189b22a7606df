/*
 * Pairs a player id with the index of the unit that player controls; both values are fixed at
 * construction.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected class Player
            {
                public readonly int id;
                public readonly int controlledUnitIndex;

                public Player(int id, int controlledUnitIndex)
                {
                    this.id = id;
                    this.controlledUnitIndex = controlledUnitIndex;
                }
            }
        }
    }
}
