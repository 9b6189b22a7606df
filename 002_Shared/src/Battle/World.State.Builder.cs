using System.Collections.Generic;
using System.Linq;
using System;
using Shared.Battle;
using Geom2d;
using System.Collections.ObjectModel;

namespace Shared.Battle
{
  public partial class Trusted
  {
    partial class AiTrusted
    {

      protected partial class WorldStateBuilder
      {
        protected partial class AbilityStateCollector
        {
          ListGrowable<AbilityBuildData> abilityDataPool = new ListGrowable<AbilityBuildData>(100);
          ListGrowable<AbilityBuildData> abilityDataList = new ListGrowable<AbilityBuildData>(100);
          Dictionary<ID<Algorithm>, AbilityBuildData> abilityData = new Dictionary<ID<Algorithm>, AbilityBuildData>();
        }

        #region Serv Data
        ////////////////////////////////////////////////////////////
        // ServData
        private struct UnitInfo
        {
          public readonly int oldIndex;
          public readonly Common.Ai.Unit unit;
          public readonly Common.Ai.StateUnit unitState;

          public UnitInfo(int oldIndex, Common.Ai.Unit unit, Common.Ai.StateUnit unitState)
          {
            this.oldIndex = oldIndex;
            this.unit = unit;
            this.unitState = unitState;
          }
        }

        private class SpawnerController
        {
          private readonly Common.SharedData mSharedData;
          public readonly Common.Ai.Spawner spawner;

          public SpawnerController(UnitSpawner spw, Common.SharedData mSharedData)
          {
            this.mSharedData = mSharedData;
            Common.Ai.Vector2D[] waypoints = null;
            if (spw.Waypoints != null && spw.Waypoints.Count > 0)
            {
              waypoints = new Common.Ai.Vector2D[spw.Waypoints.Count];
              for (int i = 0; i < spw.Waypoints.Count; ++i)
              {
                waypoints[i] = Convert(spw.Waypoints[i]);
              }
            }
            spw.UnitSpawned += OnUnitSpawned;
            spawner = new Common.Ai.Spawner(spw.Id, spw is GlyphSpawner, Convert(spw.Position), waypoints);
            spawner.lastSpawnTime = -1;
            spawner.lastSpawnedUnitTag = null;
          }

          void OnUnitSpawned(IUnitSpawner spw, IUnitImpl unitImpl)
          {
            spawner.lastSpawnTime = mSharedData.mTickTime.Start.MilliSeconds;
            spawner.lastSpawnedUnitTag = unitImpl.Tag;
          }
        }
        #endregion

        Dictionary<string, IAbilityBuilder> abilityBuilders = new Dictionary<string, IAbilityBuilder>();
        Dictionary<string, Common.Ai.UnitDesc> unitDescs = new Dictionary<string, Common.Ai.UnitDesc>();
        Dictionary<string, Common.Ai.GlyphType> glyphTypes = new Dictionary<string, Common.Ai.GlyphType>();

        readonly AbilityStateCollector abilityStateCollector = new AbilityStateCollector();
        readonly Dictionary<ID<SpawnPointData>, SpawnerController> spawnerControllersMap = new Dictionary<ID<SpawnPointData>, SpawnerController>();
        readonly Dictionary<ID<SpawnPointData>, Common.Ai.Spawner> spawnersMap = new Dictionary<ID<SpawnPointData>, Common.Ai.Spawner>();

        readonly List<Common.Ai.EventInterraction> events = new List<Common.Ai.EventInterraction>();
        readonly List<Common.Ai.Glyph> glyphsList = new List<Common.Ai.Glyph>();
        readonly List<bool> glyphsStatesList = new List<bool>();
        readonly List<Common.Ai.IDispatch> dispatches = new List<Common.Ai.IDispatch>();

