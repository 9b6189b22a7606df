/*
 * Drives the life cycle of slot-and-signal algorithms and computes per-team unit visibility each
 * world tick. A FatAlgorithm goes from NewBorn to Setup on Start, from Setup to Alive on its next
 * Tick, and to ReadyToDie on the first of Failed, Cancel or Done. It turns Dead and fires its
 * finish signal only when mSlotsLeftBeforeFinish is zero and no incoming connection remains; that
 * counter is raised for each connected child and lowered by the end handlers and the finish
 * collector. Slot/signal pairs are addressed by their index in mSlotSignalPairs. FogOfWar rebuilds
 * per-team observer lists, then writes a team bitmask into every unit.
 */
using System.Collections;
using System.Collections.Generic;

namespace Shared.Battle
{
  public partial class Trusted : Common
  {
    #region FatAlgorithm
    /// <summary>
    /// Алгоритм готов.
    /// Задачи: 
    ///   - Предоставить контекст для выполнения компонентов.
    /// </summary>
    protected abstract partial class FatAlgorithm : Algorithm, ISSUnitOwner, IDynamicData, IFatAlgorithmContextProvider
    {
      #region CustomSlotSignal

      /// <summary>
      /// Returns the new pair's index, which later serves as its slot id, since OnCustomSSPair
      /// indexes the list by receiver.Id; the first pair gets 0. Nothing in this class removes
      /// entries, so these ids stay stable.
      /// </summary>
      private int AddSlotSignal(SlotSignalInfo info)
      {
        mSlotSignalPairs.Add(info);
        return mSlotSignalPairs.Count - 1;
      }

      /// <summary>
      /// Affects only the pairs present at the call; pairs without an action set are skipped.
      /// </summary>
      protected void SetSlotExternalAlgoConstructor(IAlgorithmConstructor<Action> constructor)
      {
        for (int i = 0; i < mSlotSignalPairs.Count; i++)
        {
          if (mSlotSignalPairs[i].ActionSet != null)
          {
            mSlotSignalPairs[i].ActionSet.SetExternalAlgorithmConstructor(constructor);
          }
        }
      }
      #endregion

      public ID<IFatAlgorithmSData> Id { get { return mId; } }
      public LifeState State
      {
        get { return mLifeState; }
      }
      public bool IsNewBorn
      {
        get { return mLifeState == LifeState.NewBorn; }
      }
      public bool IsAlive
      {
        get { return mLifeState == LifeState.Alive; }
      }
      public bool IsDead
      {
        get { return mLifeState == LifeState.Dead; }
      }
      public bool IsActive
      {
        // Depends on the enum order NewBorn=0 to Alive=2, so ReadyToDie and Dead count as
        // inactive.
        get { return mLifeState >= LifeState.NewBorn && mLifeState <= LifeState.Alive; }
      }

      /// <summary>
      /// Only a NewBorn can start; in any other state false is returned with no effect. If CanStart
      /// refuses, Failed fires the fail signal and ProcessReadyToDie runs at once. The algorithm
      /// must then end Dead inside this call, which needs the counter at zero and no incoming
      /// connections.
      /// </summary>
      public virtual bool Start()
      {
        if (!IsNewBorn)
        {
          return false;
        }
        bool can = CanStart();
        if (!can)
        {
          Failed();
          ProcessReadyToDie();

          DBG.Diagnostics.Assert(IsDead);
        }
        else
        {
          Setup();
        }
        return can;
      }

      /// <summary>
      /// Promotion comes first, so the Tick right after Start already runs Update. A Done or Cancel
      /// raised during Update can then finish the algorithm before Tick returns. A NewBorn that was
      /// never started is left untouched.
      /// </summary>
      public virtual void Tick()
      {
        if (!IsDead)
        {
          TryMakeAlive();

          ProcessAlive();
          ProcessReadyToDie();

        }
      }

      private void ProcessAlive()
      {
        if (mLifeState == LifeState.Alive)
        {
          Update();
        }
      }

