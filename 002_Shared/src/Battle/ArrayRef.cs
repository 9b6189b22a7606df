/*
 * A start index and a length that mark one unit's run of entries inside a shared array, so many
 * units can live in one flat pool; GetLenght returns only the length.
 */
#region Using Directives

using Shared.Battle;

#endregion

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected struct ArrayRef
            {
                public readonly int startIndex;
                public readonly int length;

                public ArrayRef(int startIndex, int length)
                {
                    this.startIndex = startIndex;
                    this.length = length;
                }

                public int GetLenght()
                {
                    return length;
                }
            }
        }
    }
}
