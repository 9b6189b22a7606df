/*
 * Keeps a minimap window in step with a battle by drawing a billboard for each tracked unit and
 * turning minimap touches into camera requests and pings. The constructor reads map size and
 * center from the scene; OnWindowWillShow then binds the view and registers shared billboard types
 * once. After ConnectToBattle, units arrive through AddUnit and are updated through the Refresh
 * methods, with world positions mapped into 0..1 minimap space. Each unit's icon depends on its
 * class, its team relative to the client role, and whether it is the controlled unit, so
 * ChangePlayerUnit and hero class changes rebuild billboards. Hero icon types are registered per
 * hero description once the view, PlayerDataSet and world are all present.
 */
using System;
using System.Collections.Generic;
using Client.UI;
using Geom2d;
using Shared;
using Shared.Battle;
using Shared.Battle.Blueprints;
using static Shared.Battle.Common;
using Shared.Battle.Components;
using Shared.Pool;
using UnityEngine;
using UISystem;
using Rect = UnityEngine.Rect;
using Time = UnityEngine.Time;

namespace Client.Visual.Controllers
{
    /// <summary>
    /// Window controller for the minimap: owns the billboards for units, the small/large toggle,
    /// and the translation between world, normalized and view-local coordinates.
    /// </summary>
    public class MiniMapController2 : BaseWindowController
    {
        #region Types
        /// <summary>
        /// Display size of the minimap; Small is the zero value, so a new controller starts in
        /// Small.
        /// </summary>
        public enum State
        {
            Small,
            Large
        }

        /// <summary>
        /// Billboards drawn for one unit on the minimap; heroes with a known description get an
        /// Outline, and every other unit leaves it null, so each method forwards to it only when
        /// present.
        /// </summary>
        private class UnitData
        {
            public PlanarBillboardSet.Billboard Billboard;
            public PlanarBillboardSet.Billboard Outline;
            public Vector2 currentPosition;

            public void Show()
            {
                Billboard.Show();
                if (Outline != null)
                    Outline.Show();
            }

            public void Hide()
            {
                Billboard.Hide();
                if (Outline != null)
                    Outline.Hide();
            }

            public void MoveTo(float x, float y)
            {
                Billboard.MoveTo(x, y);
                if (Outline != null)
                    Outline.MoveTo(x, y);
            }

            public void Destroy()
            {
                Billboard.Destroy();
                if (Outline != null)
                    Outline.Destroy();
            }
        }

        /// <summary>
        /// Pair of billboard types for one hero description: the portrait icon and the colored
        /// frame drawn under it.
        /// </summary>
        private struct HeroBillboardTypes
        {
            public PlanarBillboardSet.BillboardType Icon;
            public PlanarBillboardSet.BillboardType Outline;
        }
        #endregion

        #region Constants
        /// <summary>
        /// Units matching this mask are kept on the minimap; shouldBePresentOnMinimap also requires
        /// that the unit is not the fountain.
        /// </summary>
        private static UnitClassValue CLASS_TYPE_MASK = new UnitClassValue(UnitClassMask.Unit |
                                                                           UnitClassMask.DeadHero);
        #endregion

