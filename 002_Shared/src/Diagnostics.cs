namespace DBG
{
    /// <summary>
    /// Asserts of the game code: a failed one is logged as an error and the code goes on.
    /// </summary>
    public static class Diagnostics
    {
        public static bool AssertsOn = true;

        public static void Assert(bool condition)
        {
            if (!condition && AssertsOn)
                Log.e("Assertion failed");
        }

        public static void Assert(bool condition, string format, params object[] args)
        {
            if (!condition && AssertsOn)
                Log.e("Assertion failed: " + format, args);
        }
    }
}
