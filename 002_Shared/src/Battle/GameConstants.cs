/*
 * Holds the assistance radius for experience as a read-only value set once in the constructor.
 */
using DBG;

namespace Shared.Battle
{
  public abstract partial class Common
  {
    protected partial class Ai
    {
      protected class GameConstants
      {
        public readonly float assistanceRadiusToGiveExp;

        public GameConstants(float assistanceRadiusToGiveExp)
        {
          this.assistanceRadiusToGiveExp = assistanceRadiusToGiveExp;
        }
      }
    }
  }
}