        public WorldStateBuilder(bool isSharedTransport, MapData mapData, Common.SharedData mSharedData, ServerOnlyData mServerData, Resources aiResources)
        {
          this.isSharedTransport = isSharedTransport;
          this.serverOnlyData = mServerData;

          /////////////////////////////////// 
          // UnitDescs
          unitDescs["Captain"] = Common.Ai.UnitDesc.Captain;
          unitDescs["Mercenary"] = Common.Ai.UnitDesc.Mercenary;
          unitDescs["Demolisher"] = Common.Ai.UnitDesc.Demolisher;
          unitDescs["Gunsmith"] = Common.Ai.UnitDesc.Gunsmith;
          unitDescs["Psycho"] = Common.Ai.UnitDesc.Psycho;
          unitDescs["Teleporter"] = Common.Ai.UnitDesc.Teleporter;
          unitDescs["Avenger"] = Common.Ai.UnitDesc.Avenger;
          unitDescs["Pitcher"] = Common.Ai.UnitDesc.Pitcher;
          //////////// RED
          unitDescs["Red_Melee_Creep"] = Common.Ai.UnitDesc.Red_Melee_Creep;
          unitDescs["Red_Range_Creep"] = Common.Ai.UnitDesc.Red_Range_Creep;
          unitDescs["Red_Heavy_Creep"] = Common.Ai.UnitDesc.Red_Heavy_Creep;
          //////////// BLUE
          unitDescs["Blue_Melee_Creep"] = Common.Ai.UnitDesc.Blue_Melee_Creep;
          unitDescs["Blue_Range_Creep"] = Common.Ai.UnitDesc.Blue_Range_Creep;
          unitDescs["Blue_Heavy_Creep"] = Common.Ai.UnitDesc.Blue_Heavy_Creep;


          /////////////////////////////////// 
          // glyphTypes
          glyphTypes["Glyph_Speed"] = Common.Ai.GlyphType.Speed;
          glyphTypes["Glyph_Regen"] = Common.Ai.GlyphType.Regen;
          glyphTypes["Glyph_Damage"] = Common.Ai.GlyphType.Damage;
          glyphTypes["Glyph_Survival"] = Common.Ai.GlyphType.Survival;
          glyphTypes["Glyph_Haste"] = Common.Ai.GlyphType.Haste;

          ///////////////////////////////////

          abilityBuilders["Demolisher_Default"] = new AbilityDelayedDemage(250, 40, 300);
          abilityBuilders["Demolisher_Default2"] = new AbilityDelayedDemage(250, 63, 600);
          abilityBuilders["Demolisher_Default3"] = new DemolisherDefaultAbility3(600);
          abilityBuilders["Demolisher_1"] = new DemolisherAbility1(500);
          abilityBuilders["Demolisher_2"] = new DemolisherAbility2(500);
          abilityBuilders["Demolisher_3"] = new DemolisherAbility3(500);

          abilityBuilders["Captain_Default"] = new AbilityDelayedDemage(400, 43, 550);
          abilityBuilders["Captain_Default2"] = new AbilityDelayedDemage(600, 54, 650);
          abilityBuilders["Captain_Default3"] = new AbilityCaptainDefault3(650);
          abilityBuilders["Captain_1"] = new AbilityCaptain1(800);
          abilityBuilders["Captain_2"] = new AbilityCaptain2(650);
          abilityBuilders["Captain_3"] = new AbilityCaptain3(250);
          abilityBuilders["Captain_3_1"] = new AbilityCaptain31(500);
          abilityBuilders["Captain_Holotrap"] = new AbilityCaptainHolotrap(0);

          abilityBuilders["Gunsmith_Default"] = new AbilityDelayedBulletDemage(200, 0.012f, 42, 400);
          abilityBuilders["Gunsmith_Default2"] = new AbilityGunsmithDefault2(600);
          abilityBuilders["Gunsmith_Default3"] = new AbilityGunsmithDefault3(800);
          abilityBuilders["Gunsmith_1"] = new AbilityGunsmith1(800);
          abilityBuilders["Gunsmith_2"] = new AbilityGunsmith2(200);
          abilityBuilders["Gunsmith_3"] = new AbilityGunsmith3(600);

          abilityBuilders["Mercenary_Default"] = new AbilityDelayedDemage(400, 40, 600);
          abilityBuilders["Mercenary_Default2"] = new AbilityMercenaryDefault2(600);
          abilityBuilders["Mercenary_Default3"] = new AbilityMercenaryDefault3(800);
          abilityBuilders["Mercenary_Default11"] = new AbilityMercenaryDefault11(800);
          abilityBuilders["Mercenary_1"] = new AbilityMercenary1(1);
          abilityBuilders["Mercenary_2"] = new AbilityMercenary2(600);
          abilityBuilders["Mercenary_3"] = new AbilityMercenary3(1000);

          abilityBuilders["Teleporter_Default"] = new AbilityDelayedBulletDemage(600, 0.035f, 36, 700);
          abilityBuilders["Teleporter_Default2"] = new AbilityDelayedBulletDemage(600, 0.035f, 51, 600);
          abilityBuilders["Teleporter_Default3"] = new AbilityTeleporterDefault3(1000);
          abilityBuilders["Teleporter_1"] = new AbilityTeleporter1(500);
          abilityBuilders["Teleporter_2"] = new AbilityTeleporter2(500);
          abilityBuilders["Teleporter_3"] = new AbilityTeleporter3(500);

          abilityBuilders["Avenger_Default"] = new AbilityAvengerDefault1(300);
          abilityBuilders["Avenger_Default2"] = new AbilityAvengerDefault2(350);
          abilityBuilders["Avenger_Default3"] = new AbilityAvengerDefault3(500);
          abilityBuilders["Avenger_1"] = new AbilityAvenger1(200);
          abilityBuilders["Avenger_2"] = new AbilityAvenger2(200);
          abilityBuilders["Avenger_3"] = new AbilityAvenger3(400);
          abilityBuilders["Avenger_3_1"] = new AbilityAvenger31(400);

          abilityBuilders["Psycho_Default"] = new AbilityPsychoDefault12(200, 39);
          abilityBuilders["Psycho_Default2"] = new AbilityPsychoDefault12(150, 50);
          abilityBuilders["Psycho_Default3"] = new AbilityPsychoDefault3(200);
          abilityBuilders["Psycho_1"] = new AbilityPsycho1(200);
          abilityBuilders["Psycho_2"] = new AbilityPsycho2(300);
          abilityBuilders["Psycho_3"] = new AbilityPsycho3(250);

          abilityBuilders["Pitcher_DefaultR"] = new AbilityDelayedBulletDemage(200, 0.025f, 50, 300);
          abilityBuilders["Pitcher_DefaultR2"] = new AbilityDelayedBulletDemage(200, 0.025f, 60, 300);
          abilityBuilders["Pitcher_DefaultR3"] = new AbilityDelayedBulletDemage(300, 0.025f, 100, 400);

          abilityBuilders["Tower_1"] = new AbilityTowerAttack(190, 0);
          abilityBuilders["Tower_2"] = new AbilityTowerAttack(230, 0);
          abilityBuilders["Base_1"] = new AbilityTowerAttack(270, 0);
          ///////////////////////////////////
          this.aiResources = aiResources;
          this.missionConstants = mapData.MissionConstants;
          unitsInfosList = new List<UnitInfo>[6];
          for (int i = 0; i < 6; i++)
          {
            unitsInfosList[i] = new List<UnitInfo>();
          }

          BattleTopology topology = mSharedData.mBattleTopology;

          teams = new Common.Ai.Team[topology.TeamsCount];
          List<Common.Ai.Spawner>[] spawners = new List<Common.Ai.Spawner>[topology.TeamsCount];

          for (int i = 0; i < topology.TeamsCount; i++)
          {
            spawners[i] = new List<Common.Ai.Spawner>();
          }

          foreach (var spw in mServerData.mSpawners)
          {
            var unitSpawner = spw as UnitSpawner;

            if (unitSpawner == null)
              continue;

            var skawnerController = new SpawnerController(unitSpawner, mSharedData);
            spawnerControllersMap.Add(unitSpawner.Id, skawnerController);
            spawnersMap.Add(unitSpawner.Id, skawnerController.spawner);
            spawners[unitSpawner.TeamId].Add(skawnerController.spawner);
          }

          for (int i = 0; i < topology.TeamsCount; i++)
          {
            teams[i] = new Common.Ai.Team(i, spawners[i].ToArray());
          }

          var rTeams = teams;
          var rUnits = new Common.Ai.Unit[0];
          var rGlyphs = new Common.Ai.Glyph[0];
          var unitsCounts = new int[unitsInfosList.Length + 1];
          var rWorld = new Common.Ai.World(isSharedTransport, rTeams, rGlyphs, rUnits, unitsCounts);

          var stateTeams = new Common.Ai.StateTeem[teams.Length];
          var stateUnits = new Common.Ai.StateUnit[0];
          var stateGlyphs = new bool[0];
          var stateEvents = new Common.Ai.EventInterraction[0];
          var stateDispatches = new Common.Ai.IDispatch[0];
          var rWorldState = new Common.Ai.StateWorld(stateTeams, stateUnits, stateGlyphs, stateDispatches, stateEvents);

          stateData = new AiStateData(rWorld, rWorldState, new Dictionary<ID<IEntity>, int>());
          stateData.state.time = -1;
        }

