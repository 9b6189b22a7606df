/*
 * Time is a point on the battle clock and DeltaTime is a span, and both wrap one int count of
 * milliseconds. Subtracting two Times gives a DeltaTime through DeltaTime.Delta, and adding or
 * subtracting a DeltaTime moves a Time. Equality, ordering, hashing and Min/Max all compare only
 * the raw count. Infinity is int.MaxValue in both types. Only CropInfinity keeps an infinite
 * operand infinite and adds in long; the plain operators just add the ints.
 */
using System;

namespace Shared
{
    /// <summary>
    /// A moment of the battle clock in whole milliseconds. Infinity is the largest value and stays
    /// Infinity when a delta is cropped onto it.
    /// </summary>
    public struct Time : IComparable<Time>, IEquatable<Time>
    {
        /// <summary>
        /// The only state. Two Times are equal exactly when their counts match, and GetHashCode
        /// returns the count itself.
        /// </summary>
        int mMilliSeconds;

        public static readonly Time Zero = new Time(0);
        /// <summary>
        /// IsInfinity tests for this exact value, so a count one below it counts as finite.
        /// </summary>
        public static readonly Time Infinity = new Time(int.MaxValue);
        /// <summary>
        /// This is -1000 ms, one second before Zero, so the clock accepts negative moments.
        /// </summary>
        public static readonly Time SecondInPast = new Time(-1000);

        Time(int milliSeconds)
        {
            mMilliSeconds = milliSeconds;
        }

        public static Time FromMiliseconds(int milliSeconds)
        {
            return new Time(milliSeconds);
        }

        public static Time FromSeconds(float seconds)
        {
            // The product is rounded to the nearest millisecond with Math.Round's default to-even
            // rule, so a product of 12.5 becomes 12.
            return new Time((int)Math.Round(seconds * 1000.0));
        }

        public int MilliSeconds { get { return mMilliSeconds; } }
        /// <summary>
        /// The count is divided by 1000f, so 1500 ms gives 1.5. Infinity gives a large finite
        /// float, not float infinity.
        /// </summary>
        public float Seconds { get { return mMilliSeconds / 1000f; } }
        public bool IsInfinity { get { return mMilliSeconds == int.MaxValue; } }

        public static Time Min(Time a, Time b) { return a.mMilliSeconds <= b.mMilliSeconds ? a : b; }
        public static Time Max(Time a, Time b) { return a.mMilliSeconds >= b.mMilliSeconds ? a : b; }

        /// <summary>
        /// time + delta, or Infinity when either of them is infinite or the sum would pass it.
        /// </summary>
        public static Time CropInfinity(Time time, DeltaTime delta)
        {
            if (time.IsInfinity || delta.IsInfinity)
                return Infinity;
            // The sum is widened to long first so it cannot wrap. For example, 2,147,483,000 +
            // 1,000 = 2,147,484,000, which is at least int.MaxValue, so the result is Infinity.
            long sum = (long)time.mMilliSeconds + delta.MilliSeconds;
            // A negative delta can push the sum below zero, and such a sum is kept as an ordinary
            // finite Time.
            return sum >= int.MaxValue ? Infinity : new Time((int)sum);
        }

        public static Time CropInfinity(DeltaTime delta, Time time)
        {
            return CropInfinity(time, delta);
        }

        /// <summary>
        /// The raw counts are added with no Infinity check, so an infinite operand does not stay
        /// Infinity here.
        /// </summary>
        public static Time operator +(Time t, DeltaTime d) { return new Time(t.mMilliSeconds + d.MilliSeconds); }
        public static Time operator -(Time t, DeltaTime d) { return new Time(t.mMilliSeconds - d.MilliSeconds); }
        /// <summary>
        /// The result is the span from b to a, so 5000 ms minus 2000 ms gives a DeltaTime of 3000
        /// ms.
        /// </summary>
        public static DeltaTime operator -(Time a, Time b) { return DeltaTime.Delta(a, b); }

        public static bool operator ==(Time a, Time b) { return a.mMilliSeconds == b.mMilliSeconds; }
        public static bool operator !=(Time a, Time b) { return a.mMilliSeconds != b.mMilliSeconds; }
        public static bool operator <(Time a, Time b) { return a.mMilliSeconds < b.mMilliSeconds; }
        public static bool operator >(Time a, Time b) { return a.mMilliSeconds > b.mMilliSeconds; }
        public static bool operator <=(Time a, Time b) { return a.mMilliSeconds <= b.mMilliSeconds; }
        public static bool operator >=(Time a, Time b) { return a.mMilliSeconds >= b.mMilliSeconds; }

