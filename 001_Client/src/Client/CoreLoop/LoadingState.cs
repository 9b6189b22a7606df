/*
 * Loads the Loading scene, shows a progress screen, waits for the resource system, downloads
 * bundles and initializes the context's FBWrapper, then switches to Authorization. A LoadingStage
 * field tracks where it is. Both the scene-loaded handler and Update can start bundle loading,
 * each gated by the stage or readiness. Update also pushes resource-system progress into the
 * screen on every frame.
 */
using Client.UI;
using DBG;
using UISystem;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace Client.CoreLoop
{
    public class LoadingState : BaseState<CoreLoopStateMachine, CoreLoopState>, ICoreLoopState
    {
        private GUILoadingScreenController _guiLoadingScreenController;
        
        public LoadingState(CoreLoopStateMachine context) : base(context)
        {
        }

        public override void Enter()
        {
            stage = LoadingStage.Init;
            
            CoreLoopStateMachine stateMachine = (CoreLoopStateMachine) StateMachine;
            // Exit unsubscribes this handler together with the FBWrapper init handler.
            stateMachine.OnLevelWasLoadedEvent += OnLevelWasLoaded;
            loadLoadingScreen();
        }

        private void loadLoadingScreen()
        {
            SceneManager.LoadScene("Loading");
            stage = LoadingStage.AwaitingLoadingScreen;
        }

        private void OnLevelWasLoaded(string levelName)
        {
            _guiLoadingScreenController = new GUILoadingScreenController(null, UISystem.Constants.WindowType.GUI_1_2_loading_screen);
            WindowsPool.Instance.ShowWindow(_guiLoadingScreenController);

            // If resources are not ready yet, Update keeps polling and calls loadBundles once
            // IsReady becomes true.
            if (ResourceSystem.Instance.IsReady)
                loadBundles();
            else
                stage = LoadingStage.AwaitingResourceSystemReady;
            
            WindowsPool.Instance.BindUiStatisticCollector(_context.StatisticProv.UiStatistic);
        }

        public override void Exit()
        {
            CoreLoopStateMachine stateMachine = (CoreLoopStateMachine) StateMachine;
            stateMachine.OnLevelWasLoadedEvent -= OnLevelWasLoaded;
            _context.FBWrapper.OnInit -= OnInitialisationFinish;
            _guiLoadingScreenController = null;
        }

        #region Updates

        private enum LoadingStage
        {
            Init,
            AwaitingLoadingScreen,
            AwaitingResourceSystemReady,
            AwaitingBundles,
            Complete
        }

        private LoadingStage stage;
        
        public void Update(float deltaTime)
        {
            if (stage == LoadingStage.AwaitingResourceSystemReady && ResourceSystem.Instance.IsReady)
                loadBundles();

            // The controller stays null until the Loading scene has loaded, and again after Exit.
            if (_guiLoadingScreenController != null)
            {
                _guiLoadingScreenController.SetProgress(ResourceSystem.Instance.LoadingProgress);
            }
        }

        public void FixedUpdate(float fixedDeltaTime)
        {
        }
        
        #endregion
        
        #region Bundles

        private void loadBundles()
        {
            bool newplayer;
            if (Network.NetworkLayer.Instance.IsMetaConnected)
            {
                // current condition is sendable ONLY after authorisation process
                newplayer = _context.IsNewPlayer();
            }
            else
            {
                newplayer = _context.PlayerData.IsFirstLaunch.Get();
            }

            // New players load only the "START" bundle set; everyone else loads all bundles. Both
            // paths call completeLoading when done.
            if (newplayer)
                ResourceSystem.Instance.LoadBundleBall("START", completeLoading);
            else
                ResourceSystem.Instance.LoadAllBundles(completeLoading);

            // Moving past AwaitingResourceSystemReady stops Update from calling loadBundles again.
            stage = LoadingStage.AwaitingBundles;
        }

        /// <summary>
        /// Mission and power data, the important-resource hash, blobs and sound are refreshed only
        /// after bundles arrive. The hash is what AuthorizationState sends at login.
        /// </summary>
        private void completeLoading()
        {
            _context.MissionsData = ResourceSystem.LoadMissionData();
            _context.SummonersPower = ResourceSystem.LoadSummonersPowerData();
            
            ResourceSystem.RefreshImportantResourceHash();
            ResourceSystem.ReloadBlobs();
            ResourceSystem.Instance.InitSound();

            // Authorization starts only from this init callback, not directly after bundle
            // loading.
            _context.FBWrapper.OnInit += OnInitialisationFinish;
            _context.FBWrapper.Init();
        }

        private void OnInitialisationFinish()
        {
            StateMachine.SwitchState(CoreLoopState.Authorization, false);
            stage = LoadingStage.Complete;
        }

        #endregion
    }
}
