namespace Shared
{
	/// <summary>
	/// A stretch of battle time from Start, Length long (a logic tick, a move, an idle period).
	/// </summary>
	public struct TimeSpan
	{
		public static readonly TimeSpan ZeroFromZero = new TimeSpan(Time.Zero, DeltaTime.Zero);
		public static readonly TimeSpan Empty = new TimeSpan(Time.Zero, DeltaTime.Zero);

		private readonly Time mStart;
		private readonly DeltaTime mLength;

		public TimeSpan(Time start, DeltaTime length)
		{
			mStart = start;
			mLength = length;
		}

		public TimeSpan(Time start, Time end)
			: this(start, end - start)
		{
		}

		/// <summary>
		/// The moment itself, of no length.
		/// </summary>
		public TimeSpan(Time moment)
			: this(moment, DeltaTime.Zero)
		{
		}

		public Time Start { get { return mStart; } }
		public Time End { get { return mStart + mLength; } }
		public DeltaTime Length { get { return mLength; } }
		public bool IsEmpty { get { return mLength <= DeltaTime.Zero; } }

		/// <summary>
		/// Start is inside, End is not.
		/// </summary>
		public bool Contains(Time time)
		{
			return time >= mStart && time < End;
		}

		/// <summary>
		/// The whole of span lies within this one.
		/// </summary>
		public bool Contains(TimeSpan span)
		{
			return span.mStart >= mStart && span.End <= End;
		}

		/// <summary>
		/// The same span moved by delta.
		/// </summary>
		public static TimeSpan operator +(TimeSpan span, DeltaTime delta)
		{
			return new TimeSpan(span.mStart + delta, span.mLength);
		}

		public override string ToString()
		{
			return string.Format("[{0}, +{1}]", mStart, mLength.MilliSeconds);
		}
	}
}
