/// <summary>
/// Unit conversions the UI formats times with.
/// </summary>
public static class SIConstants
{
    public const int SECONDS_PER_MINUTE = 60;
}
