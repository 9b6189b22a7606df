/*
 * Contract for a running battle: it exposes its time and a player role, advances by logic and
 * visual ticks, can be destroyed, and reports when it is finished.
 */
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using Shared.Meta;
using Shared.Protocol;
namespace Client.Battle
{
    public interface IBattle
    {
        Time Time { get; }
        BattleTopology.PlayerRole UserRole { get; }
        void Tick(DeltaTime dTime);
        void VisualTick(DeltaTime dTime);
        void Destroy();
        /// <summary>
        /// This property is write-only, so a dashboard can be set through this interface but not
        /// read back.
        /// </summary>
        IDashboard Dashboard { set; }
        bool IsFinished { get; }
    }
}
