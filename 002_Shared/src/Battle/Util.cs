/*
 * Binary search over a sorted array, guided by a comparer that tells which way to move from each
 * element it is given.
 */
namespace Shared.Battle
{
    public partial class Common
    {
        protected partial class Ai
        {
            protected static class Util
            {
                // It known that array already sorted
                public static int BinarySearchIterative<T>(T[] array, IDirectionComparer<T> directionComparer)
                {
                    // Returns -1 when Compare is negative on the first element and array.Length
                    // when it is positive on the last. Otherwise it returns the index of an exact
                    // match, or else the lower index of the bracketing pair: with Compare(x) =
                    // sign(25 - x) over [10, 20, 30], the result is 1. An empty array throws on
                    // array[0].
                    int minNode = 0;
                    int maxNode = array.Length - 1;
                    if (directionComparer.Compare(array[minNode]) < 0)
                        return -1;

                    if (directionComparer.Compare(array[maxNode]) > 0)
                        return array.Length;

                    while (maxNode - minNode > 1)
                    {
                        int center = (minNode + maxNode) / 2;
                        int cmp = directionComparer.Compare(array[center]);
                        if (cmp == 0)
                            return center;
                        if (cmp < 0)
                            maxNode = center;
                        else
                            minNode = center;
                    }

                    if (directionComparer.Compare(array[maxNode]) == 0)
                        return maxNode;

                    return minNode;
                }
            }
        }
    }
}
