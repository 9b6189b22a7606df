/*
 * Keeps a per-thread registry of object pools so they can be cleared together and their usage
 * reported. The static PoolManager forwards each call to the calling thread's PoolManagerCore,
 * which holds the pool list. SetCore swaps that core, unregistering the old core's pools before
 * registering the new core's pools.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Shared.Pool
{
    public static class PoolManager
    {
        /// <summary>
        /// ThreadStatic gives each thread its own core, so a pool registered on one thread is not
        /// reached by Clear or Usage called from another thread.
        /// </summary>
        [ThreadStatic]
        static PoolManagerCore mCore;

        /// <summary>
        /// Passing null unregisters the current core's pools and leaves this thread without a core.
        /// </summary>
        public static void SetCore(PoolManagerCore core) {
            if (mCore != null) {
                mCore.Unregistrate();
            }

            mCore = core;

            if (mCore != null) {
                mCore.Registrate();
            }
        }

        public static void Register(IPool pool)
        {
            if (pool != null) {

                // With no core set on this thread yet, one is created here so the pool is still
                // tracked, and the warning records the thread id.
                if (mCore == null) {
                    Log.w("Potentially wrong PoolManager usage from thread {0}", Thread.CurrentThread.ManagedThreadId);
                    mCore = new PoolManagerCore();
                }

                mCore.Registrate(pool);
            }
        }

        public static void Clear()
        {
            if (mCore != null) {

                mCore.Clear();
            }
        }

        /// <summary>
        /// Returns 0 and adds nothing to the lists when this thread has no core.
        /// </summary>
        public static int Usage(List<string> outPoolNames, List<int> outPoolMemUsage, List<bool> outIsInBytes) {
            if (mCore != null) {
                return mCore.Usage(outPoolNames, outPoolMemUsage, outIsInBytes);
            
            } else {
                return 0;
            }
        }

        public static string UsageNiceFormat() {
            List<string> names = new List<string>();
            List<int> usage = new List<int>();
            List<bool> inBytes = new List<bool>();

            int count = Usage(names, usage, inBytes);

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < count; ++i) {
                sb.AppendLine(names[i] + ": " + usage[i] + " of " + (inBytes[i] ? "bytes" : "elements"));
            }

            return sb.ToString();
        }
    }

    public class PoolManagerCore
    {
        readonly List<IPool> mPools = new List<IPool>();

        public PoolManagerCore() {}

        public void Registrate()
        {
            foreach (var pool in mPools) {
                pool.Registrate();
            }
        }

        public void Unregistrate()
        {
            foreach (var pool in mPools) {
                pool.Unregistrate();
            }
        }

        public void Registrate(IPool pool)
        {
            if (pool != null) {
                mPools.Add(pool);
            }
        }

        public void Clear()
        {
            foreach (var pool in mPools) {
                pool.Clear();
            }
        }

        /// <summary>
        /// Appends one entry per pool to each list without clearing them first, and returns the
        /// pool count, so callers should pass empty lists as UsageNiceFormat does.
        /// </summary>
        public int Usage(List<string> outPoolNames, List<int> outPoolMemUsage, List<bool> outIsInBytes)
        {
            foreach (var pool in mPools)
            {
                bool isInBytes;
                int count = pool.Usage(out isInBytes);

                outPoolNames.Add(pool.ToString());

                outPoolMemUsage.Add(count);
                
                outIsInBytes.Add(isInBytes);
            }

            return mPools.Count;
        }
    }
}
