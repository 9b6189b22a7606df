/*
 * Read-only world state for one logic tick: its id, span, start and end, the server time,
 * description tables and constants, and lookups of units and dispatches by entity id.
 */
namespace Shared.Battle
{
    public interface IWorldView
    {
        ID<LogicTick> TickId { get; }
        TimeSpan TickSpan { get; }
        Time TickStart { get; }
        Time TickEnd { get; }
        Time ServerTime { get; }

        Common.Descriptions Descriptions { get; }
        MissionConstants MissionConstants { get; }
        Common.ISummonersPowerDescriptions SummonersPower { get; }
        IDashboard Dashboard { get; }
        
        IUnit FindUnit(ID<IEntity> id);
        IDispatch FindDispatch(ID<IEntity> id);
        Common.UnitRespawnTimes RespawnTimes { get; }
    }
    /// <summary>
    /// Trusted is 0, so it is the default WorldType.
    /// </summary>
    public enum WorldType : byte
    {
        Trusted = 0,
        Untrusted
    }
}
