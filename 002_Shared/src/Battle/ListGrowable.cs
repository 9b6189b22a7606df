/*
 * An array-backed list for the AI in which count marks the used prefix and elements past it are
 * stale. Adding doubles the capacity when needed. Clear and RemoveLast only move count, so the
 * same array is reused between fills.
 */
using System;

namespace Shared.Battle
{
    public partial class Common
    {
        protected partial class Ai
        {
            protected class ListGrowable<T>
            {
                private T[] array;
                private int count;

                public ListGrowable() : this(1)
                {
                }

                public ListGrowable(int capacity)
                {
                    array = new T[capacity];
                    count = 0;
                }

                public int Count
                {
                    get { return count; }
                }

                /// <summary>
                /// On an empty list this returns default(T) instead of throwing.
                /// </summary>
                public T RemoveLast()
                {
                    if (count <= 0)
                        return default(T);
                    count--;
                    return array[count];
                }

                /// <summary>
                /// Growth happens after the write, once count reaches the array length: capacity 1
                /// becomes 2 on the first Add, and 4 on the second.
                /// </summary>
                public void Add(T value)
                {
                    array[count] = value;
                    count++;
                    if (count >= array.Length)
                    {
                        T[] tmp = new T[count*2];
                        Array.Copy(array, 0, tmp, 0, count);
                        array = tmp;
                    }
                }

                public void AddRange(ListGrowable<T> list)
                {
                    int target = count + list.count;
                    // Grows to twice the combined count in one step: 3 items plus 5 in a
                    // capacity-4 array give capacity 16.
                    if (target >= array.Length)
                    {
                        T[] tmp = new T[target*2];
                        Array.Copy(array, 0, tmp, 0, count);
                        array = tmp;
                    }
                    Array.Copy(list.array, 0, array, count, list.count);
                    count = target;
                }

                /// <summary>
                /// The indexer does not check count, so it can read or write stale slots beyond the
                /// used prefix, up to the array length.
                /// </summary>
                public T this[int index]
                {
                    get { return array[index]; }
                    set { array[index] = value; }
                }

                public void Reverse()
                {
                    for (int i = 0, j = count - 1; i < j; ++i, --j)
                    {
                        var varLeft = array[i];
                        array[i] = array[j];
                        array[j] = varLeft;
                    }
                }

                public T[] ToArray()
                {
                    var result = new T[count];
                    Array.Copy(array, 0, result, 0, count);
                    return result;
                }

                public ListGrowable<T> Copy()
                {
                    // The copy keeps the source capacity and gets its own array; reference-type
                    // elements are still shared between the two lists.
                    var copy = new ListGrowable<T>(array.Length);
                    Array.Copy(array, 0, copy.array, 0, count);
                    copy.count = count;
                    return copy;
                }

                public void Clear()
                {
                    count = 0;
                }
            }
        }
    }

}