      private void ProcessReadyToDie()
      {
        if (mLifeState == LifeState.ReadyToDie)
        {
          DBG.Diagnostics.Assert(mSlotsLeftBeforeFinish >= 0);
          // Until every counted notification has arrived and no incoming connection is left, the
          // algorithm stays ReadyToDie and is retried on each Tick.
          if (mSlotsLeftBeforeFinish <= 0 && !mSlotSignalUnit.HasIncomingConnections())
          {
            // Dead is set before the finish signal fires, so any Done, Cancel, Failed or Tick
            // reached from its handlers does nothing; outgoing links are cut only after delivery.
            mLifeState = LifeState.Dead;
            mSlotSignalPairs[mFinishSlot].Invoke();
            mSlotSignalUnit.DisconnectOutgoings();
          }
        }
      }

      protected virtual bool CanStart()
      {
        return true;
      }

      protected virtual void InitStartTime()
      {
        // Needs the context's World to be set.
        mLifeTimeProvider.SetStart(Context.World.TickStart);
      }

      protected void SetLifeTime(DeltaTime lifeTime)
      {
        mLifeTimeProvider.SetLifeTime(lifeTime);
      }

      protected virtual void Setup()
      {
        TryMakeSetup();
      }

      private void TryMakeSetup()
      {
        if (mLifeState == LifeState.NewBorn)
        {
          mLifeState = LifeState.Setup;
        }
      }

      private void TryMakeAlive()
      {
        if (mLifeState == LifeState.Setup)
        {
          mLifeState = LifeState.Alive;
        }
      }

      #region Signals & Slots
      protected virtual void OnFailCancelDone(bool done) { }

      protected FatAlgorithmContext Context
      {
        get { return mFatAlgorithmContext; }
      }

      protected IFatAlgorithmContextProvider ContextProvider
      {
        get { return this; }
      }

      /// <summary>
      /// Only the first of Failed, Cancel or Done on an active algorithm succeeds, so at most one
      /// end signal is fired; later calls return false.
      /// </summary>
      private bool ReadyToDie()
      {
        if (IsActive)
        {
          mLifeState = LifeState.ReadyToDie;
          return true;
        }
        return false;
      }

      public SlotSignalUnit.Signal FindSignal(string signalName)
      {
        int signal = mSlotSignalUnit.FindSlotSignalID(signalName);
        return mSlotSignalUnit.FindSignal(signal);
      }

      /// <summary>
      /// Each child whose finish signal the collector connects to adds one pending notification, so
      /// this algorithm cannot die before that child finishes. Every pair may then link to the
      /// child's pairs by the child's Id.
      /// </summary>
      public void OnCreateFatChild(FatAlgorithm child)
      {
        mChildren.Add(child);

        if (mSlotSignalPairs[mFinishCollector].Connect(child.mSlotSignalPairs[child.mFinishSlot]))
        {
          mSlotsLeftBeforeFinish++;
        }

        for (int index = 0; index < mSlotSignalPairs.Count; index++)
        {
          mSlotSignalPairs[index].ConnectIfRequired(child.Id, child.mSlotSignalPairs);
        }
      }

      public IEnumerable<FatAlgorithm> FindChildren(ID<IFatAlgorithmSData> id)
      {
        for (int i = 0; i < mChildren.Count; i++)
        {
          FatAlgorithm child = mChildren[i];
          if (child.Id == id)
          {
            yield return child;
          }
        }
      }

      public void Failed()
      {
        if (ReadyToDie())
        {
          mSlotSignalPairs[mFailSlot].Invoke();
        }
      }

      public void Cancel()
      {
        if (ReadyToDie())
        {
          mSlotSignalPairs[mCancelSlot].Invoke();
        }
      }

      public void Done()
      {
        if (ReadyToDie())
        {
          mSlotSignalPairs[mDoneSlot].Invoke();
        }
      }

