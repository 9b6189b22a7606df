using System;

namespace DBG
{
    /// <summary>
    /// The global profiler's hooks: what runs when a profiled section starts (with its name) and
    /// when it ends; the client sets them at start-up.
    /// </summary>
    public static class Profiler
    {
        static Action<string> sBegin;
        static Action sEnd;

        public static void Setup(Action<string> begin, Action end)
        {
            sBegin = begin;
            sEnd = end;
        }
    }
}
