/*
 * Times consecutive phases of a run with one stopwatch. BeginProfile resets the stopwatch and the
 * mark, each Measure charges the time since the last mark to a registered phase and moves the
 * mark, and EndProfile stops the stopwatch. ToString then lists the phases. A name must be
 * registered through RegisterCallTime before it is measured, or the dictionary lookup throws
 * KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Shared.Battle
{
    public partial class Trusted : Common
    {
        /// <summary>
        /// Times the phases of a tick one after another: each Measure takes the time since the
        /// previous Measure (or BeginProfile) as the last call time of the named phase, and keeps
        /// the registered number of recent times.
        /// </summary>
        protected class Profiler
        {
            public class Measurement
            {
                private readonly Queue<double> mHistory = new Queue<double>();
                private readonly int mHistorySize;

                public Measurement(string name, int historySize)
                {
                    Name = name;
                    mHistorySize = historySize;
                }

                public string Name { get; private set; }
                public double LastCallTimeMs { get; private set; }
                /// <summary>
                /// Only the kept history counts, so a spike drops out once historySize newer times
                /// have been added; before the first Add this is 0.
                /// </summary>
                public double MaxCallTimeMs { get { return mHistory.Count > 0 ? mHistory.Max() : 0; } }

                public void Add(double timeMs)
                {
                    LastCallTimeMs = timeMs;
                    mHistory.Enqueue(timeMs);
                    // Trims from the oldest end: with historySize 3 and times 1, 5, 2, 4 the queue
                    // ends as 5, 2, 4.
                    while (mHistory.Count > mHistorySize)
                        mHistory.Dequeue();
                }
            }

            private readonly Dictionary<string, Measurement> mMeasurements = new Dictionary<string, Measurement>();
            private readonly Stopwatch mWatch = new Stopwatch();
            private double mLastMarkMs;

            public void RegisterCallTime(string name, int historySize)
            {
                // Registering a name again replaces its measurement and drops its history.
                mMeasurements[name] = new Measurement(name, historySize);
            }

            public void BeginProfile()
            {
                mWatch.Reset();
                mWatch.Start();
                // The mark goes back to 0 with the watch, so the first Measure counts from
                // BeginProfile.
                mLastMarkMs = 0;
            }

            public void EndProfile()
            {
                mWatch.Stop();
            }

            public Measurement Measure(string name)
            {
                double now = mWatch.Elapsed.TotalMilliseconds;
                Measurement measurement = mMeasurements[name];
                // Marks at 2.0 ms and then 5.5 ms charge 3.5 ms to this phase. The time up to the
                // next Measure goes to whichever phase that call names.
                measurement.Add(now - mLastMarkMs);
                mLastMarkMs = now;
                return measurement;
            }

            /// <summary>
            /// The phases by their last call time, slowest first.
            /// </summary>
            public override string ToString()
            {
                StringBuilder text = new StringBuilder();
                foreach (Measurement m in mMeasurements.Values.OrderByDescending(m => m.LastCallTimeMs))
                {
                    text.AppendFormat("{0}: {1:F2} ms (max {2:F2} ms)\n", m.Name, m.LastCallTimeMs, m.MaxCallTimeMs);
                }
                return text.ToString();
            }
        }
    }
}
