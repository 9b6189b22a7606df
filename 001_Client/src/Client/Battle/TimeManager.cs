/*
 * Measures wall-clock time between successive Step calls and exposes it as a scaled delta. The
 * first Step only records a starting tick and reports zero; each later call rounds the elapsed
 * ticks to milliseconds, applies the time scale, and keeps the new tick as the next baseline.
 */
using System;

namespace Client.Battle
{
    /// <summary>
    /// 帧更新时间点管理。
    /// </summary>
    public class TimeManager
    {
        /// <summary>
        /// 时间差，由Tick差值四舍五入到毫秒后按时间流逝速度比换算。
        /// </summary>
        private Shared.DeltaTime mDTime;
        /// <summary>
        /// 当前Tick计数。
        /// </summary>
        private long mCurTickNumber = -1;

        /// <summary>
        /// 记录帧更新时间。
        /// </summary>
        public TimeManager()
        {
            // do nothing ...
        }

        /// <summary>
        /// 时间差。
        /// </summary>
        public Shared.DeltaTime DTime
        {
            get
            {
                return mDTime;
            }
        }

        /// <summary>
        /// 帧更新时间点管理。
        /// </summary>
        /// <param name="timeScale">时间流逝速度比。</param>
        public void Step(double timeScale)
        {
            // The initial -1 means no baseline has been taken yet.
            if (mCurTickNumber < 0)
            {
                mCurTickNumber = DateTime.Now.Ticks;
                mDTime = Shared.DeltaTime.Zero;
            }
            else
            {
                long curTickNumber = DateTime.Now.Ticks;
                long tickDelta = curTickNumber - mCurTickNumber;
                // Adding 5000 before dividing rounds half up, so 15000 ticks becomes 2 ms and
                // 14999 becomes 1 ms.
                int msecLarger = (int)((tickDelta + 5000 /* 0.5 msec */) / 10000 /* 10000 ticks per 1 msec */);
                // For example, 16 ms at scale 0.5 gives 0.008 seconds.
                mDTime = Shared.DeltaTime.FromSeconds(msecLarger * timeScale / 1000d);
                mCurTickNumber = curTickNumber;
            }
        }
    }
}