        public AiStateData GetStateData()
        {
          return stateData;
        }

        public Common.Ai.Actualizer GetActualizer(int lastTime, Common.Ai.World oldWorld, Common.Ai.World world)
        {
          if (lastTime <= 0 || this.lastTime != lastTime)
            return new Common.Ai.Actualizer(null, oldWorld, world);
          else
            return new Common.Ai.Actualizer(indexesMap, oldWorld, world);
        }

        public Common.Ai.Actualizer GetActualizer()
        {
          return new Common.Ai.Actualizer(indexesMap, null, stateData.world);
        }

        public AiStateData Build(IServerWorld iWorld)
        {
          Clear();
          lastTime = stateData.state.time;

          indexesMap = new int[stateData.world.GetUnitsCount()];
          for (int i = 0; i < indexesMap.Length; i++)
          {
            indexesMap[i] = -1;
          }
          
          var totalUnitCount = 0;
          ReadOnlyCollection<IUnitImpl> sourceUnits = iWorld.UnitRepository.All;
          for (int uidIndex = 0; uidIndex < sourceUnits.Count; uidIndex++)
          {
            IUnitImpl unitImpl = sourceUnits[uidIndex];

            var unitClassType = unitImpl.ClassType;

            bool unitAlive = unitClassType.IsAlive;
            bool isHero = unitClassType.Matches(UnitClassType.Hero);
            bool isSummoned = unitClassType.Matches(UnitClassType.Summoned);

            if (!unitAlive && !isHero && !isSummoned)
              continue;

            UnitDescription desc = iWorld.Descriptions.GetUnitDescription(unitImpl.DescriptionId);

            Common.Ai.UnitDesc rUnitDesc;
            if (!unitDescs.TryGetValue(desc.Name, out rUnitDesc))
              rUnitDesc = Common.Ai.UnitDesc.Unnown;

            var rUnitType = ConvertUnitType(unitClassType);

            if (unitClassType.Matches(UnitClassType.Glyph))
            {
              if (unitImpl.Tag.ToLower().Contains("fountain"))
              {
                rUnitType = Common.Ai.UnitType.Tower;
              }
              else
              {
                Common.Ai.GlyphType rGlyphType;
                if (!glyphTypes.TryGetValue(desc.Name, out rGlyphType))
                  rGlyphType = Common.Ai.GlyphType.Other;

                glyphsList.Add(new Common.Ai.Glyph(unitImpl.Id, rGlyphType, Convert(unitImpl.Position)));
                glyphsStatesList.Add(unitImpl.IsAlive);

                continue;
              }
            }

            int rUnitIndex;
            Common.Ai.Unit rUnit;
            Common.Ai.StateUnit rUnitState;

            if (stateData.idMap.TryGetValue(unitImpl.Id, out rUnitIndex))
            {
              rUnit = stateData.world.GetUnit(rUnitIndex);
              rUnitState = stateData.state.GetUnit(rUnitIndex);

              // Update
              FillUnit(rUnit, rUnitState, unitImpl);
            }
            else
            {
              rUnitIndex = -1;

              // Create
              rUnit = BuildUnitAndState(iWorld, unitImpl, rUnitDesc, out rUnitState, rUnitType);
              FillUnit(rUnit, rUnitState, unitImpl);
            }

            unitsInfosList[(int)rUnit.unitType].Add(new UnitInfo(rUnitIndex, rUnit, rUnitState));

            totalUnitCount++;
          }

          var idMap = new Dictionary<ID<IEntity>, int>();

          var totalUnits = new Common.Ai.Unit[totalUnitCount];
          var totalUnitStates = new Common.Ai.StateUnit[totalUnitCount];

          var unitsCounts = new int[unitsInfosList.Length + 1];

          var ii = 0;
          for (int type = 0; type < unitsInfosList.Length; type++)
          {
            unitsCounts[type] = ii;

            for (int i = 0; i < unitsInfosList[type].Count; i++)
            {
              var info = unitsInfosList[type][i];

              totalUnits[ii] = info.unit;
              totalUnitStates[ii] = info.unitState;
              idMap[info.unit.id] = ii;

              if (info.oldIndex >= 0)
                indexesMap[info.oldIndex] = ii;

              ii++;
            }
          }

          unitsCounts[unitsInfosList.Length] = ii;

          for(int i=0;i<totalUnits.Length;i++)
          {
            Common.Ai.Unit unit = totalUnits[i];
            int ownerIndex;
            if (unit.ownerId.IsValid && idMap.TryGetValue(unit.ownerId, out ownerIndex))
            {
              unit.ownerIndex = ownerIndex;
            }
          }


          for (int i = 0; i < teams.Length; i++)
          {
            teams[i].hasPlayers = false;
          }

          foreach (var sum in iWorld.StatSummary.EnumHeroesSummary())
          {
            // skip if no connected player
            if (!iWorld.ClientDB.IsConnected(sum.Role))
              continue;

            var heroImpl = iWorld.ClientDB.GetPlayerRoleControlledHeroSet(sum.Role).CurrentHero;

            int unitIndex;
            if (heroImpl != null && idMap.TryGetValue(heroImpl.Id, out unitIndex))
            {
              var player = new Shared.Battle.Common.Ai.Player(sum.Role.PlayerIdInTeam, unitIndex);
              totalUnits[unitIndex].player = player;
              totalUnits[unitIndex].team.hasPlayers = true;
            }
          }

          var changeHPEvents = iWorld.EventManager.Events<Events.ChangeHPEvent>();
          foreach (var evt in changeHPEvents)
          {
            if (evt == null)
              continue;

            int affectorIndex;
            if (!idMap.TryGetValue(evt.AffectorId, out affectorIndex))
              affectorIndex = -1;

            int targetIndex;
            if (!idMap.TryGetValue(evt.TargetId, out targetIndex))
              targetIndex = -1;

            events.Add(new Common.Ai.EventInterraction(affectorIndex, targetIndex, evt.ChangeHP));
          }

          var applyStatusEvents = iWorld.EventManager.Events<Events.ApplyStatusEvent>();
          foreach (var evt in applyStatusEvents)
          {
            if (evt == null)
              continue;

            int affectorIndex;
            if (!idMap.TryGetValue(evt.AffectorId, out affectorIndex))
              affectorIndex = -1;

            int targetIndex;
            if (!idMap.TryGetValue(evt.TargetId, out targetIndex))
              targetIndex = -1;

            events.Add(new Common.Ai.EventInterraction(affectorIndex, targetIndex, 0));
          }

          var rWorld = new Common.Ai.World(isSharedTransport, teams, glyphsList.ToArray(), totalUnits, unitsCounts);

          var teamsState = new Common.Ai.StateTeem[teams.Length];
          foreach (var sum in iWorld.StatSummary.EnumTeamsSummary())
          {
            teamsState[sum.TeamId].progress = sum.TeamProgress;
          }

          var rEvents = events.ToArray();
          var rWorldState = new Common.Ai.StateWorld(teamsState, totalUnitStates, glyphsStatesList.ToArray(), dispatches.ToArray(), rEvents);
          rWorldState.time = iWorld.TickStart.MilliSeconds;

          stateData = new AiStateData(rWorld, rWorldState, idMap);
          return stateData;
        }

