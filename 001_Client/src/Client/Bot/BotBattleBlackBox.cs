/*
 * Combines one battle with one bot AI generator. Each Service call advances the battle's logic and
 * visual ticks and then the AI, all with the same time step.
 */
using Client.Battle;
using Shared;

namespace Client.Bot
{
    internal class BotBattleBlackBox
    {
        private IBattle mBattle;

        private BotAICommandGenerator mBattleAIGenerator;

        public BotBattleBlackBox(IBattle battle, BotAICommandGenerator gen)
        {
            mBattle = battle;
            mBattleAIGenerator = gen;
        }

        /// <summary>
        /// The battle ticks before the AI, so the AI reads unit state from the current step.
        /// </summary>
        public void Service(DeltaTime dtm)
        {
            mBattle.Tick(dtm);
            mBattle.VisualTick(dtm);

            mBattleAIGenerator.Tick(dtm);
        }

        public void Destroy()
        {
            mBattle.Destroy();
        }

        /// <summary>
        /// Compares references, so it matches only the exact battle instance passed to the
        /// constructor.
        /// </summary>
        public bool IsMyBattle(IBattle battle)
        {
            return battle == mBattle;
        }
    }
}
