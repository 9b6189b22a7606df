/*
 * Defines the abstract base for a client battle connection. It holds a transport state that may
 * only move forward through the enum order, and it exposes five events whose add and remove
 * accessors lock the instance. Subclasses implement connecting, loading progress, per-frame
 * servicing and teardown, and they raise the events through the protected On* helpers.
 * LoadDescriptions builds a Descriptions set that merges the hero unit descriptions with the unit
 * descriptions from a given path.
 */
using System;
using System.Runtime.CompilerServices;
using Network;
using Network.Client;
using Network.Core;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using Diag = System.Diagnostics;
using Shared.Meta;

namespace Client.Battle
{
    public abstract class BattleNest
    {
        /// <summary>
        /// Signature of the PreparedForBattle event: the battle topology, this client's role, the
        /// mission, the map, the merged unit descriptions, the player data set and the summoners'
        /// power descriptions.
        /// </summary>
        public delegate void PreparedForBattleAction(
                BattleTopology topology,
                BattleTopology.PlayerRole playerRole,
                MissionInfo missionInfo,
                MapData mapData,
                Descriptions descriptions,
                PlayerDataSet heroSet,
                SummonersPowerDescriptions summonersPower);

        /// <summary>
        /// The order of the members matters, because the State setter compares values with &lt;=
        /// and expects them to only increase.
        /// </summary>
        protected enum TransportState
        {
            Constructed,
            Connecting,
            Connected,
            BeforeBattle,
            InBattle,
            AfterBattle,
            Disconnected
        }

        /// <summary>
        /// Starts as Constructed, the first enum member and the default value, and is changed only
        /// through State.
        /// </summary>
        private TransportState mState;

        private PreparedForBattleAction PreparedForBattleEvent;
        private Action<BattleTopology.PlayerRole, int> LoadingProgressRefreshedEvent;
        private Action<IBattle> BattleStartedEvent;
        private Action<BattleResult> BattleFinishedEvent;
        private Action<string, CloseReason> DisconnectedEvent;

        /// <summary>
        /// Setting the current value again does nothing and logs nothing, so repeated assignments
        /// from a polling loop stay silent.
        /// </summary>
        protected BattleNest.TransportState State
        {
            get { return mState; }
            set
            {
                if (mState != value)
                {
                    // Asserts forward-only transitions: Connected to InBattle passes, while
                    // InBattle back to Connecting fails the assert. The new value is still stored
                    // afterwards.
                    DBG.Diagnostics.Assert(mState <= value);
                    Log.d("BattleNetwork: Change state {0} -> {1}", mState, value);
                    mState = value;
                }
            }
        }

        public event BattleNest.PreparedForBattleAction PreparedForBattle
        {
            // Synchronized on an instance accessor locks this object, so subscribers added or
            // removed from different threads do not lose updates to the delegate field.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { 
                this.PreparedForBattleEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.PreparedForBattleEvent -= value;
            }
        }

        public event Action<BattleTopology.PlayerRole, int> LoadingProgressRefreshed
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.LoadingProgressRefreshedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.LoadingProgressRefreshedEvent -= value;
            }
        }

        public event Action<IBattle> BattleStarted
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.BattleStartedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.BattleStartedEvent -= value;
            }
        }

        public event Action<BattleResult> BattleFinished
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.BattleFinishedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.BattleFinishedEvent -= value;
            }
        }

        public event Action<string, CloseReason> Disconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { this.DisconnectedEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.DisconnectedEvent -= value;
            }
        }

        /// <summary>
        /// Each subclass reports the progress for any role, and the progress pushed by
        /// UpdateLoadingProgress is this client's own.
        /// </summary>
        public abstract int GetLoadingProgress(BattleTopology.PlayerRole role);

        public abstract void UpdateLoadingProgress(int progress);

        public abstract INetworkStatDataProvider StatisticsProvider
        {
            get;
        }

        /// <summary>
        /// Returns false and fills error when the connection cannot be started.
        /// </summary>
        public abstract bool Connect(out string error);

        public abstract NetworkQualitySimulationManager CreateQualitySimulationManager();

        public abstract void ReadyForBattle();

        public abstract void Service();

        public abstract void Destroy();

        protected void OnPreparedForBattle(BattleTopology topology, BattleTopology.PlayerRole clientRole, MissionInfo missionInfo,
            MapData mapData, Descriptions descriptions, PlayerDataSet playerHeroSet, SummonersPowerDescriptions summonersPower)
        {
            // Copies the delegate to a local before the null check, so an unsubscribe on another
            // thread between the check and the call cannot leave a null to invoke. Every On*
            // helper below does the same.
            var action = this.PreparedForBattleEvent;
            if (action == null)
                return;
            action(topology, clientRole, missionInfo, mapData, descriptions, playerHeroSet, summonersPower);
        }

        protected void OnLoadingProgressRefreshed(BattleTopology.PlayerRole arg1, int arg2)
        {
            var action = this.LoadingProgressRefreshedEvent;
            if (action == null)
                return;
            action(arg1, arg2);
        }

        protected void OnBattleStarted(IBattle obj)
        {
            var action = this.BattleStartedEvent;
            if (action == null)
                return;
            action(obj);
        }

        protected void OnBattleFinished(BattleResult result)
        {
            var action = this.BattleFinishedEvent;
            if (action == null)
                return;
            action(result);
        }

        protected void OnDisconnected(string obj, CloseReason reason)
        {
            var action = this.DisconnectedEvent;
            if (action == null)
                return;
            action(obj, reason);
        }

        /// <summary>
        /// The result always holds the hero descriptions followed by those read from path, so
        /// battle code can look up heroes and mission units in one set.
        /// </summary>
        protected Descriptions LoadDescriptions(string path)
        {
            Descriptions descr = new Descriptions();

            {
                // The hero blob path is the same literal in both calls, which keeps the load and
                // the registration key in step.
                Descriptions heroDescr = ResourceSystem.LoadUnitsDescriptions("Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes");
                descr.AddDescriptions(
                    "Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes",
                    heroDescr.UnitDescriptions, true);
            }

            // Loaded after the heroes, so these entries are added on top of the hero set in the
            // same Descriptions object.
            Descriptions loadedDescr = ResourceSystem.LoadUnitsDescriptions(path);
            descr.AddDescriptions(path, loadedDescr.UnitDescriptions, true);

            return descr;
        }
    }
}
