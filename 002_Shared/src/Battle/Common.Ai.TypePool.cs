/*
 * Hands out typed array windows for the AI. AllocateArray wraps a newly created array of the
 * requested length in a TypeArray that starts at 0 and spans the whole array. TypeArray lets
 * callers read, write and sort a slice of a backing array through indexes relative to the slice's
 * start.
 */
using System;

namespace Shared.Battle
{
    public partial class Common
    {
        protected partial class Ai
        {
            protected class TypePool<T>
            {
                private T[][] pool;
                private int[] count;

                private readonly int startCapacity;

                public TypePool(int startCapacity)
                {
                    pool = new T[32][];
                    count = new int[32];
                    this.startCapacity = startCapacity;
                }

                /// <summary>
                /// Each call creates its own backing array, so two windows returned by this method
                /// never share storage.
                /// </summary>
                public TypeArray<T> AllocateArray(int length)
                {
                    return new TypeArray<T>(new T[length], 0, length);
                }

                public void Free(TypeArray<T> array)
                {
                }

                public void Clear()
                {
                    Array.Clear(count, 0, count.Length);
                }

                private int HiBit(uint n)
                {
                    n <<= 1;
                    int res = 0;
                    if (n > 0xffff)
                    {
                        n >>= 16;
                        res |= 16;
                    }
                    if (n > 0xff)
                    {
                        n >>= 8;
                        res |= 8;
                    }
                    if (n > 0xf)
                    {
                        n >>= 4;
                        res |= 4;
                    }
                    if (n > 3)
                    {
                        n >>= 2;
                        res |= 2;
                    }
                    if (n > 1)
                    {
                        res |= 1;
                    }

                    return res;
                }
            }

            /// <summary>
            /// A window of length items starting at startIndex in a backing array. The struct holds
            /// only the array reference, so copies of it see and change the same elements.
            /// </summary>
            protected struct TypeArray<T>
            {
                public readonly T[] array;
                public readonly int startIndex;
                public readonly int length;

                public TypeArray(T[] array, int startIndex, int length)
                {
                    this.array = array;
                    this.startIndex = startIndex;
                    this.length = length;
                }

                public void Sort(System.Collections.Generic.IComparer<T> comparer)
                {
                    // Sorts only the window and leaves backing-array elements outside it
                    // untouched.
                    Array.Sort(array, startIndex, length, comparer);
                }

                public T Get(int index)
                {
                    // Indexes are shifted by startIndex but not checked against length, so an
                    // index past the window reaches later elements of the backing array, or throws
                    // past its end.
                    return array[index + startIndex];
                }

                public void Set(int index, T value)
                {
                    array[index + startIndex] = value;
                }
            }
        }
    }
}
