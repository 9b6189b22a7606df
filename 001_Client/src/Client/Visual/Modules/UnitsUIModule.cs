/*
 * Builds the battle's presentation layer from two classes. UnitsUIModule shows per-unit UI windows
 * under its own view and gives each one a sort level based on its unit kind and role. Viewer
 * receives battle events and forwards each one to the camera, units, dispatches, HUD, tower, debug
 * and logic-info modules that it creates in its constructor. ConnectToBattle must set the world
 * before ChangeControlledUnit looks up units. Destroy undoes the event subscriptions made in the
 * constructor and in FinishBattle. Both classes bind to game settings on Director: the unit-ID
 * switch drives the debug labels, and the FX switch gates effect and dispatch visuals.
 */
using System;
using System.Collections.Generic;

using Client.Battle;
using Shared.Battle;
using UISystem;

namespace Client.Visual.Modules
{
    /// <summary>
    /// Keeps per-kind lists of unit UI controllers so that a settings change can reach every
    /// controller, and so that minion and ally-hero counts can set the draw order.
    /// </summary>
    public class UnitsUIModule: BaseWindowController
    {
        private List<UnitUIController> towersControlllers = new List<UnitUIController>();
        private List<UnitUIController> enemyHeroesControllers = new List<UnitUIController>();
        private List<UnitUIController> allyHeroesControllers  = new List<UnitUIController>();
        private List<UnitUIController> minionsController = new List<UnitUIController>();

        /// <summary>
        /// Subscribes to the show-IDs setting for the life of the window; OnWindowWillHide detaches
        /// it.
        /// </summary>
        public UnitsUIModule() : base (null, UISystem.Constants.WindowType.UnitsUIWindow)
        {
            Director.Instance.GameConfig.GameSettings.ShowUnitsIds.Bind(OnShowIDSettingChanged, true);
        }

        /// <summary>
        /// A player-role hero controller is stored in none of the lists, so it keeps the flag it
        /// was given in AddUnitUI.
        /// </summary>
        private void OnShowIDSettingChanged(bool value)
        {
            for(int i = 0; i < towersControlllers.Count; i++)
            {
                towersControlllers[i].ShowDebugID(value);
            }
            for(int i = 0; i < enemyHeroesControllers.Count; i++)
            {
                enemyHeroesControllers[i].ShowDebugID(value);
            }
            for(int i = 0; i < allyHeroesControllers.Count; i++)
            {
                allyHeroesControllers[i].ShowDebugID(value);
            }
            for(int i = 0; i < minionsController.Count; i++)
            {
                minionsController[i].ShowDebugID(value);
            }
        }

        public void AddUnitUI(UnitUIController unitUI, UnitClassType classType, global::Visual.UnitRole unitRole)
        {
            // SetRootView runs before UpdateSortLevel, which reads this view's child count for
            // towers.
            WindowsPool.Instance.ShowWindow(unitUI);
            unitUI.SetRootView(this.View);
            UpdateSortLevel(unitUI, classType, unitRole);

            // The current setting is read here so that a newly added controller matches the ones
            // already tracked.
            bool showDebugIDsFlag = Director.Instance.GameConfig.GameSettings.ShowUnitsIds.Get();
            unitUI.ShowDebugID(showDebugIDsFlag);
        }

        public void UpdateUnitUI(UnitUIController unitUI, UnitClassType classType, global::Visual.UnitRole unitRole)
        {
            UpdateSortLevel(unitUI, classType, unitRole);
        }


