/*
 * Runs the PVE mission selection menu. Enter creates the menu controller, hooks its back and
 * mission clicks, waits for the level-loaded event and loads the "PVEMenu" level. Once the level
 * is loaded, the state shows the window, registers itself as the scroll view's data source,
 * fetches the missions for the battle type in its parameters and reloads the list. A mission click
 * copies the parameters into a LobbyContext and switches to the Lobby state, and Back returns to
 * the main menu. SetParameters must run before the level finishes loading, because
 * OnLevelWasLoaded reads _stateContext.Type.
 */
using System;
using System.Collections.Generic;
using UISystem;
using Shared;
using Shared.Meta;

namespace Client.CoreLoop
{
    /// <summary>
    /// Parameters handed to PVEMenuState; on a mission click they are carried over into the
    /// LobbyContext, with SceneName taken from the clicked mission.
    /// </summary>
    public class MissionsContext
    {
        public string SceneName;
        public BattleType Type;
        public Shared.Battle.PlayerData SelectedHeroes;
        public long BattleId;
    }

    public class PVEMenuState : BaseState<CoreLoopStateMachine, CoreLoopState>, IScrollViewDataSource, IDynamicScrollViewDataSource, IParametrizedState<MissionsContext>
    {
        private GUIPVEMenuController _guiPVEMenuController;
        private MissionsContext _stateContext;
        /// <summary>
        /// Starts empty, so the scroll view reports zero cells until the missions are fetched after
        /// the level loads.
        /// </summary>
        private List<MissionInfo> _missions = new List<MissionInfo>();

        public PVEMenuState(CoreLoopStateMachine context)
            : base(context)
        {
        }

        #region IDynamicScrollViewDataSource
        /// <summary>
        /// Returns the same key for every index, so the list uses a single cell type.
        /// </summary>
        string IDynamicScrollViewDataSource.GetCellTypeKeyForIndex(int index)
        {
            return string.Empty;
        }

        int IScrollViewDataSource.GetCellsCount()
        {
            return _missions.Count;
        }

        /// <summary>
        /// Cells are cast to PVEMissionView, and index ranges from 0 to GetCellsCount() - 1.
        /// </summary>
        void IScrollViewDataSource.UpdateCellAtIndex(UIScrollViewCell cell, int index)
        {
            (cell as PVEMissionView).MissionInfo = _missions[index];
        }
        #endregion

        void IParametrizedState<MissionsContext>.SetParameters(MissionsContext parameters)
        {
            _stateContext = parameters;
        }

        public override void Enter()
        {
            _guiPVEMenuController = new GUIPVEMenuController();
            _guiPVEMenuController.OnBackClicked += OnBackClick;
            _guiPVEMenuController.OnMissionClicked += OnMissionClick;
            _context.OnLevelWasLoadedEvent += OnLevelWasLoaded;
            ResourceSystem.Instance.LoadLevel("PVEMenu", false);
        }

        private void OnLevelWasLoaded(string levelName)
        {
            WindowsPool.Instance.ShowWindow(_guiPVEMenuController);

            // The data source is registered before _missions is replaced, and ReloadMissions runs
            // after the replacement, so the view reads the new count and entries.
            _guiPVEMenuController.SetupMissionsDataSource(this);

            _missions = _context.MissionsData.GetAllMissionsByBattleType(_stateContext.Type);
            _guiPVEMenuController.ReloadMissions();
        }


        public override void Exit()
        {
            // Undoes each subscription made in Enter and drops the controller, so a later Enter
            // starts with a fresh one.
            _context.OnLevelWasLoadedEvent -= OnLevelWasLoaded;
            _guiPVEMenuController.OnBackClicked -= OnBackClick;
            _guiPVEMenuController.OnMissionClicked -= OnMissionClick;
            WindowsPool.Instance.HideWindow(_guiPVEMenuController);
            _guiPVEMenuController = null;
        }

        public void OnMissionClick(MissionInfo info)
        {
            // The scene name is also written back into the shared parameters object before it is
            // copied into the lobby context.
            _stateContext.SceneName = info.SceneName;

            LobbyContext newCtx = new LobbyContext
            {
                SceneName = _stateContext.SceneName,
                BattleId = _stateContext.BattleId,
                SelectedHeroes = _stateContext.SelectedHeroes,
                Type = _stateContext.Type
            };

            StateMachine.SwitchStateWithParameters(CoreLoopState.Lobby, newCtx);
        }

        public void OnBackClick()
        {
            _context.SwitchToMainMenu();
        }
    }
}