      /// <summary>
      /// The two competing pairs are destroyed before the done actions run, and then one pending
      /// notification is consumed. OnFail and OnCancel follow the same order for their own outcome.
      /// </summary>
      private void OnDone(SlotSignalUnit.Slot receiver, SlotSignalUnit.Signal sender)
      {
        mSlotSignalPairs[mCancelSlot].Destroy();
        mSlotSignalPairs[mFailSlot].Destroy();

        mSlotSignalPairs[mDoneSlot].InvokeActions(sender);

        mSlotsLeftBeforeFinish--;

        OnFailCancelDone(true);
      }

      private void OnFail(SlotSignalUnit.Slot receiver, SlotSignalUnit.Signal sender)
      {
        mSlotSignalPairs[mDoneSlot].Destroy();
        mSlotSignalPairs[mCancelSlot].Destroy();

        mSlotSignalPairs[mFailSlot].InvokeActions(sender);

        mSlotsLeftBeforeFinish--;

        OnFailCancelDone(false);
      }

      private void OnCancel(SlotSignalUnit.Slot receiver, SlotSignalUnit.Signal sender)
      {
        mSlotSignalPairs[mFailSlot].Destroy();
        mSlotSignalPairs[mDoneSlot].Destroy();

        mSlotSignalPairs[mCancelSlot].InvokeActions(sender);

        mSlotsLeftBeforeFinish--;

        OnFailCancelDone(false);
      }

      private void OnFinish(SlotSignalUnit.Slot receiver, SlotSignalUnit.Signal sender)
      {
        mSlotSignalPairs[mFinishSlot].InvokeActions(sender);
      }

      /// <summary>
      /// Consumes one pending notification and swap-removes the finished child (the sender's
      /// owner's owner), so order isn't kept: [A,B,C] with B finishing becomes [A,C]. If no child
      /// matches, the assert fires after the counter was already lowered.
      /// </summary>
      private void FinishCollector(SlotSignalUnit.Slot receiver, SlotSignalUnit.Signal sender)
      {
        mSlotsLeftBeforeFinish--;

        ISSUnitOwner owner = sender.Owner.Owner;
        int count = mChildren.Count;
        for (int i = 0; i < count; i++)
        {
          if (owner == mChildren[i])
          {
            mChildren[i] = mChildren[count - 1];
            mChildren.RemoveAt(count - 1);
            return;
          }
        }
        DBG.Diagnostics.Assert(false, "Child was not removed");
      }

      /// <summary>
      /// Relies on a slot's Id being its pair's index as returned by AddSlotSignal.
      /// </summary>
      private void OnCustomSSPair(SlotSignalUnit.Slot receiver, SlotSignalUnit.Signal sender)
      {
        mSlotSignalPairs[receiver.Id].InvokeActions(sender);
      }

      #endregion Signals & Slots

      public Time StartTime { get { return mLifeTimeProvider.Start; } }
      public DeltaTime LifeTime { get { return mLifeTimeProvider.LifeTime; } }
      public DeltaTime Age { get { return mLifeTimeProvider.Age; } }
      public virtual bool IsLifeComplete
      {
        get { return mLifeTimeProvider.IsComplete; }
      }
      public Trusted.LifeTimeProvider LifeTimeProvider
      {
        get { return mLifeTimeProvider; }
      }

      public enum LifeState
      {
        NewBorn = 0,
        Setup = 1,
        Alive = 2,
        ReadyToDie = 3,
        Dead = 4,
      }

      #region Test
      // Убирает падения после добавления пар SS в конструктор.
      public IDynamicData Clone()
      {
        return null;
      }

      // Function for testing purposes. Invokes slot with such name if there is any.
      protected void TryInvokeCustomSlot(string signal)
      {
        // Every pair with this name is invoked, in list order.
        foreach (SlotSignalInfo slotInfo in mSlotSignalPairs)
        {
          if (slotInfo.Name == signal)
          {
            slotInfo.Invoke();
          }
        }
      }