        private static Common.Ai.UnitType ConvertUnitType(UnitClassValue classType)
        {
          if (classType.Matches(UnitClassType.Hero))
            return Common.Ai.UnitType.Hero;

          if (classType.Matches(UnitClassType.Minion))
            return Common.Ai.UnitType.Creep;

          if (classType.Matches(UnitClassType.Tower))
            return Common.Ai.UnitType.Tower;

          if (classType.Matches(UnitClassType.Neutral))
            return Common.Ai.UnitType.Neutral;

          if (classType.Matches(UnitClassType.Summoned))
            return Common.Ai.UnitType.Summoned;

          return Common.Ai.UnitType.Other;
        }

        #region
        private void Clear()
        {
          events.Clear();

          for (int type = 0; type < unitsInfosList.Length; type++)
          {
            unitsInfosList[type].Clear();
          }

          glyphsList.Clear();
          glyphsStatesList.Clear();
          dispatches.Clear();
        }





        private readonly Dictionary<int, Common.Ai.IAbilityDescription> abilities = new Dictionary<int, Common.Ai.IAbilityDescription>();

        private Common.Ai.IAbilityDescription GetAbilityDescription(IServerWorld iWorld, Common.IIAbilitySlotItemInfo slotItem, IUnitImpl unitImpl, Common.Ai.UnitType unitType)
        {
          int abilityId = slotItem.AbilityId;
          Common.Ai.IAbilityDescription rAbility;
          if (!abilities.TryGetValue(abilityId, out rAbility))
          {
            string tag = StaticDataFactory.Instance.GetAbilityName(abilityId);

            Common.Ai.AbilityType rAbilityType = Common.Ai.AbilityType.ToTarget;
            float rAttackRange = 0;
            Common.Ai.TargetSelectorHumanInput rTargetSelector = null;

            var targetSelctor = slotItem.TargetSelector;

            if (targetSelctor != null && targetSelctor.UnitData != null)
            {
              if (slotItem.TargetSelector.UnitData.Side == Common.UnitSide.Self)
                rAbilityType = Common.Ai.AbilityType.ToSelf;

              rAttackRange = slotItem.TargetSelector.GeomData.AttackRange;

              var ts = slotItem.TargetSelector.UnitData;
              rTargetSelector = new Common.Ai.TargetSelectorHumanInput(ts.Range, ts.Priorities.ToArray(), missionConstants.DistancePriorityWeightTable, missionConstants.HealthPriorityWeightTable);
            }
            else
            {
              rTargetSelector = new Common.Ai.TargetSelectorHumanInput(0, null, missionConstants.DistancePriorityWeightTable, missionConstants.HealthPriorityWeightTable);

              if (unitType == Common.Ai.UnitType.Hero)
              {
                UnitDescription unitDesc = iWorld.Descriptions.GetUnitDescription(unitImpl.DescriptionId);
                DBG.Diagnostics.Assert(false, "Wrong ability: unit " + unitDesc.Name + ", ability = " + tag + ", empty target selector!");
              }
            }

            IAbilityBuilder rAbilityBuilder;
            abilityBuilders.TryGetValue(tag, out rAbilityBuilder);

            int cooldown = slotItem.Cooldown.MilliSeconds;

            rAbility = new SimpleAbilityDescription(tag, rAttackRange, cooldown, rTargetSelector, rAbilityBuilder, rAbilityType);

            abilities[abilityId] = rAbility;
          }

          return rAbility;
        }

