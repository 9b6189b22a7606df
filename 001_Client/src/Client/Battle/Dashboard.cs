/*
 * Keeps named debug metrics in three separate tables: plain integers that are set or incremented,
 * smoothed doubles, and integer min/max ranges. A null or empty name is ignored by every writer,
 * and readers return 0 for it (or false from GetMinMaxParam). CollectData writes all three tables
 * as text lines into a caller's StringBuilder.
 */
using System;
using System.Collections.Generic;
using Shared.Battle;
using System.Text;

namespace Client.Battle
{
    public class Dashboard : IDashboard
    {
        /// <summary>
        /// Filled by both SetParam and IncParam, so the two methods share keys.
        /// </summary>
        private Dictionary<String, int> mIntValues = new Dictionary<String, int>();
        /// <summary>
        /// Holds exponentially smoothed values from AvgParam.
        /// </summary>
        private Dictionary<String, Double> mFloatValues = new Dictionary<String, Double>();
        /// <summary>
        /// Holds the smallest and largest value seen for each MinMaxParam name.
        /// </summary>
        private Dictionary<String, Pair<int>> mIntMinMaxValues = new Dictionary<String, Pair<int>>();

        void IDashboard.Clear()
        {
            mIntMinMaxValues.Clear();
            mIntValues.Clear();
            mFloatValues.Clear();
        }

        /// <summary>
        /// Overwrites any earlier value, so the last SetParam wins.
        /// </summary>
        void IDashboard.SetParam(String name, int value)
        {
            if (!String.IsNullOrEmpty(name))
            {
                if (mIntValues.ContainsKey(name))
                {
                    mIntValues[name] = value;
                }
                else
                {
                    mIntValues.Add(name, value);
                }
            }
        }

        /// <summary>
        /// A missing name starts at delta: IncParam("x", 3) twice gives 6.
        /// </summary>
        void IDashboard.IncParam(string name, int delta)
        {
            if (!String.IsNullOrEmpty(name))
            {
                if (mIntValues.ContainsKey(name))
                {
                    mIntValues[name] += delta;
                }
                else
                {
                    mIntValues.Add(name, delta);
                }
            }
        }

        void IDashboard.AvgParam(String name, Double value)
        {
            if (!String.IsNullOrEmpty(name))
            {
                if (mFloatValues.ContainsKey(name))
                {
                    // Exponential moving average with weight 0.1 on each new sample: a stored 10
                    // and a new 20 give 10*0.9 + 20*0.1 = 11.
                    mFloatValues[name] = mFloatValues[name] * 0.9 + value * 0.1;
                }
                else
                {
                    // The first sample is stored as it is, with no smoothing toward zero.
                    mFloatValues.Add(name, value);
                }
            }
        }

        void IDashboard.MinMaxParam(String name, int value)
        {
            if (!String.IsNullOrEmpty(name))
            {
                if (mIntMinMaxValues.ContainsKey(name))
                {

                    var p = mIntMinMaxValues[name];
                    p.a = Math.Min(p.a, value);
                    p.b = Math.Max(p.b, value);
                    // Pair is a struct, so p is a copy and must be written back for the new bounds
                    // to stick.
                    mIntMinMaxValues[name] = p;
                }
                else
                {
                    // The first value is both the minimum and the maximum: after MinMaxParam("x",
                    // 5) and then 2, the range is [2; 5].
                    mIntMinMaxValues.Add(name, new Pair<int>(value, value));
                }
            }
        }

        /// <summary>
        /// Returns false with min and max set to 0 when the name is empty or has never been
        /// recorded.
        /// </summary>
        bool IDashboard.GetMinMaxParam(String name, out int min, out int max)
        {
            if (String.IsNullOrEmpty(name))
            {
                min = max = 0;
                return false;
            }
            Pair<int> p;
            if (!mIntMinMaxValues.TryGetValue(name, out p))
            {
                min = max = 0;
                return false;
            }
            min = p.a;
            max = p.b;
            return true;
        }

        Double IDashboard.GetDoubleParam(String name)
        {
            if (String.IsNullOrEmpty(name))
                return 0;

            Double value;
            return mFloatValues.TryGetValue(name, out value) ? value : 0;
        }

        int IDashboard.GetIntParam(String name)
        {
            if (String.IsNullOrEmpty(name))
                return 0;

            int value;
            return mIntValues.TryGetValue(name, out value) ? value : 0;
        }

        /// <summary>
        /// The lines come in three groups: integers, then doubles, then ranges. Within each group
        /// they follow the dictionary's enumeration order.
        /// </summary>
        public void CollectData(ref StringBuilder builder)
        {
            foreach (var pair in mIntValues)
            {
                builder.AppendLine(pair.Key + ": " + pair.Value.ToString());
            }

            foreach (var pair in mFloatValues)
            {
                // Truncates toward zero to two decimals: 3.14159 becomes 314, then 3.14; and
                // -1.239 becomes -1.23.
                var value = ((int)(pair.Value * 100)) / 100.0;
                builder.AppendLine(pair.Key + ": " + value);
            }

            foreach (var pair in mIntMinMaxValues)
            {
                var a = pair.Value.a;
                var b = pair.Value.b;
                builder.AppendLine(string.Format("{0} : [{1}; {2}]", pair.Key, a, b));
            }
        }

        /// <summary>
        /// Mutable pair in which a is the minimum and b is the maximum when used by MinMaxParam.
        /// </summary>
        private struct Pair<T>
        {
            public T a, b;

            public Pair(T a, T b)
            {
                this.a = a;
                this.b = b;
            }
        }
    }
}