        private void UpdateSortLevel(UnitUIController unitUI, UnitClassType classType, global::Visual.UnitRole unitRole)
        {
            // Each class type gets its own band: minions at 0, then ally heroes, the player, enemy
            // heroes, and towers last.
            int sortLevel = 0;
            if(classType == UnitClassType.Minion)
            {
                minionsController.Add(unitUI);
                sortLevel = 0;
            }
            if (classType == UnitClassType.Hero)
            {
                if (unitRole == global::Visual.UnitRole.Ally)
                {
                    allyHeroesControllers.Add(unitUI);
                    // The ally is added first, so with 3 minions every ally hero gets level 3.
                    sortLevel = minionsController.Count; //adding allyHeroes right after minions
                }

                if (unitRole == global::Visual.UnitRole.Player)
                {
                    // The player hero is not stored; with 3 minions and 2 ally heroes it gets
                    // level 5.
                    sortLevel = minionsController.Count + allyHeroesControllers.Count; //adding player right after allyHeroes
                }

                if (unitRole == global::Visual.UnitRole.Enemy)
                {
                    enemyHeroesControllers.Add(unitUI);
                    // With 3 minions and 2 ally heroes, every enemy hero gets level 6, one above
                    // the player.
                    sortLevel = minionsController.Count + allyHeroesControllers.Count + 1; //adding enemy hero after player
                }
            }

            if(classType == UnitClassType.Tower)
            {
                towersControlllers.Add(unitUI);
                // Uses the current number of child windows under this view, so with 12 children
                // the tower gets level 12.
                sortLevel = this.View.transform.childCount; //adding tower closer to camera
            }
            unitUI.SetSortLevel(sortLevel);
        }

        public void RemoveUnitUI(UnitUIController unitUI)
        {
            // Only hides the window; the controller is not taken out of the per-kind lists.
            unitUI.HideWindow();
        }

        public override void OnWindowWillHide()
        {
            // When Director.Exists is false, Director.Instance is not touched and the detach is
            // skipped.
            if(Director.Exists)
            {
                Director.Instance.GameConfig.GameSettings.ShowUnitsIds.Detach(OnShowIDSettingChanged);
            }
            base.OnWindowWillHide();
        }
    }
}

namespace Client.Visual
{
    using UnityEngine;

    using Network.Client;

    using Battle;
    using static Battle.Untrusted;
    using Shared;
    using Shared.Meta;
    using Shared.Constants;
    using static Shared.Battle.Common;
    using static Shared.Battle.MapData;
    using Shared.Battle.Components;
    using Shared.Protocol;

    using Client.Visual.Modules;

    using System;
    using System.Collections.Generic;


    using Utils = global::Utils;
    using ClientConstants = global::Client.Constants;

    /// <summary>
    /// Acts as the battle's single view facade: each battle-event, logic-info and blueprint call is
    /// routed to the modules built in the constructor.
    /// </summary>
    public class Viewer : IBattleEventListener, ILogicInfoPresenter, IBlueprintViewer
    {

        /// <summary>
        /// Outward notifications for the battle's owner, raised from HUD callbacks wired in the
        /// constructor and in FinishBattle.
        /// </summary>
        public event Action<NetworkQualityParameters> OnQualityParametersChangeEvent;
        public Action OnContinueAfterBattleResults;
        public ValueChangedDelegate<bool> OnPlayerSurrender;


        /// <summary>
        /// Stays null until ChangeControlledUnit runs, and is cleared again by
        /// DisconnectFromBattle.
        /// </summary>
        IUnit playerUnit;

        /// <summary>
        /// Cached copy of the FX setting, kept current by fxEnabledChanged.
        /// </summary>
        Boolean fxEnabled;

        CameraModule2 camera;
        UnitsModule units;
        DispatchesModule dispatches;
        Client.Visual.Modules.HUDModule hud;
        /// <summary>
        /// The PvE modules are created only for Co_Op_PvE battles and are null otherwise.
        /// </summary>
        Client.Visual.Modules.PVEFXModule pveFX;
        Client.Visual.Modules.PVEQuestModule pveQuest;
        TowerAggrosModule towers;
        LogicInfoViewer mLogicViewer;

        Client.Visual.Modules.XDebugModule xDebug;
        Client.Visual.Modules.DebugModule debug;