        /// <summary>
        /// A unit met for the first time: its AI description with one slot per active ability
        /// slot (the stages, their reset timeouts and the global cooldown), its team, spawner,
        /// summoner and the map for its size, and a state of its own that FillUnit fills.
        /// </summary>
        private Common.Ai.Unit BuildUnitAndState(IServerWorld iWorld, IUnitImpl unitImpl, Common.Ai.UnitDesc unitDesc, out Common.Ai.StateUnit unitState, Common.Ai.UnitType unitType)
        {
          Common.Ai.Spawner spawner = null;
          if (unitImpl.Spawner != null)
            spawnersMap.TryGetValue(unitImpl.Spawner.Id, out spawner);

          ID<IEntity> ownerId = unitImpl.TrustedSpawnerController != null ? unitImpl.TrustedSpawnerController.SpawnOwnerId : ID<IEntity>.Invalid;

          var summonersPowerSlot = unitImpl.AbilitySet.GetSlotInfo(Common.AbilitySlotType.SummonersPower, 0);
          Common.Ai.IAbilityDescription summonersPower = null;
          if (summonersPowerSlot != null && summonersPowerSlot.ItemsCount > 0)
            summonersPower = GetAbilityDescription(iWorld, summonersPowerSlot.GetItem(0), unitImpl, unitType);

          var unit = new Common.Ai.Unit(unitImpl.Tag, teams[unitImpl.Role.TeamId], spawner, aiResources.GetMap(unitImpl.Size), unitImpl, ownerId, unitDesc, unitType, summonersPower);

          for (int i = 0; i < unit.activeSlots.Length; i++)
          {
            var slotInfo = unitImpl.AbilitySet.GetSlotInfo(Common.AbilitySlotType.Active, i);
            var stages = new Common.Ai.IAbilityDescription[slotInfo.ItemsCount];
            var resetCooldown = new int[slotInfo.ItemsCount];
            for (int stage = 0; stage < stages.Length; stage++)
            {
              var item = slotInfo.GetItem(stage);
              stages[stage] = GetAbilityDescription(iWorld, item, unitImpl, unitType);
              resetCooldown[stage] = item.ActiveTimeout.MilliSeconds;
            }
            unit.activeSlots[i] = new Common.Ai.AbilitySlot(i, stages, resetCooldown, slotInfo.GlobalCooldown.MilliSeconds);
          }

          unitState = new Common.Ai.StateUnit(unit.activeSlots.Length);
          return unit;
        }

