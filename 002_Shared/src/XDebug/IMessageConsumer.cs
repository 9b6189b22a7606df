/*
 * Consumes messages per PlayerRole, and flushes either one role or all of them.
 */
using static Shared.Battle.BattleTopology;

namespace XDebug
{
    public interface IMessageConsumer<T> {
        void ProcessMessage(PlayerRole role, T message);

        void Flush(PlayerRole role);

        void FlushAll();
    }
}
