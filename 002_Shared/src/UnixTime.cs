using System;

namespace Shared
{
    /// <summary>
    /// Unix time as the meta server and the client exchange it: whole seconds since 1970-01-01 UTC,
    /// or milliseconds where the name says so.
    /// </summary>
    public static class UnixTime
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long UnixTimeNow()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalSeconds;
        }

        public static long UnixTimeMsNow()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
        }

        public static DateTime UnixTimeToDateTime(long unixTime)
        {
            return Epoch.AddSeconds(unixTime);
        }
    }
}