        /// <summary>
        /// Set by ConnectToBattle and cleared by DisconnectFromBattle; ChangeControlledUnit looks
        /// units up in it.
        /// </summary>
        IWorldView world;

        StatisticsSummary statistics;

        #region IBattleEventListener

        void IBattleEventListener.ExecuteBlueprint<TBlueprint>(BlueprintMessage<TBlueprint> blueprint)
        {
            // Passes this viewer to the blueprint, so the blueprint can reach the modules exposed
            // in the IBlueprintViewer region.
            blueprint.Process(this);
        }

        void IBattleEventListener.UpdateControlledUnitSet(List<ID<IEntity>> unitSet)
        {
            hud.UpdateControlledUnitSet(unitSet);
        }

        void IBattleEventListener.UpdateUserInputHandler(IUserInputHandler handler)
        {
            hud.UpdateUserInputHandler(handler);
        }

        void IBattleEventListener.AddUnit(IUnit unit)
        {
            // The same unit goes to four modules; RemoveUnit removes it from the same four
            // modules.
            units.AddUnit(unit);
            hud.AddUnit(unit);
            towers.AddUnit(unit);
            debug.AddUnit(unit);
        }

        void IBattleEventListener.AddDispatch(IDispatch dispatch)
        {
            // While FX is off, an arriving dispatch is not handed to the dispatches module at all.
            if(fxEnabled)
            {
                var casterAnchorData = new Utils.AnchorUnitTransformLike();
                var targetAnchorData = new Utils.AnchorUnitTransformLike();
                // Fills both anchor structs through ref and returns the visual resource data for
                // the dispatch.
                var visualResData = units.FillTransformLikesForDispatch(dispatch, ref casterAnchorData, ref targetAnchorData);
                // A null result means there is no visual for this dispatch, so nothing is shown.
                if(visualResData != null)
                {
                    dispatches.AddDispatch(dispatch, visualResData, casterAnchorData, targetAnchorData);
                }
            }
        }

        void IBattleEventListener.RemoveUnit(ID<IEntity> id)
        {
            units.RemoveUnit(id);
            hud.RemoveUnit(id);
            towers.RemoveUnit(id);
            debug.RemoveUnit(id);
        }

        void IBattleEventListener.RemoveDispatch(ID<IEntity> id)
        {
            if(fxEnabled)
            {
                dispatches.RemoveDispatch(id);
            }
        }

        void IBattleEventListener.RefreshAbilitySet(IUnit unit, IAbilitySetComponent component)
        {
            // The null check covers events that arrive before a controlled unit is chosen; only
            // the player's own abilities reach the HUD.
            if (playerUnit != null && unit.Id == playerUnit.Id)
            {
                hud.AbilitySet = component;
            }
        }

        void IBattleEventListener.RefreshDispatchProgress(IDispatch dispatch, IDispatchProgressComponent component)
        {
            dispatches.RefreshDispatchProgress(dispatch, component);
        }

        void IBattleEventListener.RefreshPosition(IEntity entity, IPositionComponent component)
        {
            // The entity type decides which cast and which module are used; entities of any other
            // type are ignored.
            if(entity.EntityType == EntityType.Unit)
            {
                var unit = entity as IUnit;
                units.RefreshPosition(unit);
                hud.RefreshUnitPosition(unit);
            }
            else if (entity.EntityType == EntityType.Dispatch)
            {
                dispatches.RefreshPosition(entity as IDispatch);
            }
        }

        void IBattleEventListener.AddFX(IUnit unit, IVisualObject visual)
        {
            if(fxEnabled)
            {
                units.AddFX(unit, visual);
            }
        }

        void IBattleEventListener.UpdateFX(IUnit unit, IVisualObject visual)
        {
           units.UpdateFX(unit, visual);
        }

        void IBattleEventListener.RemoveFX(IUnit unit, ID<IVisualObject> id)
        {
            if (fxEnabled)
            {
                units.RemoveFX(unit, id);
            }
        }

