/*
 * Sets up client-wide services and engine settings at startup. It runs data migration and creates
 * the ping, statistics, support and push-notification services on the context. It also initializes
 * the resource system with the bundle URL, hooks that system into localization, registers proto
 * models and starts the daily event endpoint. The state moves on only when the active scene is a
 * game or battle scene, in which case it switches to Loading.
 */
using UISystem;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Client.CoreLoop
{
    public class InitState : BaseState<CoreLoopStateMachine, CoreLoopState>
    {
        public InitState(CoreLoopStateMachine context) : base(context)
        {
        }

        private const string UNITY_53_TO_54_CLEAN_CACHE = "unity53_to_54_clean_cache";

        public override void Enter()
        {
            GameConfig gameConfig = GameConfig.GetInstance();
            DataMigration.Run();

            _context.PingGeoNodesService = new Services.Network.PingGeoNodesService();

            _context.StatisticProv = new Services.Statistic.Statistic(_context.PlayerData);
            
            _context.SupportService = new Services.Support.Zendesk();
            _context.SupportService.Init();

            // Statistics must already exist, because its asset statistics object is passed in.
            ResourceSystem.Initialize(gameConfig.BundlesURL.Get(), _context.StatisticProv.Assets);

            I2.Loc.ResourceManager.pInstance.mBundleManagers.Add(new ResourceSystemLocalization());


            if (gameConfig.DevelopersBuild.Get())
            {
                Object.Instantiate(Resources.Load("Reporter"));
            }

            Object.Instantiate(Resources.Load("EventSystem"));
            Object.Instantiate(Resources.Load("GameAnalytics/GameAnalytics"));

            // Frame rate is capped at 30 with vSync off, because Unity ignores targetFrameRate
            // while vSyncCount is non-zero.
            Application.targetFrameRate = 30;
            QualitySettings.vSyncCount = 0;
            Screen.sleepTimeout = SleepTimeout.SystemSetting;

            DBG.Profiler.Setup(
                (name) => { Log.v("Profiler: {0} started", name); },
                () => { Log.v("Profiler: ended"); }
            );

            Shared.Battle.Common.RegistrateProtoModels();
            Client.Battle.Untrusted.ExtendProtoModels();

            // Built from the game config, push data and player data. AuthorizationState later
            // reads its notification setting for the maintenance window.
            _context.PushNotificationManager = new Services.PushNotifications.PushNotificationManager(new Services.PushNotifications.OneSignalWrapper(), gameConfig, _context.PushNotificationData, _context.PlayerData);
            Network.NetworkLayer.Instance.InitDailyEvent(gameConfig.DailyEventURL);

            var currentSceneName = SceneManager.GetActiveScene().name;
            // A scene named BattleScene with any suffix also counts, so a launch straight into a
            // battle scene still goes through Loading.
            if (ExtResources.Consts.IsGameScene(currentSceneName) || currentSceneName.StartsWith("BattleScene"))
            {
                StateMachine.SwitchState(CoreLoopState.Loading, false);
            }
        }

        public override void Exit()
        {
        }
    }
}