      /// <summary>
      /// Logs the algorithm, the caster, the root ability owner and the primal target, then fails
      /// this algorithm. The target's unit class is looked up only for an entity target; otherwise,
      /// or when no unit is found, "not found" is logged.
      /// </summary>
      protected void FailConstruct(string place, IServerWorld world)
      {
        UniversalTarget target = Context.Root().PrimalTarget.Target;
        IUnit unit = null;
        if (target.HasEntity)
        {
          ID<IEntity> entityId = target.TargetAsEntity;
          unit = world.FindUnit(entityId);
        }

        global::Log.e("Katastrofa!!! {0} \"{1}\", CasterId - {2}\nAbility \"{3}\", " +
                   "Primal target [{4}], class - {5}",
                   place, Name, Context.Root().Caster.UnitId, Context.Root().Owner.Name,
                   target, unit != null ? unit.ClassType.Value.ToString() : "not found");

        Failed();
      }

      #endregion Test
    }
    #endregion

    #region Fog of War
    /// <summary>
    /// Заполняет ивиженов, выставляет видимость для каждого юнита.
    /// </summary>
    protected class FogOfWar : IFogOfWar
    {
      /// <summary>
      /// Role.TeamId indexes this table directly, so it must be 0, 1 or 2.
      /// </summary>
      public const int MAX_TEAMS_COUNT = 3;
      public const int MAX_UNITS_IN_TEAM_COUNT = 100;
      
      private readonly TeamData[] mTeams;

      private readonly UnitClassValue mValidClassType = 
        UnitClassValue.UnitMask;

      public FogOfWar()
      {
        mTeams = new TeamData[MAX_TEAMS_COUNT];
        for (int i = 0; i < MAX_TEAMS_COUNT; i++)
        {
          mTeams[i].Units = new List<UnitData>();
          mTeams[i].Units.Capacity = MAX_UNITS_IN_TEAM_COUNT;
        }
      }


      /// <summary>
      /// All observers must be collected before any visibility is computed, so the two passes can't
      /// be merged. The first pass covers units of the class mask, the second every unit in the
      /// world.
      /// </summary>
      public void Tick(IServerWorld world)
      {
        //clear all units in teams
        for (int i = 0; i < MAX_TEAMS_COUNT; i++)
        {
          mTeams[i].Units.Clear();
        }

        //calc all units in teams
        foreach (IUnitImpl u in world.Selector.SelectUnits(mValidClassType, true))
        {
          int teamID = u.Role.TeamId;
          int bushID = -1;
          world.Movement.IsInBush(u.CollisionCacheId, out bushID);
          mTeams[teamID].Units.Add(
            new UnitData() { 
              Position = u.Position, 
              VisibilityRadius = u.VisibilityRadius, 
              BushID = bushID 
            }
          );
        }


        foreach (IUnitImpl u in world.Selector.Units)
        {
          int unitBushID;
          bool unitInBush = world.Movement.IsInBush(u.CollisionCacheId, out unitBushID);
          // Inside a bush a unit is seen only by observers in the same bush; the IgnoreBush class
          // and the VisibleInBush flag let range alone decide.
          if(unitInBush)
          {
            //dummy units in bush can not see another dummy units
            if(u.ClassType.Matches((UnitClassType)UnitClassMask.IgnoreBush, false))
              unitInBush = false;

            if(u.UnitParams.VisibleInBush)
              unitInBush = false;
          }

          uint visibilityState = 0;

          for (int teamId = 0; teamId < MAX_TEAMS_COUNT; ++teamId)
          {
            // Bit t is set when team t sees the unit: a team 1 unit seen by team 0 but not by team
            // 2 gets 0b011 = 3.
            visibilityState |= (
              ComputeVisibility(world, u, unitInBush, unitBushID, mTeams, teamId) ? 1u : 0u
              ) << teamId;
          }

          u.TrustedUnitParams.SetVisibilityState(visibilityState, unitInBush);
        }
      }