        void IBattleEventListener.RefreshHealth(IUnit unit, IUnitHealthComponent component)
        {
            units.RefreshHealth(unit, component);
        }

        /// <summary>
        /// No module reacts to speed updates, and the same holds for the auto-aim, model and
        /// battle-preparation handlers below.
        /// </summary>
        void IBattleEventListener.RefreshSpeed(IUnit unit, IUnitSpeedComponent component)
        {

        }

        void IBattleEventListener.RefreshAnimationState(IUnit unit, IUnitAnimationStateComponent component)
        {
            units.RefreshAnimationState(unit, component);
        }

        void IBattleEventListener.RefreshParamSet(IUnit unit, IUnitParamSetComponent component)
        {
            units.RefreshParamSet(unit, component);
            hud.RefreshParamSet(unit, component);
        }

        void IBattleEventListener.RefreshClassType(IUnit unit, IUnitClassTypeComponent component)
        {
            // The units and debug modules are given only the unit id, while the HUD is given the
            // whole unit.
            units.RefreshClassType(unit.Id, component);
            debug.RefreshClassType(unit.Id, component);
            hud.RefreshClassType(unit, component);
        }

        void IBattleEventListener.RefreshTower(IUnit tower, IAggroComponent component)
        {
            towers.RefreshTower(tower, component);
        }

        void IBattleEventListener.RefreshAutoAim(IUnit unit, IAutoattackAimComponent component)
        {

        }

        void IBattleEventListener.RefreshModel(IUnit unit, IUnitModelComponent component)
        {

        }

        void IBattleEventListener.OnPreparedForBattle(BattleDescription description)
        {

        }

        #endregion

        #region IBlueprintViewer

        Modules.UnitsModule IBlueprintViewer.Units { get { return units; } }
        Modules.HUDModule IBlueprintViewer.HUD { get { return hud; } }
        Modules.XDebugModule IBlueprintViewer.XDebug { get { return xDebug; } }
        Modules.DebugModule IBlueprintViewer.Debug { get { return debug; } }
        Modules.CameraModule2 IBlueprintViewer.Camera { get { return camera; } }

        #endregion

        

        #region ILogicInfoPresenter


        void ILogicInfoPresenter.AddLogicVisualizer(Shared.Battle.ILogicInfo logic)
        {
            mLogicViewer.AddLogicVisualizer(logic);
        }

        void ILogicInfoPresenter.UpdateLogicVisualizer(Shared.Battle.ILogicInfoUpdate update)
        {
            mLogicViewer.UpdateLogicVisualizer(update);
        }

        void ILogicInfoPresenter.RemoveLogicVisualizer(ID<Shared.Battle.ILogicInfo> id)
        {
            mLogicViewer.RemoveLogicVisualizer(id);
        }

        #endregion

        /// <summary>
        /// Write-only: the value is forwarded to the HUD, and DisconnectFromBattle uses it to clear
        /// the HUD's provider.
        /// </summary>
        public Network.Client.INetworkStatDataProvider NetworkStatDataProvider
        {
            set { hud.NetworkStatDataProvider = value;  }
        }

        #region Generic methods

        public Shared.Battle.IDashboard GetDashboard()
        {
            return hud.PerfomanceWidgetController.Dashboard;
        }

        public void SetBattleTime(Int32 time)
        {
            hud.SetBattleTime(time);
        }

        public StatisticsSummary Statistics
        {
            get
            {
                return this.statistics;
            }
            // Keeps this copy and the HUD's copy the same; OnUpdateStatistics also goes through
            // this setter.
            set
            {
                this.statistics = value;
                 hud.Statistics = value;
 
            }
        }

        public PlayerDataSet PlayerDataSet
        {
            set 
            {
                hud.PlayerDataSet = value;
            }
        }
        

        #endregion

