/*
 * Each fold walks the array once from a seed: zero for Sum, one for Mult, and the first element
 * for Max and Min, which compare that element with itself first. So Sum and Mult of an empty array
 * give 0 and 1, while Max and Min of an empty array throw IndexOutOfRangeException on values[0].
 */
using System;
using Geom3d;

namespace Shared.Battle
{
    /// <summary>
    /// Folds of the rune influences on one parameter (Common.RuneParameterEvaluator): the sum, the
    /// largest, the smallest and the product of a non-empty array. Vectors fold per component.
    /// </summary>
    public static class RuneInfluenceExtensions
    {
        /// <summary>
        /// Byte arithmetic is cast back to byte on each step, so outside a checked context the
        /// result wraps: Sum of 200 and 100 gives 44, and Mult of 16 and 16 gives 0.
        /// </summary>
        public static byte Sum(this byte[] values) { byte r = 0; foreach (var v in values) r += v; return r; }
        public static byte Max(this byte[] values) { byte r = values[0]; foreach (var v in values) r = Math.Max(r, v); return r; }
        public static byte Min(this byte[] values) { byte r = values[0]; foreach (var v in values) r = Math.Min(r, v); return r; }
        public static byte Mult(this byte[] values) { byte r = 1; foreach (var v in values) r *= v; return r; }

        public static int Sum(this int[] values) { int r = 0; foreach (var v in values) r += v; return r; }
        public static int Max(this int[] values) { int r = values[0]; foreach (var v in values) r = Math.Max(r, v); return r; }
        public static int Min(this int[] values) { int r = values[0]; foreach (var v in values) r = Math.Min(r, v); return r; }
        /// <summary>
        /// Int products wrap the same way outside a checked context: 65536 times 65536 gives 0.
        /// </summary>
        public static int Mult(this int[] values) { int r = 1; foreach (var v in values) r *= v; return r; }

        public static float Sum(this float[] values) { float r = 0; foreach (var v in values) r += v; return r; }
        public static float Max(this float[] values) { float r = values[0]; foreach (var v in values) r = Math.Max(r, v); return r; }
        public static float Min(this float[] values) { float r = values[0]; foreach (var v in values) r = Math.Min(r, v); return r; }
        public static float Mult(this float[] values) { float r = 1; foreach (var v in values) r *= v; return r; }

        /// <summary>
        /// Infinity as soon as one value is infinite or the sum reaches it.
        /// </summary>
        public static DeltaTime Sum(this DeltaTime[] values)
        {
            // The total is kept in a long so that values whose milliseconds together pass
            // int.MaxValue are caught below instead of wrapping.
            long r = 0;
            foreach (var v in values)
            {
                // Infinity wins at once, before its milliseconds are added.
                if (v.IsInfinity)
                    return DeltaTime.Infinity;
                r += v.MilliSeconds;
            }
            // Two values of 1,500,000,000 ms add to 3,000,000,000, which reaches int.MaxValue
            // (2,147,483,647) and yields Infinity; a total of exactly int.MaxValue also counts as
            // Infinity.
            return r >= int.MaxValue ? DeltaTime.Infinity : DeltaTime.FromMiliseconds((int)r);
        }

        public static DeltaTime Max(this DeltaTime[] values) { var r = values[0]; foreach (var v in values) r = DeltaTime.Max(r, v); return r; }
        public static DeltaTime Min(this DeltaTime[] values) { var r = values[0]; foreach (var v in values) r = DeltaTime.Min(r, v); return r; }

        /// <summary>
        /// The product of the values taken in seconds.
        /// </summary>
        public static DeltaTime Mult(this DeltaTime[] values) { float r = 1; foreach (var v in values) r *= v.Seconds; return DeltaTime.FromSeconds(r); }

        public static Vector3 Sum(this Vector3[] values) { var r = Vector3.zero; foreach (var v in values) r += v; return r; }
        public static Vector3 Max(this Vector3[] values) { var r = values[0]; foreach (var v in values) r = Vector3.Max(r, v); return r; }
        public static Vector3 Min(this Vector3[] values) { var r = values[0]; foreach (var v in values) r = Vector3.Min(r, v); return r; }
        public static Vector3 Mult(this Vector3[] values) { var r = Vector3.one; foreach (var v in values) r *= v; return r; }
    }
}
