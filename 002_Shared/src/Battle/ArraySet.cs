/*
 * Keeps an unordered set of values in a list, so removing by index costs one copy and one removal
 * at the end.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Common
    {
        protected partial class Ai
        {
            protected class ArraySet<T>
            {
                private readonly List<T> data = new List<T>();

                public int Count()
                {
                    return data.Count;
                }

                public void Add(T value)
                {
                    data.Add(value);
                }

                public T Get(int index)
                {
                    return data[index];
                }

                /// <summary>
                /// Moves the last element into the gap, so order is not kept: removing index 1 from
                /// [a, b, c, d] leaves [a, d, c].
                /// </summary>
                public void Remove(int index)
                {
                    data[index] = data[data.Count - 1];
                    data.RemoveAt(data.Count - 1);
                }
            }
        }
    }
}