      private bool ComputeVisibility(IWorld world, IUnit u, bool unitInBush, int unitBushID, TeamData[] td, int teamId)
      {
        
        bool visible = false;
        // Neutral units are visible to every team, and every unit to its own team, regardless of
        // range.
        if (u.ClassType.Matches(UnitClassType.Neutral, false) || u.Role.TeamId == teamId)
        {
          visible = true;
        }
        else
        {
          TeamData foreignTeam = td[teamId];
          for (int j = 0; j < foreignTeam.Units.Count; ++j)
          {
            UnitData foreignUnit = foreignTeam.Units[j];

            // Distance is measured from the observer's centre to the target's edge: an observer at
            // (0,0) with radius 10 sees a size-3 target at (12,0), since 12 − 3 = 9 < 10.
            float distance = Geom2d.Vector.Distance(foreignUnit.Position, u.Position) - u.Size;
            if (distance < foreignUnit.VisibilityRadius)
            {
              // The first observer that qualifies ends the scan.
              if (unitInBush)
              {
                if (unitBushID == foreignUnit.BushID)
                {
                  visible = true;
                  break;
                }
              }
              else
              {
                visible = true;
                break;
              }
            }
          }
        }

        return visible;
      }

      /// <summary>
      /// Array elements are modified in place through mTeams[i]; a local copy, as in
      /// ComputeVisibility, shares only the list reference.
      /// </summary>
      private struct TeamData
      {
        public List<UnitData> Units;
      }

      private struct UnitData
      {
        public Geom2d.Vector Position;
        public float VisibilityRadius;
        public int BushID;
      }
    }
    #endregion

    #region Fog of War (no distance check for test purposes)
    /// <summary>
    /// Заполняет ивиженов, выставляет видимость для каждого юнита.
    /// </summary>
    protected partial class FogOfWarNoDistanceCheck : IFogOfWar
    {
      private readonly TeamData[] mTeams;

      private readonly UnitClassValue mValidClassType =
        UnitClassValue.UnitMask;

      public FogOfWarNoDistanceCheck()
      {
        mTeams = new TeamData[MAX_TEAMS_COUNT];
        for (int i = 0; i < MAX_TEAMS_COUNT; i++)
        {
          mTeams[i].Units = new List<UnitData>();
          mTeams[i].Units.Capacity = MAX_UNITS_IN_TEAM_COUNT;
        }
      }


      /// <summary>
      /// Runs the same two passes as FogOfWar.Tick, except that observers record only a bush id;
      /// Position and VisibilityRadius keep their zero defaults.
      /// </summary>
      public void Tick(IServerWorld world)
      {
        //clear all units in teams
        for (int i = 0; i < MAX_TEAMS_COUNT; i++)
        {
          mTeams[i].Units.Clear();
        }

        //calc all units in teams
        foreach (IUnitImpl u in world.Selector.SelectUnits(mValidClassType, true))
        {
          int teamID = u.Role.TeamId;
          int bushID = -1;
          world.Movement.IsInBush(u.CollisionCacheId, out bushID);
          mTeams[teamID].Units.Add(
            new UnitData()
            {
              BushID = bushID
            }
          );
        }


        foreach (IUnitImpl u in world.Selector.Units)
        {
          int unitBushID;
          bool unitInBush = world.Movement.IsInBush(u.CollisionCacheId, out unitBushID);
          if(unitInBush)
          {
            //dummy units in bush can not see another dummy units
            if(u.ClassType.Matches((UnitClassType)UnitClassMask.IgnoreBush, false))
              unitInBush = false;

            if(u.UnitParams.VisibleInBush)
              unitInBush = false;

          }

          uint visibilityState = 0;

          for (int teamId = 0; teamId < MAX_TEAMS_COUNT; ++teamId)
          {
            visibilityState |= (
              ComputeVisibility(world, u, unitInBush, unitBushID, mTeams, teamId) ? 1u : 0u
              ) << teamId;
          }

          u.TrustedUnitParams.SetVisibilityState(visibilityState, unitInBush);
        }
      }
    }
    #endregion
  }
}
