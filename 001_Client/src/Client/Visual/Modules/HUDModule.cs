/*
 * Builds and runs the in-battle HUD. The constructor creates the widget controllers, and the
 * battle type decides which optional ones exist; later code null-checks those fields. Joystick,
 * tap and minimap events are turned into camera-relative world directions or targets and forwarded
 * to both the client input handler and the current user input handler. World, player and
 * statistics data are pushed out to the widgets through setters and forwarding methods. A
 * scheduled Update refreshes ability slots and cooldowns from the shared _world, _abilitySet and
 * _abilitySlotReplaceTime state. Expected order: construct, OnBattleEnter, ConnectToBattle,
 * ChangePlayerUnit, then DisconnectFromBattle, FinishBattle and Destroy.
 */
using System.Collections.Generic;
using Client.Battle;
using Client.SharedInterfaces;
using Client.Visual.Controllers;
using I2.Loc;
using MobaUI;
using Network.Client;
using Shared;
using Shared.Battle;
using static Shared.Battle.BattleTopology;
using Shared.Battle.Blueprints;
using static Shared.Battle.Common;
using Shared.Battle.Components;
using static Shared.Battle.Trusted.PVEBattleScriptEvents;
using Shared.Meta;
using UISystem;
using static UISystem.Constants;
using UnityEngine;
using Visual;
using Time = Shared.Time;