        public Viewer(Shared.Battle.BattleTopology.PlayerRole clientRole, BattleType battleType, CameraSettings cameraSettings, GameObjectsPool battlePool, GameObjectsPool battleUIPool)
        {
            // The camera module is built first because the units, dispatches, debug and logic-info
            // modules all take it.
            camera = new CameraModule2(battlePool, cameraSettings);
            var uiCamera = findUICamera();
            units = new UnitsModule(camera, uiCamera);
            dispatches = new DispatchesModule(camera.Camera);
            // The towers module needs the units module, so it is built after it.
            towers = new TowerAggrosModule(battlePool, units);
            
            hud = new HUDModule(clientRole, battleType, camera, uiCamera, units, this.units, battleUIPool);
            xDebug = new XDebugModule();
            debug = new DebugModule(camera);


            hud.NetworkQualitySelector.OnQualityParametersChange += OnQualityParametersChange;

            // The scoreboard screen may be absent, so the subscription is guarded; Destroy uses
            // the same guard to unsubscribe.
            if (hud.AfterbattleScoreboardScreen != null)
                hud.AfterbattleScoreboardScreen.ClickContinueDelegate += OnClickContinue;

            hud.InGameSettings.SurrenderClickedDelegate += OnSurrender;



            if (battleType == BattleType.Co_Op_PvE)
            {
                pveFX = new PVEFXModule();
                pveQuest = new PVEQuestModule();
            }

            fxEnabled = Director.Instance.GameConfig.GameSettings.FXEnabled.Get();
            // With executeCallbackOnBinding the callback runs at once; units and dispatches
            // already exist, so if FX is off they are cleared immediately.
            Director.Instance.GameConfig.GameSettings.FXEnabled.Bind(fxEnabledChanged, executeCallbackOnBinding: true);

            mLogicViewer = new LogicInfoViewer(camera);
        }

        void fxEnabledChanged(Boolean newValue)
        {
            fxEnabled = newValue;
            // Turning FX off clears every current effect and dispatch; turning it back on affects
            // only events that arrive afterwards.
            if(!fxEnabled)
            {
                units.TEST_RemoveAllFXs();
                dispatches.RemoveAllDispatches();
            }
        }

        private void OnClickContinue()
        {
            // The delegate may have no subscribers, hence the null check before invoking it.
            if (OnContinueAfterBattleResults != null)
                OnContinueAfterBattleResults();
        }

        private void OnSurrender(bool arg)
        {
            if (OnPlayerSurrender != null)
            {
                OnPlayerSurrender(arg);
            }
        }

        /// <summary>
        /// Triggers when the player selects another connection quality value
        /// </summary>
        public void OnQualityParametersChange(NetworkQualityParameters par)
        {
            if(OnQualityParametersChangeEvent != null)
                OnQualityParametersChangeEvent(par);
        } 

        
        #region Battle flow

        public void OnBattleEnter(Vector3 startCameraPosition, Boolean reconnect)
        {
            hud.OnBattleEnter();
            units.OnBattleEnter();

            // On reconnect the camera is left where it is, rather than being moved to the start
            // position.
            if (!reconnect)
            {
                camera.MoveToPosition(startCameraPosition, 0);
            }
        }

        public void WillDisconnectFromBattle()
        {
            // Freezing the camera and dropping its player transform here runs before
            // DisconnectFromBattle clears playerUnit and the modules.
            camera.Freeze();
            camera.PlayerTransform = null;
        }

        public void DisconnectFromBattle()
        {
            world = null;
            playerUnit = null;
            // Goes through the property setter, so the HUD's provider is cleared too.
            NetworkStatDataProvider = null;
            units.DisconnectFromBattle();
            dispatches.DisconnectFromBattle();
            debug.DisconnectFromBattle();
            hud.DisconnectFromBattle();
            towers.DisconnectFromBattle();
            mLogicViewer.DisconnectFromBattle();
        }

