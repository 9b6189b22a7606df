/*
 * Two-level dictionary keyed first by T1 and then by T2; reading an outer key creates its inner
 * dictionary on demand.
 */
using System.Collections.Generic;

public class MultiKeyDictionary<T1, T2, T3> : Dictionary<T1, Dictionary<T2, T3>>
{
    public MultiKeyDictionary() { }
    /// <summary>
    /// This get-only indexer hides the base indexer. A missing key1 is added with an empty inner
    /// dictionary, so d[a][b] = v works without setup, but every read also grows the outer map.
    /// </summary>
    public Dictionary<T2, T3> this[T1 key]
    {
        get
        {
            if (!ContainsKey(key))
                Add(key, new Dictionary<T2, T3>());

            Dictionary<T2, T3> retval;
            TryGetValue(key, out retval);

            return retval;
        }
    }

    /// <summary>
    /// Checks both levels without creating entries; a missing key1 leaves value null and returns
    /// false.
    /// </summary>
    public bool ContainsKey(T1 key1, T2 key2)
    {
        Dictionary<T2, T3> value;
        TryGetValue(key1, out value);

        if (value == null)
            return false;

        return value.ContainsKey(key2);
    }
}
