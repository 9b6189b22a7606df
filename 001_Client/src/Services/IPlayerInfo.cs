using System;

namespace Services
{
    /// <summary>
    /// Player values the services follow.
    /// </summary>
    public interface IPlayerInfo
    {
        IReadOnlyBindType<TimeSpan> ServerTimeDelta { get; }
    }
}