        public void FinishBattle(BattleResultType winOrLose)
        {
            hud.FinishBattle(winOrLose == BattleResultType.Win);
            // The PvE after-battle controller is looked up only after hud.FinishBattle, and
            // Destroy unsubscribes from it with the same null guard.
            if (hud.GUIAfterBattlePveController != null)
                hud.GUIAfterBattlePveController.ContinueClicked += OnClickContinue;
        }

        public void Destroy()
        {
            // Removes each subscription added in the constructor and FinishBattle before the HUD
            // and camera are destroyed.
            hud.NetworkQualitySelector.OnQualityParametersChange -= OnQualityParametersChange;

            if (hud.AfterbattleScoreboardScreen != null)
                hud.AfterbattleScoreboardScreen.ClickContinueDelegate -= OnClickContinue;

            if (hud.GUIAfterBattlePveController != null)
                hud.GUIAfterBattlePveController.ContinueClicked -= OnClickContinue;

            hud.InGameSettings.SurrenderClickedDelegate -= OnSurrender;
            if (Director.Exists)
                Director.Instance.GameConfig.GameSettings.FXEnabled.Detach(fxEnabledChanged);
            hud.Destroy();
            camera.Destroy();
        }

        private Camera findUICamera()
        {
            // The leading slash makes Find match only a root-level object; if none is found,
            // GetComponent on the null result throws NullReferenceException.
            var cameraGameObject = GameObject.Find("/UICamera");
            return cameraGameObject.GetComponent<Camera>();
        }

        public void ConnectToBattle(Battle.IUntrustedWorldCtl worldCtl)
        {
            world = worldCtl.World;
            units.ConnectToBattle(world);
            debug.ConnectToBattle(world);
            hud.ConnectToBattle(worldCtl);
            towers.ConnectToBattle(world);
        }

        #endregion

        #region IWorldPresenter

        public void OnUpdateStatistics(StatisticsSummary statistics)
        {
            Statistics = statistics;
        }

        public void ChangeControlledUnit(ID<IEntity> controlledUnitID)
        {
            // Needs world from ConnectToBattle; the unit found is shared with every module below.
            playerUnit = world.FindUnit(controlledUnitID);
            units.ChangePlayerUnit(playerUnit);
            // This is read after units.ChangePlayerUnit, so the camera follows the new unit's
            // transform.
            camera.PlayerTransform = units.ControlledUnitTransform;
            camera.MoveToPlayer(0);

            hud.ChangePlayerUnit(playerUnit);

            towers.ChangePlayerUnit(playerUnit);
            debug.ChangePlayerUnit(playerUnit);
        }

        #endregion

        public void SetPVEUserInputHandler(IPVEUserInputHandler pveUserInput)
        {
            hud.SetPVEUserInputHandler(pveUserInput);
        }

        public void AddPVEFX(PVEFX fx)
        {
            // Non-PvE battles have no FX module, so the call is only logged.
            if (pveFX != null)
                pveFX.AddFX(fx);
            else
                Log.e("PVE FX module is null. Battle type is probably not PVE. Logic error");
        }

        public void RemovePVEFX(int fxID)
        {
            if (pveFX != null)
                pveFX.RemoveFX(fxID);
            else
                Log.e("PVE FX module is null. Battle type is probably not PVE. Logic error");
        }

        public void ShowDialog(PVEDialog dialog)
        {
            hud.ShowDialog(dialog);           
        }


        public void UpdatePVEQuest(Shared.Battle.Trusted.PVEBattleScriptEvents.QuestInfo info)
        {
            // The HUD is updated for any battle type; only the quest module depends on the battle
            // being PvE.
            hud.UpdateQuestInfo(info);

            if (pveQuest != null)
                pveQuest.UpdateQuestInfo(info);
            else
                Log.e("PVE quest module is null. Battle type is probably not PVE. Logic error");             
        }

        public void Update()
        {
            // Only the logic-info viewer needs a per-frame tick from the owner.
            mLogicViewer.Update();
        }
    }
}