        private void FillUnit(Common.Ai.Unit unit, Common.Ai.StateUnit unitState, IUnitImpl unitImpl)
        {
          unit.states = new Common.Ai.UnitStates(unitImpl);
          unit.player = null;

          //////////// SLOTS 
          for (int i = 0; i < unit.activeSlots.Length; i++)
          {
            Time cdTime;
            var synonimSlot = unitImpl.AbilitySet.GetSynonimSlot(Common.AbilitySlotType.Active, i, out cdTime);
            unitState.SetSlotSynonim(i, synonimSlot, cdTime.MilliSeconds);

            var slotItemInfo = unitImpl.AbilitySet.GetSlotInfo(Common.AbilitySlotType.Active, i);
            unitState.SetSlot(i, new Common.Ai.StateSlot(slotItemInfo.ActiveItemId, slotItemInfo.Readiness.MilliSeconds));
          }

          ////////////
          unitState.Position = Convert(unitImpl.Position);
          unitState.Helth = unitImpl.Health;
          unitState.Speed = unitImpl.Speed * timeScale;
          IUnitParams uParams = unitImpl.UnitParams;
          unitState.BusyToTime = GetBusyTime(uParams);
          unitState.NoMoveTime = uParams.SelfMoveReadiness.MilliSeconds;
          var summonerPowerSlot = unitImpl.AbilitySet.GetSlotInfo(Common.AbilitySlotType.SummonersPower, 0);
          unitState.SummonersPowerReadiness = summonerPowerSlot != null ? summonerPowerSlot.Readiness.MilliSeconds : 0;
          unitState.Visibility = 0;
          for (int i = 0; i < teams.Length; ++i)
          {
            Common.Ai.Team team = teams[i];
            if (uParams.IsVisible(new BattleTopology.PlayerRole(i, 0)))
              unitState.Visibility |= team.id;
          }
          unitState.Untargetable = uParams.Untargetable;
        }

        private static int GetBusyTime(IUnitParams uParams)
        {
          int time = Math.Min(uParams.NoAttackTillTime.MilliSeconds, uParams.NoCastTillTime.MilliSeconds);
          time = Math.Min(uParams.SelfMoveReadiness.MilliSeconds, time);
          return Math.Max(uParams.CastingTillTime.MilliSeconds, time);
        }
        #endregion

        #region Convert
        public static Common.Ai.Vector2D Convert(Vector v)
        {
          return new Common.Ai.Vector2D(v.x, v.y);
        }
        #endregion
      }
    }
  }
}