        #region Attributes
        private State _state;
        /// <summary>
        /// Every assignment raises OnStateChanged, even when the value is unchanged; large() and
        /// small() assign only on a real change.
        /// </summary>
        private State state
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                if (OnStateChanged != null) OnStateChanged(_state);
            }
        }

        public System.Action<State> OnStateChanged;

        private IMiniMapController2Listener listener;

        public System.Action<PingNotification> OnPing;

        private IWorldView world;
        private ID<IEntity> controlledUnitID;

        /// <summary>
        /// Billboards for units currently on the minimap, keyed by entity ID; AddUnit refuses
        /// duplicates, and RemoveUnit destroys a unit's billboards before dropping its entry.
        /// </summary>
        private Dictionary<ID<IEntity>, UnitData> units = new Dictionary<ID<IEntity>, UnitData>();

        /// <summary>
        /// Description IDs found by name in findSpecialUnitIDs; -1 means no description of that
        /// name was found, so no unit compares equal.
        /// </summary>
        private short fountainDescriptionID = -1;
        private short redBaseDescriptionID = -1;
        private short blueBaseDescriptionID = -1;
        private short roshanDescriptionID = -1;

        private GameObjectsPool pool;

        /// <summary>
        /// World extent covered by the minimap and its world center, read from the scene's
        /// ReferencePoint; all three coordinate conversions depend on them.
        /// </summary>
        private Vector2 mapSize;
        private Geom2d.Vector mapCenterPoint;
        private Sprite mapBackgroundImage;

        private MiniMapView2 mapView;

        /// <summary>
        /// False until the view has been bound in OnWindowWillShow.
        /// </summary>
        public bool IsInteracting
        {
            get
            {
                return mapView != null && mapView.Gesture.IsInteracting;
            }
        }

        #region PlanarBillboardSets
        /// <summary>
        /// Set once the shared billboard types have been registered with the view's IconsSet, so
        /// later shows of the window reuse them.
        /// </summary>
        private bool isBillboardSetInitialized;
        private PlanarBillboardSet.BillboardType allyMinionBillboardType;
        private PlanarBillboardSet.BillboardType enemyMinionBillboardType;
        private PlanarBillboardSet.BillboardType neutralMinionBillboardType;
        private PlanarBillboardSet.BillboardType allyTowerBillboardType;
        private PlanarBillboardSet.BillboardType enemyTowerBillboardType;
        private PlanarBillboardSet.BillboardType allyBaseBillboardType;
        private PlanarBillboardSet.BillboardType enemyBaseBillboardType;
        private PlanarBillboardSet.BillboardType allyDeadHeroBillboardType;
        private PlanarBillboardSet.BillboardType enemyDeadHeroBillboardType;
        private PlanarBillboardSet.BillboardType controlledDeadHeroBillboardType;
        private PlanarBillboardSet.BillboardType roshanBillboardType;

        /// <summary>
        /// Hero billboard types cached per hero description ID; each perspective has its own map
        /// because the outline color differs between ally, enemy and controlled heroes.
        /// </summary>
        private Dictionary<short, HeroBillboardTypes> allyHeroBillboardTypes = new Dictionary<short, HeroBillboardTypes>();
        private Dictionary<short, HeroBillboardTypes> enemyHeroBillboardTypes = new Dictionary<short, HeroBillboardTypes>();
        private Dictionary<short, HeroBillboardTypes> controlledHeroBillboardTypes = new Dictionary<short, HeroBillboardTypes>();
        #endregion

        private PlayerDataSet playerDataSet;
        /// <summary>
        /// Setting this also tries to register hero billboard types, which happens only if the view
        /// and world are already present.
        /// </summary>
        public PlayerDataSet PlayerDataSet
        {
            get
            {
                return playerDataSet;
            }
            set
            {
                playerDataSet = value;
                initHeroBillboardSet();
            }
        }

        private BattleTopology.PlayerRole clientRole;
        #endregion

        #region Methods
        /// <summary>
        /// Base window is created with a null first argument and the MiniMap2 window type; map
        /// geometry and the background sprite are loaded here, before any view exists.
        /// </summary>
        public MiniMapController2(BattleTopology.PlayerRole clientRole, GameObjectsPool pool, IMiniMapController2Listener listener)
            : base(null, UISystem.Constants.WindowType.MiniMap2)
        {
            this.clientRole = clientRole;
            this.pool = pool;
            this.listener = listener;
            findMinimapDataInScene();
        }

        #region External
        /// <summary>
        /// Public entry point that shrinks the minimap; does nothing when it is already small.
        /// </summary>
        public void MakeSmall()
        {
            small();
        }
        #endregion

        #region BaseWindowController
        /// <summary>
        /// Binds the view each time the window shows; OnWindowWillHide removes the same listeners,
        /// so showing again does not stack duplicate handlers.
        /// </summary>
        public override void OnWindowWillShow()
        {
            mapView = (MiniMapView2)View;
            mapView.BackgroundImage = mapBackgroundImage;
            mapView.AttackPingButton.onClick.AddListener(onAttackPing);
            mapView.DefensePingButton.onClick.AddListener(onDefensePing);
            mapView.WarningPingButton.onClick.AddListener(onWarningPing);
            mapView.RoshanPingButton.onClick.AddListener(onRoshanPing);

            mapView.Gesture.OnHoldBegan.AddListener(onHoldBegan);
            mapView.Gesture.OnPanBegan.AddListener(onPanBegan);
            mapView.Gesture.OnPanUpdated.AddListener(onPanUpdate);
            mapView.Gesture.OnTap.AddListener(onTap);

            // The client's team is drawn on the left when it is the first team.
            mapView.SetAllyInLeft(clientRole.TeamId == BattleTopology.FIRST_TEAM_ID);

            // Must run after mapView is assigned, because billboard types are registered with
            // mapView.IconsSet.
            initBillboardSet();

            small();
        }

        /// <summary>
        /// Clears every button and gesture listener on the view; the billboard types and unit
        /// entries stay in place.
        /// </summary>
        public override void OnWindowWillHide ()
        {
            base.OnWindowWillHide();

            if (mapView != null)
            {
                mapView.AttackPingButton.onClick.RemoveAllListeners();
                mapView.DefensePingButton.onClick.RemoveAllListeners();
                mapView.WarningPingButton.onClick.RemoveAllListeners();
                mapView.RoshanPingButton.onClick.RemoveAllListeners();

                mapView.Gesture.ClearListeners();
            }
        }
        #endregion

        #region Battle actions
        /// <summary>
        /// Special description IDs must be resolved before units are added, because AddUnit and
        /// fillUnitData compare against them.
        /// </summary>
        public void ConnectToBattle(IWorldView world)
        {
            this.world = world;
            findSpecialUnitIDs(world.Descriptions);
        }

        /// <summary>
        /// Destroys all unit billboards before dropping the world, because fillUnitData and
        /// ChangePlayerUnit read world.
        /// </summary>
        public void DisconnectFromBattle()
        {
            removeAllUnits();
            world = null;
        }

        /// <summary>
        /// Ignores units outside the class mask and the fountain; a unit already tracked is logged
        /// and left unchanged.
        /// </summary>
        public void AddUnit(IUnit unit)
        {
            if (!shouldBePresentOnMinimap(unit))
                return;

            UnitData data;
            if (units.TryGetValue(unit.Id, out data))
            {
                Log.e("Unit {0} already exists", unit.Id);
                return;
            }

            data = new UnitData();
            fillUnitData(unit, data);

            units[unit.Id] = data;
        }

        public void RemoveUnit(ID<IEntity> id)
        {
            UnitData data;
            if (units.TryGetValue(id, out data))
            {
                data.Destroy();
                units.Remove(id);
            }
        }

        /// <summary>
        /// Keys are copied into a pooled list first, because RemoveUnit removes entries from the
        /// dictionary being walked; the list is returned to the pool afterwards.
        /// </summary>
        private void removeAllUnits()
        {
            List<ID<IEntity>> unitIDs = Lists<ID<IEntity>>.Allocate();
            unitIDs.AddRange(units.Keys);

            foreach (var id in unitIDs)
            {
                RemoveUnit(id);
            }

            Lists<ID<IEntity>>.Free(ref unitIDs);
        }

        /// <summary>
        /// Moves a tracked unit's billboards only when the new normalized position differs by more
        /// than half a view pixel on either axis, which avoids tiny moves.
        /// </summary>
        public void RefreshPosition(IUnit unit)
        {
            UnitData data;
            if (units.TryGetValue(unit.Id, out data))
            {
                Vector2 position = worldPositionToNormalizedPosition(unit.Position);

                Vector2 currentPosition = data.Billboard.Position;

                Vector2 dif = position - currentPosition;

                RectTransform rect = (RectTransform)mapView.transform;
                // Example: a view 200 units wide gives a threshold of 0.5 / 200 = 0.0025, so a
                // change of 0.002 on x (and none on y) leaves the billboard where it is.
                if (Math.Abs(dif.x) > (0.5f/rect.sizeDelta.x) || Math.Abs(dif.y) > (0.5f/rect.sizeDelta.y))
                    data.MoveTo(position.x, position.y);
            }
        }

        /// <summary>
        /// A parameter change can alter a unit's visibility, so only Show or Hide is reapplied; the
        /// billboard type is not rebuilt.
        /// </summary>
        public void RefreshParamSet(IUnit unit, IUnitParamSetComponent component)
        {
            UnitData data;
            if (units.TryGetValue(unit.Id, out data))
            {
                bool visible = visibilityForUnit(unit, clientRole);

                if (visible)
                    data.Show();
                else
                    data.Hide();
            }
        }

        /// <summary>
        /// For heroes the billboards are rebuilt, since fillUnitData picks a different type for
        /// dead and living heroes; other units only get their visibility updated.
        /// </summary>
        public void RefreshClassType(IUnit unit, IUnitClassTypeComponent component)
        {
            UnitData data;
            if (units.TryGetValue(unit.Id, out data))
            {
                if (unit.ClassType.Matches(UnitClassType.Hero))
                {
                    // Attempt to fix a misbehaving UnitData instance
                    data.Destroy();
                    fillUnitData(unit, data);
                }
                else
                {
                    bool visible = visibilityForUnit(unit, clientRole);
    
                    if (visible)
                        data.Show();
                    else
                        data.Hide();
                }
            }
        }
        #endregion

        /// <summary>
        /// Stores the new controlled unit and rebuilds every tracked billboard so that the
        /// controlled-hero icons and colors move to it; a null unit is ignored.
        /// </summary>
        public void ChangePlayerUnit(IUnit controlledUnit)
        {
            if (controlledUnit != null)
            {
                controlledUnitID = controlledUnit.Id;

                foreach (var pair in units)
                {
                    // Entries whose unit is no longer found in the world keep their old
                    // billboards.
                    var unit = world.FindUnit(pair.Key);
                    if (unit != null)
                    {
                        pair.Value.Destroy();
                        fillUnitData(unit, pair.Value);
                    }
                }
            }
        }

        /// <summary>
        /// A tower ping always shows the Defence notification at the targeted unit's position;
        /// nothing happens if the target is not found.
        /// </summary>
        public void ExecuteBlueprint(TowerPing towerPing)
        {
            IUnit unit = world.FindUnit(towerPing.Target);
            if (unit != null)
            {
                pingPosition(PingNotification.Defence, unit.Position);
            }
        }

        /// <summary>
        /// Unlike a tower ping, this uses the notification carried by the player ping.
        /// </summary>
        public void ExecuteBlueprint(PlayerPing playerPing)
        {
            IUnit unit = world.FindUnit(playerPing.Target);
            if (unit != null)
            {
                pingPosition(playerPing.Notification, unit.Position);
            }
        }

        public void ExecuteBlueprint(PositionPing positionPing)
        {
            pingPosition(positionPing.Notification, positionPing.Position);
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Picks billboard types for a unit, constructs its billboards, places them and applies
        /// visibility; callers must have destroyed any previous billboards in result first.
        /// </summary>
        private void fillUnitData(IUnit unit, UnitData result)
        {
            // A missing description is only logged here; it matters for living heroes, whose icon
            // lookup needs it.
            UnitDescription description = world.Descriptions.GetUnitDescription(unit.DescriptionId);
            if (description == null)
            {
                Log.e("Description for unit {0} with descriptionID {1} is null", unit.Id, unit.DescriptionId);
            }

            PlanarBillboardSet.BillboardType billboardType;
            PlanarBillboardSet.BillboardType outlineType = null;

            // Order of checks: special description IDs first, then towers, heroes and finally all
            // remaining units treated as minions.
            if (unit.DescriptionId == roshanDescriptionID)
            {
                billboardType = roshanBillboardType;
            }
            else if (unit.DescriptionId == blueBaseDescriptionID ||
                unit.DescriptionId == redBaseDescriptionID )
            {
                if (unit.Role.TeamId == clientRole.TeamId)
                    billboardType = allyBaseBillboardType;
                else
                    billboardType = enemyBaseBillboardType;
            }
            else if (unit.ClassType.Matches(UnitClassType.Tower))
            {
                if (unit.Role.TeamId == clientRole.TeamId)
                    billboardType = allyTowerBillboardType;
                else
                    billboardType = enemyTowerBillboardType;
            }
            else if (unit.ClassType.Matches(UnitClassType.Hero))
            {
                // Dead heroes use the shared dead-hero types with no outline, split into
                // controlled, ally and enemy.
                if (!unit.IsAlive)
                {
                    if (unit.Id == controlledUnitID)
                        billboardType = controlledDeadHeroBillboardType;
                    else if (unit.Role.TeamId == clientRole.TeamId)
                        billboardType = allyDeadHeroBillboardType;
                    else
                        billboardType = enemyDeadHeroBillboardType;
                }
                else if (description == null)
                {
                    billboardType = null;
                }
                else
                {
                    if (unit.Id == controlledUnitID)
                    {
                        // autocreate is false, so a hero whose types were not registered earlier
                        // gets a default pair with a null Icon and falls through to the null check
                        // below.
                        HeroBillboardTypes types = getOrCreateHeroBillboardType(description, controlledHeroBillboardTypes, 
                                                                                Constants.SELECTED_HERO_COLOR, false);
                        billboardType = types.Icon;
                        outlineType = types.Outline;
                    }
                    else if (unit.Role.TeamId == clientRole.TeamId)
                    {
                        HeroBillboardTypes types = getOrCreateHeroBillboardType(description, allyHeroBillboardTypes, 
                                                                                Constants.ALLY_COMMAND_COLOR, false);
                        billboardType = types.Icon;
                        outlineType = types.Outline;
                    }
                    else
                    {
                        HeroBillboardTypes types = getOrCreateHeroBillboardType(description, enemyHeroBillboardTypes, 
                                                                                Constants.ENEMY_COMMAND_COLOR, false);
                        billboardType = types.Icon;
                        outlineType = types.Outline;
                    }
                }
            }
            else
            {
                // Neutral units are matched before the ally test, so the neutral team never counts
                // as ally or enemy.
                if (unit.Role.TeamId == BattleTopology.NEUTRAL_TEAM_ID)
                {
                    billboardType = neutralMinionBillboardType;
                }
                else if (unit.Role.TeamId == clientRole.TeamId)
                    billboardType = allyMinionBillboardType;
                else
                    billboardType = enemyMinionBillboardType;
            }
            // Fallback for a missing description or unregistered hero type: the unit is drawn with
            // the neutral minion type instead of being skipped.
            if (billboardType == null)
            {
                Log.e("FACTORY IS NULL {0} for unit {1} {2}", billboardType, unit.DescriptionId, description != null ? description.Name : null);
                billboardType = neutralMinionBillboardType;
            }

            result.Billboard = billboardType.Construct();
            if (outlineType != null)
                result.Outline = outlineType.Construct();
            else
                result.Outline = null;

            // Placement happens before visibility is applied, so a unit that becomes visible later
            // already sits at its position.
            Vector2 position = worldPositionToNormalizedPosition(unit.Position);
            result.MoveTo(position.x, position.y);

            bool visible = visibilityForUnit(unit, clientRole);
            if (visible)
                result.Show();
            else
                result.Hide();
        }

        /// <summary>
        /// Units not visible to the given role are hidden; a visible hero is shown whether or not
        /// it is alive, so dead heroes keep their dead icon, while other units are shown only while
        /// alive.
        /// </summary>
        private static bool visibilityForUnit(IUnit unit, BattleTopology.PlayerRole controlledUnitRole)
        {
            bool isVisible = unit.UnitParams.IsVisible(controlledUnitRole);
            if (isVisible)
            {
                if (unit.ClassType.Matches(UnitClassType.Hero))
                    return true;

                return unit.IsAlive;
            }
            return false;
        }

        private bool shouldBePresentOnMinimap(IUnit unit)
        {
            return CLASS_TYPE_MASK.Matches(unit.ClassType) 
                && unit.DescriptionId != fountainDescriptionID;
        }

        /// <summary>
        /// Maps a world point to 0..1 minimap space, with the map center at (0.5, 0.5). Example:
        /// size 100x100, center (0, 0), world (25, -50) gives (0.75, 0).
        /// </summary>
        private Vector2 worldPositionToNormalizedPosition(Geom2d.Vector worldPos)
        {
            Geom2d.Vector mapPos = worldPos - mapCenterPoint;
            return new Vector2(0.5f + mapPos.x / mapSize.x, 0.5f + mapPos.y / mapSize.y);
        }

        /// <summary>
        /// Same normalization as above, then scaled into the view's ContentArea rect, so the result
        /// suits anchoredPosition of a child of ContentArea.
        /// </summary>
        private Vector2 worldPositionToMapPosition(Geom2d.Vector worldPos)
        {
            Geom2d.Vector mapPos = worldPos - mapCenterPoint;
            Vector2 normalizedPos = new Vector2(0.5f + mapPos.x / mapSize.x, 0.5f + mapPos.y / mapSize.y);

            return Rect.NormalizedToPoint(mapView.ContentArea.rect, normalizedPos);
        }

        /// <summary>
        /// Inverse of worldPositionToMapPosition: a point in ContentArea becomes 0..1 space and
        /// then world coordinates. Example: normalized (0.25, 0.5) with size 100x100 and center
        /// (10, 0) gives world (-15, 0).
        /// </summary>
        private Geom2d.Vector mapPositionToWorldPosition(Vector2 mapPosition)
        {
            Vector2 normalizedPos = Rect.PointToNormalized(mapView.ContentArea.rect, mapPosition);
            return new Geom2d.Vector((normalizedPos.x - 0.5f) * mapSize.x + mapCenterPoint.x,
                                     (normalizedPos.y - 0.5f) * mapSize.y + mapCenterPoint.y);
        }

        #region Initialization
        /// <summary>
        /// Should be called on battle start/resume
        /// </summary>
        private void findSpecialUnitIDs(Descriptions descriptions)
        {
            // Only the names Fountain, Monster_Roshan, Blue_Base and Red_Base are matched; any
            // other description leaves the IDs unchanged, and null entries are skipped.
            var enumerator =  descriptions.UnitDescriptions.Values.GetEnumerator();

            do
            {
                if (enumerator.Current != null)
                {
                    string name = enumerator.Current.Name;
                    short id = enumerator.Current.DescriptionId;

                    if (name == "Fountain")
                    {
                        fountainDescriptionID = id;
                    }
                    else if (name == "Monster_Roshan")
                    {
                        roshanDescriptionID = id;
                    }
                    else if (name == "Blue_Base")
                    {
                        blueBaseDescriptionID = id;
                    }
                    else if (name == "Red_Base")
                    {
                        redBaseDescriptionID = id;
                    }
                }
            }
            while(enumerator.MoveNext());
        }

        /// <summary>
        /// If the scene has no ReferencePoint, the error is logged and the map size, center and
        /// background image keep their default values.
        /// </summary>
        private void findMinimapDataInScene()
        {
            ReferencePoint referencePoint = UnityEngine.MonoBehaviour.FindObjectOfType<ReferencePoint>();
            if (referencePoint == null)
            {
                Log.e("MiniMapContextProvider.MiniMapContextProvider: cant find ReferencePoint");
                return;
            }
            this.mapSize = new Vector2(referencePoint.MapWidth, referencePoint.MapHeight);
            this.mapCenterPoint = new Geom2d.Vector(referencePoint.MapCenter.x, referencePoint.MapCenter.y);

            mapBackgroundImage = ResourceSystem.Instance.LoadAsset<Sprite>("Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_bg.png");
        }

        /// <summary>
        /// Spawns a pooled ping under ContentArea at the world point's view-local position and lets
        /// it expire three seconds from now.
        /// </summary>
        private void pingPosition(PingNotification pingNotification, Geom2d.Vector worldPos)
        {
            MiniMapPing ping;
            ping = pool.SpawnAndReturnComponent<MiniMapPing>("Assets/_DATA/GUI/controls/gui_minimap/Ping.prefab", false);
            ping.AutoDestroy = true;
            // Passing false keeps the ping's local layout, so anchoredPosition set next is
            // relative to ContentArea.
            ping.transform.SetParent(mapView.ContentArea, false);
            ping.CachedRectTransform.anchoredPosition = worldPositionToMapPosition(worldPos);

            // Moving it to the last sibling draws the ping above the other content-area children.
            ping.CachedRectTransform.SetAsLastSibling();

            ping.Ping(Time.time + 3f, pingNotification);
        }

        #region PlanarBillboardSets Initialization
        /// <summary>
        /// Registers all shared billboard types once with mapView.IconsSet; the IconsSet is
        /// initialized with the minion sprite's texture before any type is registered.
        /// </summary>
        private void initBillboardSet()
        {
            if (!isBillboardSetInitialized)
            {
                Sprite sprite;

                // Minion
                sprite = ResourceSystem.Instance.LoadAsset<Sprite>("Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_minion.png");
                mapView.IconsSet.Init(sprite.texture);

                // Each size is the sprite's texture-rect size divided by the IconsSet's local
                // scale, so after scaling the icon covers the sprite's pixel size.
                allyMinionBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x, 
                                                                                 sprite.textureRect.height / mapView.IconsSet.transform.localScale.y, 
                                                                                 sprite, Constants.ALLY_COMMAND_COLOR, 50);

                enemyMinionBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x, 
                                                                                  sprite.textureRect.height / mapView.IconsSet.transform.localScale.y, 
                                                                                  sprite, Constants.ENEMY_COMMAND_COLOR, 50);

                neutralMinionBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x,
                                                                                    sprite.textureRect.height / mapView.IconsSet.transform.localScale.y,
                                                                                    sprite, Constants.NEUTRAL_COMMAND_COLOR, 20);

                // Tower
                sprite = ResourceSystem.Instance.LoadAsset<Sprite>("Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_tower.png");
                allyTowerBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x,
                                                                                sprite.textureRect.height / mapView.IconsSet.transform.localScale.y, 
                                                                                sprite, Constants.ALLY_COMMAND_COLOR, 2);

                enemyTowerBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x,
                                                                                 sprite.textureRect.height / mapView.IconsSet.transform.localScale.y, 
                                                                                 sprite, Constants.ENEMY_COMMAND_COLOR, 2);

                // Base
                sprite = ResourceSystem.Instance.LoadAsset<Sprite>("Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_nexus.png");
                allyBaseBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x,
                                                                               sprite.textureRect.height / mapView.IconsSet.transform.localScale.y, 
                                                                               sprite, Constants.ALLY_COMMAND_COLOR, 1);

                enemyBaseBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x,
                                                                                sprite.textureRect.height / mapView.IconsSet.transform.localScale.y, 
                                                                                sprite, Constants.ENEMY_COMMAND_COLOR, 1);


                //Dead hero
                sprite = ResourceSystem.Instance.LoadAsset<Sprite>("Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_hero_dead.png");
                allyDeadHeroBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x,
                                                                                   sprite.textureRect.height / mapView.IconsSet.transform.localScale.y, 
                                                                                   sprite, Constants.ALLY_COMMAND_COLOR, 3);

                enemyDeadHeroBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x, 
                                                                                    sprite.textureRect.height / mapView.IconsSet.transform.localScale.y, 
                                                                                    sprite, Constants.ENEMY_COMMAND_COLOR, 3);

                controlledDeadHeroBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x, 
                                                                                         sprite.textureRect.height / mapView.IconsSet.transform.localScale.y, 
                                                                                         sprite, Constants.SELECTED_HERO_COLOR, 3);

                // Roshan
                sprite = ResourceSystem.Instance.LoadAsset<Sprite>("Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_roshan.png");
                // Roshan's billboard uses white, which leaves the sprite's own colors unchanged.
                roshanBillboardType = mapView.IconsSet.RegisterBillboardType(sprite.textureRect.width / mapView.IconsSet.transform.localScale.x,
                                                                             sprite.textureRect.height / mapView.IconsSet.transform.localScale.y, 
                                                                             sprite, Color.white, 1);
                
                // Hero types can be registered only if the player data has already arrived;
                // otherwise the PlayerDataSet setter does it later.
                if (PlayerDataSet != null)
                    initHeroBillboardSet();
                
                isBillboardSetInitialized = true;
            }
        }

        /// <summary>
        /// Needs the view, player data and world together; if world is set only after both of the
        /// others, nothing here runs again and living heroes fall back to the minion icon.
        /// </summary>
        private void initHeroBillboardSet()
        {
            if (mapView != null && PlayerDataSet != null && world != null)
            {
                // The same client team ID is passed both times, and the ally flag chooses whether
                // players on that team or on other teams are filled.
                fillTeamBillboardSet(clientRole.TeamId, allyHeroBillboardTypes, true);
                fillTeamBillboardSet(clientRole.TeamId, enemyHeroBillboardTypes, false);
                initControlledPlayerHeroBillboardSet();
            }
        }

        /// <summary>
        /// For each player role on the chosen side, registers icon and outline types for every hero
        /// that player owns, skipping descriptions already cached.
        /// </summary>
        private void fillTeamBillboardSet(int teamID, Dictionary<short, HeroBillboardTypes> billboardTypes, bool ally)
        {
            foreach (BattleTopology.PlayerRole playerRole in PlayerDataSet.PlayerRoles)
            {
                List<PlayerHero> heroes = PlayerDataSet.GetPlayerRoleHeroes(playerRole).Heroes;
                // Keeps roles whose team equality with teamID matches the ally flag: the client's
                // team when ally is true, every other team otherwise.
                if (ally != (playerRole.TeamId == teamID))
                    continue;

                
                for (int i = 0, count = heroes.Count; i < count; i++)
                {
                    short heroID = heroes[i].HeroId;
                    UnitDescription description = world.Descriptions.GetUnitDescription(heroID);
                    getOrCreateHeroBillboardType(description, billboardTypes, ally ? Constants.ALLY_COMMAND_COLOR : Constants.ENEMY_COMMAND_COLOR, true);
                }
            }
        }

        /// <summary>
        /// The client's own heroes also get types with the controlled-hero color, so whichever of
        /// them becomes the controlled unit can be drawn that way.
        /// </summary>
        private void initControlledPlayerHeroBillboardSet()
        {
            List<PlayerHero> heroes = PlayerDataSet.GetPlayerRoleHeroes(clientRole).Heroes;
            for (int i = 0, count = heroes.Count; i < count; i++)
            {
                short heroID = heroes[i].HeroId;
                UnitDescription description = world.Descriptions.GetUnitDescription(heroID);
                getOrCreateHeroBillboardType(description, controlledHeroBillboardTypes, Constants.SELECTED_HERO_COLOR, true);
            }
        }

        /// <summary>
        /// Returns cached types for a hero description; on a miss with autocreate it registers an
        /// outline and an icon and caches them, and without autocreate it returns a pair whose
        /// fields are null.
        /// </summary>
        private HeroBillboardTypes getOrCreateHeroBillboardType(UnitDescription unitDescription, Dictionary<short, HeroBillboardTypes> cachedBillboardTypes, Color color, bool autocreate)
        {
            HeroBillboardTypes types;

            if (!cachedBillboardTypes.TryGetValue(unitDescription.DescriptionId, out types))
            {
                if (autocreate)
                {
                    Sprite sprite = ResourceSystem.Instance.LoadAsset<Sprite>("Assets/_DATA/GUI/controls/gui_minimap/gui_minimap_hero_normal.png");
                    // The outline is 1.4 times the hero sprite's size, so it stands out around the
                    // 48-unit icon drawn on top of it.
                    float outlineScale = 1.4f;
                    float outlineScaleX = outlineScale * sprite.textureRect.width / mapView.IconsSet.transform.localScale.x;
                    float outlineScaleY = outlineScale * sprite.textureRect.height / mapView.IconsSet.transform.localScale.y;
                    PlanarBillboardSet.BillboardType outlineType = mapView.IconsSet.RegisterBillboardType(outlineScaleX, outlineScaleY, sprite, color, 1);

                    // The portrait comes from the description's 64x64 icon skin data but is drawn
                    // at 48 units, corrected for the IconsSet scale.
                    Sprite icon = ResourceSystem.Instance.LoadAsset<Sprite>(unitDescription.GetSkinData(UnitSkinDataKind.Icon64x64));
                    PlanarBillboardSet.BillboardType iconType = mapView.IconsSet.RegisterBillboardType(48f / mapView.IconsSet.transform.localScale.x,
                                                                                                       48f / mapView.IconsSet.transform.localScale.y,
                                                                                                       icon, Color.white, 1);
                    types.Icon = iconType;
                    types.Outline = outlineType;
                    cachedBillboardTypes[unitDescription.DescriptionId] = types;
                }
            }

            return types;
        }
        #endregion
        #endregion

        #region Size controlling
        /// <summary>
        /// Enlarges only when the minimap is not already large; the state setter then raises
        /// OnStateChanged.
        /// </summary>
        private void large()
        {
            if (state != State.Large)
            {
                mapView.Large(true);
                state = State.Large;
            }
        }

        /// <summary>
        /// Shrinks only when the minimap is not already small, so calling it again is harmless.
        /// </summary>
        private void small()
        {
            if (state != State.Small)
            {
                mapView.Small(true);
                state = State.Small;
                Log.d("SMALL");
            }
        }
        #endregion

        /// <summary>
        /// Ping buttons only report the chosen notification through OnPing; the ping itself appears
        /// when the matching blueprint reaches ExecuteBlueprint.
        /// </summary>
        private void onAttackPing()
        {
            OnPing(PingNotification.Attack);
        }

        private void onDefensePing()
        {
            OnPing(PingNotification.Defence);
        }

        private void onWarningPing()
        {
            OnPing(PingNotification.Warning);
        }

        private void onRoshanPing()
        {
            OnPing(PingNotification.Roshan);
        }

        private void onCatchAllTouches()
        {
            small();
        }

        /// <summary>
        /// A hold sets the camera directly at the held world point, through the same path a tap
        /// uses on the large map.
        /// </summary>
        private void onHoldBegan(Vector2 screenPos, Control.SingleFingerGestureRecognizer recognizer)
        {
            if (listener != null)
            {
                Vector2 mapPosition = mapView.Gesture.ScreenToLocal(screenPos, recognizer.Camera);
                listener.OnCameraShouldSet(mapPositionToWorldPosition(mapPosition), true);
            }
        }

        /// <summary>
        /// Pan start and every pan update both ask the listener to move the camera to the world
        /// point under the finger.
        /// </summary>
        private void onPanBegan(Vector2 screenPos, Control.SingleFingerGestureRecognizer recognizer)
        {
            if (listener != null)
            {
                Vector2 mapPosition = mapView.Gesture.ScreenToLocal(screenPos, recognizer.Camera);
                listener.OnCameraShouldMove(mapPositionToWorldPosition(mapPosition));
            }
        }

        private void onPanUpdate(Vector2 screenPos, Control.SingleFingerGestureRecognizer recognizer)
        {
            if (listener != null)
            {
                Vector2 mapPosition = mapView.Gesture.ScreenToLocal(screenPos, recognizer.Camera);
                listener.OnCameraShouldMove(mapPositionToWorldPosition(mapPosition));
            }
        }

        /// <summary>
        /// The first tap on a small map only enlarges it; once large, a tap sets the camera at the
        /// tapped world point.
        /// </summary>
        private void onTap(Vector2 screenPos, Control.SingleFingerGestureRecognizer recognizer)
        {
            Log.d("TAP {0}", state);
            switch (state)
            {
                case State.Small:
                {
                    large();
                    break;
                }
                case State.Large:
                {
                    if (listener != null)
                    {
                        Vector2 mapPosition = mapView.Gesture.ScreenToLocal(screenPos, recognizer.Camera);
                        listener.OnCameraShouldSet(mapPositionToWorldPosition(mapPosition), true);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Last Roshan frag counts pushed to the view for each side; they start at zero, so zero
        /// counts are never pushed.
        /// </summary>
        private int rightTeamRoshan = 0;
        private int leftTeamRoshan = 0;

        /// <summary>
        /// The second team is shown on the right and the first team on the left, and each side's
        /// count reaches the view only when it changes.
        /// </summary>
        public StatisticsSummary Summary
        {
            set
            {

                SummaryTeamStatisticsInfo rightTeamInfo = value.GetSummaryTeam(BattleTopology.SECOND_TEAM_ID);
                if (rightTeamRoshan != rightTeamInfo.FragsRoshan)
                {
                    mapView.SetRoshanBonusRight(rightTeamInfo.FragsRoshan);
                    rightTeamRoshan = rightTeamInfo.FragsRoshan;
                }

                SummaryTeamStatisticsInfo leftTeamInfo = value.GetSummaryTeam(BattleTopology.FIRST_TEAM_ID);
                if (leftTeamRoshan != leftTeamInfo.FragsRoshan)
                {
                    mapView.SetRoshanBonusLeft(leftTeamInfo.FragsRoshan);
                    leftTeamRoshan = leftTeamInfo.FragsRoshan;
                }
            }
        }
        #endregion
    }
}