        public int CompareTo(Time other) { return mMilliSeconds.CompareTo(other.mMilliSeconds); }
        public bool Equals(Time other) { return mMilliSeconds == other.mMilliSeconds; }
        public override bool Equals(object obj) { return obj is Time && Equals((Time)obj); }
        public override int GetHashCode() { return mMilliSeconds; }
        /// <summary>
        /// This prints "inf" for Infinity, otherwise the count with a unit, such as "250ms".
        /// </summary>
        public override string ToString() { return IsInfinity ? "inf" : mMilliSeconds + "ms"; }
    }

    /// <summary>
    /// A span of the battle clock in whole milliseconds; Infinity is the largest value.
    /// </summary>
    public struct DeltaTime : IComparable<DeltaTime>, IEquatable<DeltaTime>
    {
        /// <summary>
        /// Same layout as Time, but a span may be negative, for example when Delta's 'to' is
        /// earlier than its 'from'.
        /// </summary>
        int mMilliSeconds;

        public static readonly DeltaTime Zero = new DeltaTime(0);
        public static readonly DeltaTime OneSec = new DeltaTime(1000);
        public static readonly DeltaTime Infinity = new DeltaTime(int.MaxValue);

        DeltaTime(int milliSeconds)
        {
            mMilliSeconds = milliSeconds;
        }

        public static DeltaTime FromMiliseconds(int milliSeconds)
        {
            return new DeltaTime(milliSeconds);
        }

        public static DeltaTime FromSeconds(double seconds)
        {
            return new DeltaTime((int)Math.Round(seconds * 1000.0));
        }

        /// <summary>
        /// The span from 'from' to 'to': positive when 'to' is later.
        /// </summary>
        public static DeltaTime Delta(Time to, Time from)
        {
            // Subtraction is to minus from, so to = 2000 and from = 5000 gives -3000 ms.
            return new DeltaTime(to.MilliSeconds - from.MilliSeconds);
        }

        public int MilliSeconds { get { return mMilliSeconds; } }
        public float Seconds { get { return mMilliSeconds / 1000f; } }
        public bool IsInfinity { get { return mMilliSeconds == int.MaxValue; } }

        public static DeltaTime Min(DeltaTime a, DeltaTime b) { return a.mMilliSeconds <= b.mMilliSeconds ? a : b; }
        public static DeltaTime Max(DeltaTime a, DeltaTime b) { return a.mMilliSeconds >= b.mMilliSeconds ? a : b; }

        public static DeltaTime operator +(DeltaTime a, DeltaTime b) { return new DeltaTime(a.mMilliSeconds + b.mMilliSeconds); }
        public static DeltaTime operator -(DeltaTime a, DeltaTime b) { return new DeltaTime(a.mMilliSeconds - b.mMilliSeconds); }
        public static DeltaTime operator -(DeltaTime a) { return new DeltaTime(-a.mMilliSeconds); }
        /// <summary>
        /// The multiplication is done in int on the raw count, and infinite operands get no special
        /// handling.
        /// </summary>
        public static DeltaTime operator *(int k, DeltaTime d) { return new DeltaTime(k * d.mMilliSeconds); }
        public static DeltaTime operator *(DeltaTime d, int k) { return new DeltaTime(k * d.mMilliSeconds); }
        /// <summary>
        /// The scaling is done in double and rounded to even: 1000 ms × 0.25 gives 250, and 3 ms ×
        /// 0.5 = 1.5 rounds to 2.
        /// </summary>
        public static DeltaTime operator *(DeltaTime d, float k) { return new DeltaTime((int)Math.Round(d.mMilliSeconds * (double)k)); }

        public static bool operator ==(DeltaTime a, DeltaTime b) { return a.mMilliSeconds == b.mMilliSeconds; }
        public static bool operator !=(DeltaTime a, DeltaTime b) { return a.mMilliSeconds != b.mMilliSeconds; }
        public static bool operator <(DeltaTime a, DeltaTime b) { return a.mMilliSeconds < b.mMilliSeconds; }
        public static bool operator >(DeltaTime a, DeltaTime b) { return a.mMilliSeconds > b.mMilliSeconds; }
        public static bool operator <=(DeltaTime a, DeltaTime b) { return a.mMilliSeconds <= b.mMilliSeconds; }
        public static bool operator >=(DeltaTime a, DeltaTime b) { return a.mMilliSeconds >= b.mMilliSeconds; }

        public int CompareTo(DeltaTime other) { return mMilliSeconds.CompareTo(other.mMilliSeconds); }
        public bool Equals(DeltaTime other) { return mMilliSeconds == other.mMilliSeconds; }
        public override bool Equals(object obj) { return obj is DeltaTime && Equals((DeltaTime)obj); }
        public override int GetHashCode() { return mMilliSeconds; }
        /// <summary>
        /// This uses the same format as Time.ToString.
        /// </summary>
        public override string ToString() { return IsInfinity ? "inf" : mMilliSeconds + "ms"; }
    }
}
