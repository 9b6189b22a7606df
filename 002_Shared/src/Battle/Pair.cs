/*
 * Bundles two values into one read-only struct whose fields are set once by the constructor.
 */
namespace Shared.Battle
{
    public partial class Common
    {
        protected partial class Ai
        {
            protected struct Pair<T1, T2>
            {
                public readonly T1 first;
                public readonly T2 second;

                public Pair(T1 first, T2 second)
                {
                    this.first = first;
                    this.second = second;
                }
            }
        }
    }
}
