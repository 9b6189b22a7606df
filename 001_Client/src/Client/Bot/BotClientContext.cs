/*
 * Carries the values a bot task needs for one player: the player id, the meta network, the session
 * id, the task queue, context variables, unit descriptions and startup data. All of them are set
 * once in the constructor.
 */
using Client.Battle;
using Network;
using static Shared.Battle.Common;

namespace Client.Bot {
    public class BotClientContext {
        public BotClientContext(long playerId, MetaNetwork meta, string sessionId, IBotTaskQueue taskQueue, IContextVariables vars, Descriptions desc, IStartupData data) {
            PlayerID = playerId;
            Meta = meta;
            SessionID = sessionId;
            TaskQueue = taskQueue;
            Descriptions = desc;
            Vars = vars;
            StartupData = data;
        }
        /// <summary>
        /// The setters are protected, so only a subclass can replace these values after
        /// construction.
        /// </summary>
        public long PlayerID { get; protected set; }
        public MetaNetwork Meta { get; protected set; }
        public string SessionID { get; protected set; }
        public IBotTaskQueue TaskQueue { get; protected set; }
        public IContextVariables Vars { get; protected set; }
        public Descriptions Descriptions { get; protected set; }
        public IStartupData StartupData { get; protected set; }
    }
}