namespace Client.Visual.Modules
{
    /// <summary>
    /// Receives target-indicator callbacks from the user input handler, drag callbacks from the
    /// death widget and camera callbacks from the minimap, all by explicit or public interface
    /// members below.
    /// </summary>
    public class HUDModule :
        ITargetListener,
        IDeathWidgetControllerTouchListener,
        IMiniMapController2Listener
    {
        /// <summary>
        /// The constructor schedules Update with interval 1 / 30, about 0.0333. Changing this value
        /// changes both how often cooldowns and slot switches are refreshed and how often the
        /// client input handler is updated.
        /// </summary>
        const float HUD_UPDATE_FREQUENCY = 30f;

        public NetworkQualitySelector NetworkQualitySelector { get; }

        public GUIScoreboardAfterbattleScreenController AfterbattleScoreboardScreen { get; }

        /// <summary>
        /// Stays null until FinishBattle runs in a PVE battle, which creates a victory or defeat
        /// screen each time it is called.
        /// </summary>
        public GUIAfterBattlePVEController GUIAfterBattlePveController { get; private set; }

        /// <summary>
        /// Created only for AVA and GVG battles and null otherwise, so every use outside
        /// hideBattleWindows is null-checked.
        /// </summary>
        public AnnounceWidgetController AnnounceMessage { get; }

        /// <summary>
        /// Created with the experience display off for PVE and on for AVA and GVG; any other battle
        /// type leaves it null.
        /// </summary>
        public ScoreboardWidgetController Scoreboard { get; }

        public GUIIngameSettingsScreenController InGameSettings { get; }

        public PerformanceWidgetController PerfomanceWidgetController { get; }

        public GUIIngameScoreboardScreenController GuiIngameScoreboardScreenController { get; }

        public JoystickController Joystick { get; }

        /// <summary>
        /// Quest entries keyed by ID, upserted by UpdateQuestInfo in arrival order and handed to
        /// the PVE victory screen by FinishBattle.
        /// </summary>
        readonly List<QuestInfo> _quests = new();

        /// <summary>
        /// Switched to InDialog by ShowDialog and back to Normal by onDialogHidden.
        /// </summary>
        enum State
        {
            Normal = 0,
            InDialog = 1,
        }

        State state;

        readonly GUIChangeNetworkQualityController _changeNetworkQuality;
        readonly SelectUnitController _unitSelector;
        readonly GUIWifiController _wifiController;
        readonly MessageWidgetController _messageWidget;
        readonly GUIDeathWidgetController _deathWidget;
        readonly GUIButtonController _settingsButton;
        readonly GUIButtonController _debugButton;
        readonly GUICameraPresetController _cameraPresetController;
        readonly TargetSelectorManager _targetSelectorManager;
        readonly GUISelectJoystickController _joystickSelector;

        IUnitRaycaster unitRaycaster;
        CameraModule2 cameraModule;
        /// <summary>
        /// One entry per JoystickButtonType, holding the time at which that button's slot is due to
        /// switch to a synonym slot; Time.Zero means no switch is pending. It is reallocated by
        /// ChangePlayerUnit.
        /// </summary>
        Time[] _abilitySlotReplaceTime;
        IPVEUserInputHandler _pveUserInput;
        /// <summary>
        /// Exists only in PVE battles; ShowDialog logs an error instead of showing anything when it
        /// is null.
        /// </summary>
        readonly PVEDialogsModule _pveDialogs;

        IUserInputHandler _userInputHandler;
        readonly BattleType _battleType;
        ClientInputHandler _clientInputHandler;
        IUnit playerUnit;
        /// <summary>
        /// The minimap and the catch-all touch layer exist only in AVA and GVG battles.
        /// </summary>
        MiniMapController2 miniMap2;
        CatchAllTouchesController catchAllTouches;

        /// <summary>
        /// Toggled by the debug button to show or hide the three debug panels together.
        /// </summary>
        bool _isShowDebug;

        IWorldView _world;
        IAbilitySet _abilitySet;
        IUntrustedWorldCtl _worldCtl;

        Vector2 deathWidgetStartDragPosition;

        void IMiniMapController2Listener.OnCameraShouldSet(Vector3 worldPos, bool animated)
        {
            // An animated move passes 0.3 to MoveToPosition, and a snap passes 0.
            cameraModule.MoveToPosition(worldPos, animated ? 0.3f : 0);
        }

        void IMiniMapController2Listener.OnCameraShouldMove(Vector3 worldPos)
        {
            cameraModule.FollowPosition(worldPos);
        }

        /// <summary>
        /// Converts a pixel drag into world units with the ratio projection width / screen width,
        /// then moves the camera target the opposite way so the map follows the finger. Example:
        /// width 20, screen 1000 px and a drag of (50, 0) give a delta of (1, 0), so the target
        /// moves by -1 on X. Screen Y maps to world Z.
        /// </summary>
        void IDeathWidgetControllerTouchListener.OnDragUpdated(Vector2 deltaScreenPos)
        {
            var deltaWorldPos =
                cameraModule.CameraProjection.Width / Screen.width *
                deltaScreenPos;
            cameraModule.MoveToPosition(cameraModule.TargetPosition - new Vector3(deltaWorldPos.x, 0, deltaWorldPos.y));
        }

        /// <summary>
        /// Write-only fan-out to the wifi indicator and the performance widget; both are created in
        /// the constructor.
        /// </summary>
        public INetworkStatDataProvider NetworkStatDataProvider
        {
            set
            {
                if (_wifiController != null)
                    _wifiController.NetworkStatDataProvider = value;
                if (PerfomanceWidgetController != null)
                    PerfomanceWidgetController.NetworkStatDataProvider = value;
            }
        }

        /// <summary>
        /// Write-only fan-out; the null checks cover widgets that exist only for some battle types.
        /// </summary>
        public PlayerDataSet PlayerDataSet
        {
            set
            {
                if (AnnounceMessage != null)
                    AnnounceMessage.PlayerHeroSet = value;
                if (AfterbattleScoreboardScreen != null)
                    AfterbattleScoreboardScreen.PlayerHeroSet = value;
                if (GuiIngameScoreboardScreenController != null)
                    GuiIngameScoreboardScreenController.PlayerHeroSet = value;
                if (miniMap2 != null)
                    miniMap2.PlayerDataSet = value;
            }
        }

        /// <summary>
        /// Write-only fan-out of the statistics summary to every scoreboard and the minimap that
        /// exist for this battle type.
        /// </summary>
        public StatisticsSummary Statistics
        {
            set
            {
                if (GuiIngameScoreboardScreenController != null)
                    GuiIngameScoreboardScreenController.Summary = value;
                if (AfterbattleScoreboardScreen != null)
                    AfterbattleScoreboardScreen.Summary = value;
                if (Scoreboard != null)
                    Scoreboard.Summary = value;
                if (miniMap2 != null)
                    miniMap2.Summary = value;
            }
        }

        /// <summary>
        /// Creates every controller and wires their events to handlers in this class. PVE adds
        /// dialogs and a scoreboard without experience. AVA and GVG add the experience scoreboard,
        /// announcements, both scoreboard screens, the minimap and the catch-all touch layer. For
        /// other types those fields stay null.
        /// </summary>
        public HUDModule(
            PlayerRole clientRole,
            BattleType battleType,
            CameraModule2 cameraModule,
            Camera uiCamera,
            IUnitRaycaster unitRaycaster,
            IUnitAnchorProvider unitAnchorProvider,
            GameObjectsPool uiPool)
        {
            _battleType = battleType;

            Director.Instance.Scheduler.ScheduleUpdate(Update, 1f / HUD_UPDATE_FREQUENCY);

            _targetSelectorManager = new TargetSelectorManager(unitAnchorProvider, uiPool);

            Joystick = new JoystickController(cameraModule.Camera, uiCamera);
            Joystick.AttackEvent += OnJoystickAttackEvent;
            Joystick.MoveEvent += OnJoystickMoveEvent;
            Joystick.AbilityButtonEvent += OnJoystickAbilityButtonEvent;
            Joystick.ScreenTapEvent += OnScreenTap;

            _debugButton = new GUIButtonController(WindowType.DebugButton);
            _debugButton.ClickActionDelegate += OnClickDebugButton;

            _settingsButton = new GUIButtonController(WindowType.SettingsButton);
            _settingsButton.ClickActionDelegate += OnClickShowInGameSettings;

            _deathWidget = new GUIDeathWidgetController(WindowType.DeathWidget, this);

            // The config flags are read once here; later changes reach the settings screen only
            // through its own DisableDebugUIDelegate.
            var uiData = new Dictionary<string, object>
            {
                { "IsDebugGuiDisabled", Director.Instance.GameConfig.IsDisableDebugInterface.Get() },
                { "IsDevelopersMode", Director.Instance.GameConfig.DevelopersBuild.Get() }
            };
            InGameSettings = new GUIIngameSettingsScreenController(battleType, new UIData(uiData), WindowType.GUI_4_2_ingamesettings_screen);
            InGameSettings.DisableDebugUIDelegate += OnClickDisableDebugGUI;
            InGameSettings.CheatEnterDelegate += OnCheatEntered;

            _cameraPresetController = new GUICameraPresetController(null, WindowType.CameraPresetWidget);

            _unitSelector =
                new SelectUnitController(null, WindowType.SelectUnitWidget);
            _unitSelector.UnitSelectedEvent += OnUnitSelected;

            _messageWidget = new MessageWidgetController(null, WindowType.MessageWidget);

            _joystickSelector = new GUISelectJoystickController(null, WindowType.SelectJoystickWidget);

            _changeNetworkQuality = new GUIChangeNetworkQualityController(null, WindowType.NetworkQualityWidget);
            // The selector wraps the network quality widget, so debug-panel visibility and the
            // quality settings share one controller.
            NetworkQualitySelector = new NetworkQualitySelector(_changeNetworkQuality);
            NetworkQualitySelector.InitDefaultParams();

            PerfomanceWidgetController = new PerformanceWidgetController(null, WindowType.PerformanceWidget, Director.Instance.GameConfig.DevelopersBuild.Get());

            _wifiController = new GUIWifiController(null, WindowType.WifiSignal);

            if (battleType == BattleType.PVE)
            {
                _pveDialogs = new PVEDialogsModule();
                _pveDialogs.OnDialogHidden += onDialogHidden;

                Scoreboard = new ScoreboardWidgetController(null, WindowType.ScoreBoardWidget, isActiveExpirience: false);
            }

            if (battleType == BattleType.AVA || battleType == BattleType.GVG)
            {
                Scoreboard = new ScoreboardWidgetController(null, WindowType.ScoreBoardWidget, isActiveExpirience: true);
                Scoreboard.OpenScoreboardEvent += OnOpenScoreBoardClicked;

                AnnounceMessage = new AnnounceWidgetController(WindowType.AnnounceWidget, battleType == BattleType.AVA);
                // Inside this branch the type is AVA or GVG, so the second argument is true
                // exactly for AVA.
                GuiIngameScoreboardScreenController = new GUIIngameScoreboardScreenController(WindowType.GUI_4_4_scoreboard, battleType == BattleType.AVA || battleType == BattleType.PVE);
                AfterbattleScoreboardScreen = new GUIScoreboardAfterbattleScreenController(battleType == BattleType.AVA);

                miniMap2 = new MiniMapController2(clientRole, uiPool, this);
                // Pings made on the minimap go to onMiniMapPing, which forwards them to the world
                // controller while connected.
                miniMap2.OnPing = onMiniMapPing;

                catchAllTouches = new CatchAllTouchesController();
                // Touches that no other UI element handles re-centre the camera on the player
                // through hudToPlayer.
                catchAllTouches.OnUnhandledTouch.AddListener(onUnhandledTouch);
            }


            this.cameraModule = cameraModule;
            this.unitRaycaster = unitRaycaster;

            _clientInputHandler = new ClientInputHandler();
            state = State.Normal;
        }

        /// <summary>
        /// Saves the flag in the game config. Enabling shows the debug button and performance
        /// widget at Blocker priority. Disabling hides those two and also the three panels the
        /// debug button may have opened, so none of them stay on screen.
        /// </summary>
        private void OnClickDisableDebugGUI(bool isDisable)
        {
            Director.Instance.GameConfig.SetIsDisableDebugInterface(isDisable);
            if (isDisable == false)
            {
                WindowsPool.Instance.ShowWindow(_debugButton, UISystem.Constants.WindowsPriority.Blocker);
                WindowsPool.Instance.ShowWindow(PerfomanceWidgetController, UISystem.Constants.WindowsPriority.Blocker);
            }
            else
            {
                WindowsPool.Instance.HideWindow(_cameraPresetController);
                WindowsPool.Instance.HideWindow(_joystickSelector);
                WindowsPool.Instance.HideWindow(_changeNetworkQuality);
                WindowsPool.Instance.HideWindow(_debugButton);
                WindowsPool.Instance.HideWindow(PerfomanceWidgetController);
            }
        }

        void OnClickShowInGameSettings()
        {
            WindowsPool.Instance.ShowWindow(InGameSettings, UISystem.Constants.WindowsPriority.High);
        }

        /// <summary>
        /// Flips _isShowDebug and shows or hides the camera preset, joystick selector and network
        /// quality panels as one group.
        /// </summary>
        void OnClickDebugButton()
        {
            _isShowDebug = !_isShowDebug;
            if (_isShowDebug)
            {
                WindowsPool.Instance.ShowWindow(_cameraPresetController, UISystem.Constants.WindowsPriority.Blocker);
                WindowsPool.Instance.ShowWindow(_joystickSelector, UISystem.Constants.WindowsPriority.Blocker);
                WindowsPool.Instance.ShowWindow(_changeNetworkQuality, UISystem.Constants.WindowsPriority.Blocker);
            }
            else
            {
                WindowsPool.Instance.HideWindow(_cameraPresetController);
                WindowsPool.Instance.HideWindow(_joystickSelector);
                WindowsPool.Instance.HideWindow(_changeNetworkQuality);
            }
        }


        /// <summary>
        /// Shows the gameplay windows for the start of a battle. The joystick and catch-all layer
        /// use Low priority. The debug button and performance widget appear only in a developers
        /// build with the debug interface enabled, but performance measuring starts in every case
        /// and is stopped in FinishBattle.
        /// </summary>
        public void OnBattleEnter()
        {
            WindowsPool.Instance.ShowWindow(Joystick, UISystem.Constants.WindowsPriority.Low);
            WindowsPool.Instance.ShowWindow(_unitSelector);
            WindowsPool.Instance.ShowWindow(_messageWidget);
            WindowsPool.Instance.ShowWindow(Scoreboard);

            if (miniMap2 != null)
                WindowsPool.Instance.ShowWindow(miniMap2);
            if (catchAllTouches != null)
                WindowsPool.Instance.ShowWindow(catchAllTouches, UISystem.Constants.WindowsPriority.Low);

            WindowsPool.Instance.ShowWindow(_settingsButton);
            if (_wifiController != null)
                WindowsPool.Instance.ShowWindow(_wifiController);
            if (!Director.Instance.GameConfig.IsDisableDebugInterface.Get() && Director.Instance.GameConfig.DevelopersBuild.Get())
            {
                WindowsPool.Instance.ShowWindow(_debugButton);
                WindowsPool.Instance.ShowWindow(PerfomanceWidgetController);
            }
            PerfomanceWidgetController.StartMeasure();
        }

        /// <summary>
        /// Hides every battle window, removes the event subscriptions added in the constructor and
        /// unschedules Update, so no more scheduled ticks reach this instance.
        /// </summary>
        public void Destroy()
        {
            hideBattleWindows();

            if (Scoreboard != null)
                Scoreboard.OpenScoreboardEvent -= OnOpenScoreBoardClicked;

            InGameSettings.DisableDebugUIDelegate -= OnClickDisableDebugGUI;
            InGameSettings.CheatEnterDelegate -= OnCheatEntered;
            _debugButton.ClickActionDelegate -= OnClickDebugButton;
            _settingsButton.ClickActionDelegate -= OnClickShowInGameSettings;

            Joystick.AttackEvent -= OnJoystickAttackEvent;
            Joystick.MoveEvent -= OnJoystickMoveEvent;
            Joystick.AbilityButtonEvent -= OnJoystickAbilityButtonEvent;

            _targetSelectorManager.OnBattleExit();
            Director.Instance.Scheduler.Unschedule(Update);
        }

        /// <summary>
        /// Must run before ChangePlayerUnit and before any ability set is assigned, because those
        /// paths and Update read _world. Every widget that draws world state receives the same
        /// world view here.
        /// </summary>
        public void ConnectToBattle(IUntrustedWorldCtl worldCtl)
        {
            _worldCtl = worldCtl;
            _world = worldCtl.World;

            Joystick.World = this._world;
            _deathWidget.World = this._world;

            _unitSelector.World = this._world;
            if (miniMap2 != null)
                miniMap2.ConnectToBattle(worldCtl.World);

            if (AfterbattleScoreboardScreen != null)
                AfterbattleScoreboardScreen.World = this._world;
            if (GuiIngameScoreboardScreenController != null)
                GuiIngameScoreboardScreenController.World = this._world;
            if (AnnounceMessage != null)
                AnnounceMessage.World = this._world;
            if (Scoreboard != null)
                Scoreboard.World = this._world;
            if (_pveDialogs != null)
                _pveDialogs.Descriptions = this._world.Descriptions;

            // The handler is attached before its autoattack events are subscribed, and
            // DisconnectFromBattle undoes both in the reverse order.
            this._clientInputHandler.Attach(worldCtl);
            this._clientInputHandler.EnableAutoattack += OnAutoattackValueChanged;
            this._clientInputHandler.StartAutoattackingEvent += StartAutoattack;

            WindowsPool.Instance.HideLoadingIndicator();
        }

        /// <summary>
        /// Mirrors ConnectToBattle by clearing the world from every widget and detaching the client
        /// input handler. It also drops the player unit, ability set and both input handlers so
        /// later events find nothing to act on.
        /// </summary>
        public void DisconnectFromBattle()
        {
            _world = null;
            playerUnit = null;
            Joystick.World = null;
            _deathWidget.World = null;

            _unitSelector.World = null;
            if (miniMap2 != null)
                miniMap2.DisconnectFromBattle();

            if (AfterbattleScoreboardScreen != null)
                AfterbattleScoreboardScreen.World = null;
            if (GuiIngameScoreboardScreenController != null)
                GuiIngameScoreboardScreenController.World = null;
            if (AnnounceMessage != null)
                AnnounceMessage.World = null;
            if (Scoreboard != null)
                Scoreboard.World = null;

            this._clientInputHandler.EnableAutoattack -= OnAutoattackValueChanged;
            this._clientInputHandler.StartAutoattackingEvent -= StartAutoattack;

            this._clientInputHandler.Detach();
            this._worldCtl = null;

            // A null ability set skips the slot refresh in the setter and makes Update skip both
            // slot loops, which would otherwise read the cleared _world.
            this.AbilitySet = null;
            this._userInputHandler = null;
            this._pveUserInput = null;
        }

        public IAbilitySet AbilitySet
        {
            set
            {
                if (value != null)
                {
                    // Refreshes every button from ATTACK to SPECIAL on assignment. RefreshSlot
                    // writes into _abilitySlotReplaceTime, so ChangePlayerUnit allocates that
                    // array before assigning.
                    for (JoystickButtonType actionType = JoystickButtonType.ATTACK; actionType <= JoystickButtonType.SPECIAL; ++actionType)
                        RefreshSlot(value, actionType);
                }

                _abilitySet = value;
            }
        }

        public void UpdateControlledUnitSet(List<ID<IEntity>> unitSet)
        {
            _unitSelector.UpdateControlledUnitSet(unitSet);
        }

        /// <summary>
        /// The previous handler is unhooked and reset before the swap so it stops reporting target
        /// changes to this HUD. The new one gets this HUD as its target listener and the current
        /// autoattack setting. Passing null leaves no handler, and joystick input then reaches only
        /// the client input handler.
        /// </summary>
        public void UpdateUserInputHandler(IUserInputHandler handler)
        {
            if (_userInputHandler != null)
            {
                _userInputHandler.SetTargetListener(null);
                _userInputHandler.Reset();
            }

            _userInputHandler = handler;

            if (_userInputHandler != null)
            {
                _userInputHandler.SetTargetListener(this);
                _userInputHandler.EnableAutoattack(Director.Instance.GameConfig.UseAutoattack.Get());
            }
        }

        /// <summary>
        /// A null unit gives ID&lt;IEntity&gt;.Invalid, a null ability set and a joystick refreshed
        /// with null parameters; the alive and death handling below is then skipped. In AVA and GVG
        /// the announce widget reads _world.ServerTime, so the world must already be connected.
        /// </summary>
        public void ChangePlayerUnit(IUnit playerUnit)
        {
            this.playerUnit = playerUnit;
            const int slotCount = (int)JoystickButtonType._COUNT;
            // The replace-time array is rebuilt on every unit change, so pending slot switches
            // from the previous unit are dropped. Update indexes it by JoystickButtonType, so the
            // enum values from ATTACK to SPECIAL must stay below this count.
            _abilitySlotReplaceTime = new Time[slotCount];

            Shared.ID<IEntity> controlledUnitID = playerUnit == null ? ID<IEntity>.Invalid : playerUnit.Id;

            // The settings screen is told that the controlled input changed before the new ability
            // set is applied.
            InGameSettings.OnUserInputChanged();
            // Assigned only after the replace-time array above exists, because the setter's
            // RefreshSlot calls write into it.
            AbilitySet = playerUnit?.AbilitySet;

            _deathWidget.ControlledUnitID = controlledUnitID;

            if (AnnounceMessage != null)
                AnnounceMessage.UpdateCurrentPlayerUnit(playerUnit, _world.ServerTime);
            if (GuiIngameScoreboardScreenController != null)
                GuiIngameScoreboardScreenController.ControlledUnitID = controlledUnitID;
            if (AfterbattleScoreboardScreen != null)
                AfterbattleScoreboardScreen.ControlledUnitID = controlledUnitID;

            Joystick.RefreshParamSet(playerUnit?.UnitParams);

            // Applies the new unit's current life state right away, so switching to a dead unit
            // opens the death widget and switching to a living one hides it.
            if (playerUnit != null)
            {
                if (playerUnit.IsAlive)
                {
                    OnControlledUnitAlive();
                }
                else
                {
                    OnControlledUnitDeath();
                }
            }

            _clientInputHandler.ControledUnitChanged(playerUnit);

            _targetSelectorManager.CasterID = controlledUnitID;

            if (_pveDialogs != null && playerUnit != null)
            {
                _pveDialogs.ControlledUnitDescriptionId = playerUnit.DescriptionId;
            }

            if (Scoreboard != null && playerUnit != null)
            {
                Scoreboard.UpdateCurrentUserRole(playerUnit.Role);
            }

            if (_unitSelector != null && playerUnit != null)
            {
                _unitSelector.UpdateCurrentUnitId(playerUnit.Id);
            }

            if (miniMap2 != null)
                miniMap2.ChangePlayerUnit(playerUnit);
        }

        /// <summary>
        /// Pushes the class type to the unit selector, the scoreboard and the minimap. If the unit
        /// is the controlled one, its life state is applied again, so the death widget and joystick
        /// follow updates to that unit.
        /// </summary>
        public void RefreshClassType(
            IUnit unit,
            IUnitClassTypeComponent component)
        {
            _unitSelector.RefreshUnitClassType(unit.Id, component.ClassType);

            if (GuiIngameScoreboardScreenController != null)
                GuiIngameScoreboardScreenController.RefreshUnitClassType(unit.Id, component.ClassType);

            if (miniMap2 != null)
                miniMap2.RefreshClassType(unit, component);

            if (playerUnit != null && unit.Id == playerUnit.Id)
            {
                if (!unit.IsAlive)
                {
                    OnControlledUnitDeath();
                }
                else
                {
                    OnControlledUnitAlive();
                }
            }
        }

        /// <summary>
        /// Linear search by ID. An existing entry is replaced in place, so order is kept, and a new
        /// ID is appended. Example: with quests [A, B], an update for B replaces index 1 and an
        /// update for C makes [A, B, C].
        /// </summary>
        public void UpdateQuestInfo(QuestInfo questInfo)
        {
            for (var i = 0; i < _quests.Count; i++)
            {
                if (_quests[i].ID == questInfo.ID)
                {
                    _quests[i] = questInfo;
                    return;
                }
            }

            _quests.Add(questInfo);
        }

        /// <summary>
        /// Clears joystick input and any visible target selector, shows the death widget whose drag
        /// moves the camera, and calls MoveToPlayer with 0.
        /// </summary>
        void OnControlledUnitDeath()
        {
            ResetJoystick();
            _targetSelectorManager.HideTargetSelector();
            WindowsPool.Instance.ShowWindow(_deathWidget);

            cameraModule.MoveToPlayer(0);
        }

        /// <summary>
        /// Clears input and the target selector, hides the death widget and re-centres the camera
        /// unless the minimap is being used.
        /// </summary>
        void OnControlledUnitAlive()
        {
            ResetJoystick();
            _targetSelectorManager.HideTargetSelector();
            WindowsPool.Instance.HideWindow(_deathWidget);
            hudToPlayer();
        }

        void ResetJoystick()
        {
            Joystick.ResetJoystick();
        }

        void OnOpenScoreBoardClicked()
        {
            WindowsPool.Instance.ShowWindow(GuiIngameScoreboardScreenController);
        }

        /// <summary>
        /// First pass: each pending slot switch whose time is earlier than _world.TickStart is
        /// cleared and its slot refreshed, and that refresh may record a new pending time. Example:
        /// a stored 12.0 with TickStart 12.1 is cleared and refreshed. Second pass: the remaining
        /// cooldown and the global cooldown of every valid slot are sent to its joystick button.
        /// Client input is updated on every tick, even without an ability set.
        /// </summary>
        public void Update()
        {
            if (_abilitySet != null)
            {
                for (JoystickButtonType actionType = JoystickButtonType.ATTACK; actionType <= JoystickButtonType.SPECIAL; ++actionType)
                {
                    var replaceSlotTime = _abilitySlotReplaceTime[(int)actionType];
                    if (replaceSlotTime != Time.Zero && replaceSlotTime < _world.TickStart)
                    {
                        _abilitySlotReplaceTime[(int)actionType] = Time.Zero;
                        RefreshSlot(_abilitySet, actionType);
                    }
                }

                IAbilitySlotInfo slotInfo = null;
                for (JoystickButtonType secondAction = JoystickButtonType.ATTACK; secondAction <= JoystickButtonType.SPECIAL; ++secondAction)
                {
                    var slotIndex = -1;
                    // Maps the button to an ability slot type and index; buttons without a slot
                    // return Invalid and are skipped.
                    AbilitySlotType slotType = Untrusted.GetSlot(secondAction, out slotIndex);
                    if (slotType == AbilitySlotType.Invalid)
                        continue;

                    slotInfo = _abilitySet.GetSlotInfo(slotType, slotIndex);
                    if (slotInfo != null)
                    {
                        float cd;

                        // The remaining cooldown is Readiness minus server time in seconds.
                        // Example: readiness 15.5 and server time 14.0 give 1.5; once readiness
                        // has passed, the value is negative.
                        var deltaTime = slotInfo.Readiness - _world.ServerTime;
                        cd = (float)deltaTime.Seconds;

                        Joystick.SetButtonCooldown(secondAction, cd, (float)slotInfo.GlobalCooldown.Seconds);
                    }
                }
            }

            _clientInputHandler.Update();
        }

        /// <summary>
        /// Puts the slot's current ability on its joystick button, then records when that slot will
        /// switch to a synonym slot so Update can refresh the button again at that time.
        /// </summary>
        void RefreshSlot(IAbilitySet abilityset, JoystickButtonType actionType)
        {
            // NONE and anything beyond SPECIAL have no ability slot.
            if (actionType <= JoystickButtonType.NONE || actionType > JoystickButtonType.SPECIAL)
                return;

            var slotIndex = -1;
            AbilitySlotType slotType = Untrusted.GetSlot(actionType, out slotIndex);

            if (slotType == AbilitySlotType.Invalid)
                return;

            var abltyInfo = abilityset.GetSlotInfo(slotType, slotIndex);
            // Without a target selector the button uses normal mode and prefab id 0.
            bool userMiniJoystickMode = false;
            ushort prefabId = 0;
            if (abltyInfo.TargetSelector != null)
            {
                userMiniJoystickMode = abltyInfo.TargetSelector.UIData.UseMiniJoystick;
                prefabId = abltyInfo.TargetSelector.UIData.JoystickIconPrefabId;
            }

            Joystick.ChangeAbility(actionType, userMiniJoystickMode, prefabId, abltyInfo.AbilityId);

            var replaceTime = new Time();
            var synonimSlot = abilityset.GetSynonimSlot(slotType, slotIndex, out replaceTime);
            // A switch is recorded only if the synonym index differs, the switch time is still
            // ahead of server time and it is not already stored. Example: slot 0 with synonym 1,
            // replace time 20 and server time 18 stores 20; Update refreshes the slot once
            // TickStart passes 20.
            if (synonimSlot != slotIndex && _world.ServerTime < replaceTime && _abilitySlotReplaceTime[(int)actionType] != replaceTime)
            {
                _abilitySlotReplaceTime[(int)actionType] = replaceTime;
            }
        }

        /// <summary>
        /// Maps the stick's x and y to the ground plane, rotates that vector by the full camera
        /// transform into world space, then keeps only X and Z, normalized. Example: stick (0, 1)
        /// with the camera turned 90 degrees about Y gives roughly world +X. Power is forwarded
        /// unchanged to both input handlers.
        /// </summary>
        void OnJoystickMoveEvent(Vector2 direction, float power)
        {
            Vector3 moveDir = new Vector3(direction.x, 0, direction.y);
            moveDir = cameraModule.Camera.transform.TransformDirection(moveDir);
            // Any move re-centres the camera on the player unless the minimap is being used.
            hudToPlayer();

            var realDirection = new Geom2d.Vector(moveDir.x, moveDir.z).Normalized();

            _clientInputHandler.Move(realDirection, power);
            if (_userInputHandler != null)
                _userInputHandler.Move(realDirection, power);
        }

        void OnJoystickAbilityButtonEvent(JoystickButtonEventArgs arg)
        {
            var direction = new Vector3(arg.Direction.x, 0, arg.Direction.y);
            // Unlike movement, only the camera's yaw is used here, so the aim direction stays
            // level whatever the camera pitch.
            var rotation = Quaternion.Euler(0, cameraModule.Camera.transform.rotation.eulerAngles.y, 0);
            direction = rotation * direction;

            // ChangedCanCancel is downgraded to Changed before it is forwarded, so the
            // handlers never see the cancellable variant. The final check below relies on this
            // mapping to keep the selector visible while the stick is being dragged.
            var joystickEvent = arg.Event == JoystickButtonEventArgs.EventType.ChangedCanCancel
                ? JoystickButtonEventArgs.EventType.Changed
                : arg.Event;

            // Rebuilt with the rotated ground-plane direction, so both handlers receive
            // world-space aim and never the raw stick vector.
            arg = new JoystickButtonEventArgs(joystickEvent, arg.ButtonType, new Geom2d.Vector(direction.x, direction.z), arg.Power);
            hudToPlayer();
            _clientInputHandler.AbilityAction(arg);
            if (_userInputHandler != null)
            {
                // CastSend is passed as the callback the handler can call when it sends a cast.
                var result = _userInputHandler.AbilityAction(arg, CastSend);

                var selector = result.TargetSelector;

                if (selector != null && arg.Event != JoystickButtonEventArgs.EventType.CancelPressed)
                {
                    // With C# precedence this reads as (not ShortTap and not LongTap) or not
                    // WouldUse: drag-type events always show the selector, and taps show it only
                    // when no target would be hit.
                    if (arg.Event != JoystickButtonEventArgs.EventType.ShortTap && arg.Event != JoystickButtonEventArgs.EventType.LongTap || !result.WouldUse)
                        _targetSelectorManager.ShowTargetSelector(selector);

                    if (!result.WouldUse)
                        _messageWidget.ShowMessage(ScriptLocalization.Get("battle/cant_cast_no_targets"), 0.5f);
                }
            }

            // This runs after the branch above, so a selector shown for a tap or release is hidden
            // again in the same call.
            if (arg.Event != JoystickButtonEventArgs.EventType.Changed)
                _targetSelectorManager.HideTargetSelector();
        }

        /// <summary>
        /// Forwards the attack button state to both handlers; a Cancel state hides the target
        /// selector, and otherwise any selector the user input handler returns is shown.
        /// </summary>
        void OnJoystickAttackEvent(DefaultAttackButtonEventArgs arg)
        {
            hudToPlayer();

            _clientInputHandler.AttackAction(arg);

            ITargetSelector selector = null;
            if (_userInputHandler != null)
            {
                var result = _userInputHandler.AttackAction(arg);
                selector = result.TargetSelector;
            }

            if (arg.State == DefaultAttackButtonEventArgs.AttackButtonState.Cancel)
                _targetSelectorManager.HideTargetSelector();
            else if (selector != null)
                _targetSelectorManager.ShowTargetSelector(selector);
        }

        /// <summary>
        /// Raised by the client input handler and passed on to the current user input handler.
        /// </summary>
        private void StartAutoattack(bool value)
        {
            if (_userInputHandler != null)
                _userInputHandler.StartAutoattacking(value);
        }

        public void ProcessTryCastResult(TryCastResult data)
        {
            _clientInputHandler.TryCastResult(data);
        }

        /// <summary>
        /// Gives the selector that was cast with to the manager and then hides it, all in one call.
        /// </summary>
        void CastSend(JoystickButtonType actionType, ITargetSelector selector)
        {
            _targetSelectorManager.ShowTargetSelector(selector);
            _targetSelectorManager.HideTargetSelector();
        }

        /// <summary>
        /// Casts a ray from the tapped pixel through the gameplay camera. Only a hit on a unit sets
        /// a strong target; a tap on empty ground leaves the current strong target unchanged.
        /// </summary>
        void OnScreenTap(Vector2 pixelSpaceScreenPos)
        {
            Ray ray = cameraModule.Camera.ScreenPointToRay(pixelSpaceScreenPos);
            IUnit unit = unitRaycaster.Raycast(ray);

            if (_userInputHandler != null && unit != null)
                _userInputHandler.SetStrongTarget(unit);
        }

        /// <summary>
        /// Target listener callback; a null target removes the strong target decal, and any other
        /// target moves that decal onto it.
        /// </summary>
        public void StrongTargetChanged(IUnit target)
        {
            if (target != null)
                _targetSelectorManager.ShowTargetIndicator(target, DecalType.StrongTargetIndicator);
            else
                _targetSelectorManager.HideTargetIndicator(DecalType.StrongTargetIndicator);
        }

        /// <summary>
        /// Same pattern as StrongTargetChanged, for the decal of the unit being attacked.
        /// </summary>
        public void TargetToAttackChanged(IUnit target)
        {
            if (target != null)
                _targetSelectorManager.ShowTargetIndicator(target, DecalType.TargetIndicator);
            else
                _targetSelectorManager.HideTargetIndicator(DecalType.TargetIndicator);
        }

        /// <summary>
        /// Needed before any dialog closes, because onDialogHidden reports the dialog to this
        /// handler.
        /// </summary>
        public void SetPVEUserInputHandler(IPVEUserInputHandler pveUserInput)
        {
            this._pveUserInput = pveUserInput;
        }

        /// <summary>
        /// Hides gameplay UI before showing the dialog and marks the HUD as InDialog. Outside PVE
        /// there is no dialogs module, so only an error is logged.
        /// </summary>
        public void ShowDialog(PVEDialog dialog)
        {
            if (_pveDialogs != null)
            {
                hideNonDialogUI();
                _pveDialogs.ShowDialog(dialog);
                state = State.InDialog;
            }
            else
            {
                Log.e("No pve dialogs. Are you sure battleType is PVE?");
            }
        }

        /// <summary>
        /// Restores gameplay UI and reports the dialog ID to the PVE input handler. Without that
        /// handler the UI stays hidden and the state stays InDialog.
        /// </summary>
        void onDialogHidden(string dialogID)
        {
            if (_pveUserInput != null)
            {
                restoreNonDialogUI();
                _pveUserInput.CloseDialog(dialogID);
                state = State.Normal;
            }
            else
            {
                Log.e("NO PVE USER INPUT!");
            }
        }

        /// <summary>
        /// The joystick is reset before it is hidden, and the wifi indicator is hidden only if it
        /// exists.
        /// </summary>
        void hideNonDialogUI()
        {
            Joystick.ResetJoystick();
            WindowsPool.Instance.HideWindow(Joystick);
            WindowsPool.Instance.HideWindow(AnnounceMessage);
            WindowsPool.Instance.HideWindow(PerfomanceWidgetController);

            WindowsPool.Instance.HideWindow(_deathWidget);
            WindowsPool.Instance.HideWindow(_messageWidget);
            WindowsPool.Instance.HideWindow(_joystickSelector);
            WindowsPool.Instance.HideWindow(_unitSelector);

            if (_wifiController != null)
                WindowsPool.Instance.HideWindow(_wifiController);
        }

        /// <summary>
        /// Shows the joystick, unit selector, message widget and wifi indicator again, plus the
        /// debug button and performance widget when the debug interface is enabled in the config.
        /// </summary>
        void restoreNonDialogUI()
        {
            WindowsPool.Instance.ShowWindow(Joystick);
            WindowsPool.Instance.ShowWindow(_unitSelector);
            WindowsPool.Instance.ShowWindow(_messageWidget);
            if (_wifiController != null)
                WindowsPool.Instance.ShowWindow(_wifiController);

            if (!Director.Instance.GameConfig.IsDisableDebugInterface.Get())
            {
                WindowsPool.Instance.ShowWindow(_debugButton);
                WindowsPool.Instance.ShowWindow(PerfomanceWidgetController);
            }
        }

        /// <summary>
        /// Raised by the client input handler and forwarded only while a user input handler is set.
        /// </summary>
        void OnAutoattackValueChanged(bool value)
        {
            if (_userInputHandler != null)
                _userInputHandler.EnableAutoattack(value);
        }

        /// <summary>
        /// Only the slot index is sent to the world controller, so this needs a connected battle.
        /// </summary>
        void OnUnitSelected(ID<IEntity> id, int slotId)
        {
            _worldCtl.SelectActiveHero(slotId);
        }

        /// <summary>
        /// Cheat text from the settings screen goes to the world controller unchanged.
        /// </summary>
        void OnCheatEntered(string cheat)
        {
            _worldCtl.PushCheat(cheat);
        }

        /// <summary>
        /// The joystick takes parameters only from the controlled unit, while the minimap receives
        /// them for every unit.
        /// </summary>
        public void RefreshParamSet(IUnit unit, IUnitParamSetComponent component)
        {
            if (playerUnit != null && unit.Id == playerUnit.Id)
            {
                Joystick.RefreshParamSet(component);
            }

            if (miniMap2 != null)
                miniMap2.RefreshParamSet(unit, component);
        }

        /// <summary>
        /// Sends the same time value to every scoreboard that exists for this battle type.
        /// </summary>
        public void SetBattleTime(int time)
        {
            if (Scoreboard != null)
                Scoreboard.SetTime(time);
            if (AfterbattleScoreboardScreen != null)
                AfterbattleScoreboardScreen.SetTime(time);
            if (GuiIngameScoreboardScreenController != null)
                GuiIngameScoreboardScreenController.SetTime(time);
        }

        /// <summary>
        /// Stops performance measuring and hides battle windows before the result screen opens. A
        /// PVE victory screen gets the collected quests, and a defeat screen gets none. Other
        /// battle types show the after-battle scoreboard flagged with the result.
        /// </summary>
        public void FinishBattle(bool winn)
        {
            PerfomanceWidgetController.StopMeasure();
            hideBattleWindows();

            if (_battleType == BattleType.PVE)
            {
                if (winn)
                    GUIAfterBattlePveController = new GUIAfterBattlePVEController(_quests, WindowType.GUI_4_5_victory_screen);
                else
                    GUIAfterBattlePveController = new GUIAfterBattlePVEController(null, WindowType.GUI_4_6_defeat_screen);
                WindowsPool.Instance.ShowWindow(GUIAfterBattlePveController);
            }
            else
            {
                AfterbattleScoreboardScreen.IsVictory = winn;
                WindowsPool.Instance.ShowWindow(AfterbattleScoreboardScreen);
            }
        }

        /// <summary>
        /// Hides every battle window at once, including those that exist only for some battle
        /// types; it is shared by FinishBattle and Destroy.
        /// </summary>
        void hideBattleWindows()
        {
            WindowsPool.Instance.HideWindow(Joystick);
            WindowsPool.Instance.HideWindow(AnnounceMessage);
            WindowsPool.Instance.HideWindow(PerfomanceWidgetController);
            WindowsPool.Instance.HideWindow(_wifiController);
            WindowsPool.Instance.HideWindow(_deathWidget);
            WindowsPool.Instance.HideWindow(_messageWidget);
            WindowsPool.Instance.HideWindow(InGameSettings);
            WindowsPool.Instance.HideWindow(GuiIngameScoreboardScreenController);
            WindowsPool.Instance.HideWindow(Scoreboard);
            WindowsPool.Instance.HideWindow(_joystickSelector);
            WindowsPool.Instance.HideWindow(_unitSelector);
            WindowsPool.Instance.HideWindow(_settingsButton);
            WindowsPool.Instance.HideWindow(_debugButton);
            WindowsPool.Instance.HideWindow(miniMap2);
            WindowsPool.Instance.HideWindow(catchAllTouches);
        }

        /// <summary>
        /// Unit add, remove and position updates affect only the minimap, so they do nothing in
        /// battles without one.
        /// </summary>
        public void AddUnit(IUnit unit)
        {
            if (miniMap2 != null)
                miniMap2.AddUnit(unit);
        }

        public void RemoveUnit(ID<IEntity> id)
        {
            if (miniMap2 != null)
                miniMap2.RemoveUnit(id);
        }

        public void RefreshUnitPosition(IUnit unit)
        {
            if (miniMap2 != null)
                miniMap2.RefreshPosition(unit);
        }

        /// <summary>
        /// Pings are dropped while no battle is connected.
        /// </summary>
        void onMiniMapPing(PingNotification ping)
        {
            if (_worldCtl != null)
                _worldCtl.PushPing(ping);
        }

        /// <summary>
        /// Each ping blueprint overload forwards to the minimap's matching overload and does
        /// nothing without a minimap.
        /// </summary>
        public void ExecuteBlueprint(TowerPing towerPing)
        {
            if (miniMap2 != null)
                miniMap2.ExecuteBlueprint(towerPing);
        }

        public void ExecuteBlueprint(PlayerPing playerPing)
        {
            if (miniMap2 != null)
                miniMap2.ExecuteBlueprint(playerPing);
        }

        public void ExecuteBlueprint(PositionPing positionPing)
        {
            if (miniMap2 != null)
                miniMap2.ExecuteBlueprint(positionPing);
        }

        void onUnhandledTouch(UnityEngine.EventSystems.PointerEventData arg0)
        {
            hudToPlayer();
        }

        /// <summary>
        /// Called for every joystick input and unhandled touch. While the player is using the
        /// minimap the camera is left where it is. Otherwise the camera returns to the player and
        /// the minimap is made small.
        /// </summary>
        void hudToPlayer()
        {
            if (miniMap2 != null)
            {
                if (miniMap2.IsInteracting)
                    return;
            }

            cameraModule.MoveToPlayer();

            if (miniMap2 != null)
                miniMap2.MakeSmall();
        }
    }
}
