/*
 * Holds a fixed cast time for an AI ability that subclasses inherit; the constructor sets it once
 * and GetCastTime returns it unchanged.
 */
namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected abstract class AbilityAbstract
            {
                private readonly int castTime;

                public AbilityAbstract(int castTime)
                {
                    this.castTime = castTime;
                }

                public int GetCastTime()
                {
                    return castTime;
                }
            }
        }
    }
}
