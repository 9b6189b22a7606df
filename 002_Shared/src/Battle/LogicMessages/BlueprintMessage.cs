namespace Shared.Battle.LogicMessages
{
    /// <summary>
    /// A logic message the trusted side sends to one player or to all for the view to show
    /// (camera moves, pings, announcements); the world state does not change by it.
    /// </summary>
    public abstract class BlueprintMessage : LogicMessage
    {
    }
}
