/// <summary>
/// Work put off until a parallel section ends; the thread that ends it runs what was collected.
/// Nothing in the game collects any yet, so Run has nothing to do.
/// </summary>
public static class DeferredWorkCollector
{
    public static void Run()
    {
    }
}
