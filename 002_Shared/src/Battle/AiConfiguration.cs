namespace Shared.Battle
{
    /// <summary>
    /// How a bot hero plays: its reaction delays (milliseconds of AI state time), the health
    /// fractions at which it runs to heal, and the weights of its fear estimate. A player hero
    /// carries one so that the hero plays by it when a bot drives it.
    /// </summary>
    public class AiConfiguration
    {
        public int StrategyTaskDelay;
        public int TacticalFightReactionDelay;
        public int DifferentCastDelay;
        public int ForesterOnSpawnDelay;

        public float FearForesterHpThreshold;
        public float RunToHealForesterHpThreshold;
        public float RunToHealHpThreshold;

        public float PlayerFearWeight;
        public float TeammateFearWeight;
        public float ProgressPowerWeight;
        public float EnemySlotPower;

        /// <summary>
        /// How much the enemy heroes' ready abilities weigh in the fear estimate: 1 counts them
        /// fully, 0 ignores them.
        /// </summary>
        public float GetEnemySlotPower()
        {
            return EnemySlotPower;
        }

        public static AiConfiguration NormalConfig()
        {
            return new AiConfiguration
            {
                StrategyTaskDelay = 0,
                TacticalFightReactionDelay = 200,
                DifferentCastDelay = 500,
                ForesterOnSpawnDelay = 3000,
                FearForesterHpThreshold = 0.8f,
                RunToHealForesterHpThreshold = 0.4f,
                RunToHealHpThreshold = 0.25f,
                PlayerFearWeight = 1f,
                TeammateFearWeight = 1f,
                ProgressPowerWeight = 1f,
                EnemySlotPower = 1f
            };
        }

        /// <summary>
        /// The opponents of a practice battle react later and do not count the enemy abilities.
        /// </summary>
        public static AiConfiguration PracticeBotsConfig()
        {
            AiConfiguration config = NormalConfig();
            config.StrategyTaskDelay = 500;
            config.TacticalFightReactionDelay = 800;
            config.DifferentCastDelay = 1500;
            config.RunToHealHpThreshold = 0.15f;
            config.EnemySlotPower = 0f;
            return config;
        }

        /// <summary>
        /// The player's bot teammates of a practice battle follow the player more closely.
        /// </summary>
        public static AiConfiguration PracticePlayerConfig()
        {
            AiConfiguration config = NormalConfig();
            config.PlayerFearWeight = 2f;
            return config;
        }
    }
}
