/*
 * Runs one battle on the server side. The constructor builds shared data and the trusted logic,
 * pairs them with a remote untrusted logic, and hands the trusted world to the base class through
 * SetWorld. Each ISupportProfile method runs one phase of a tick on the trusted or untrusted side.
 * It then takes the profiler measure filed under a fixed string and forwards its last call time to
 * the global profiler through OnProfiled. Tick times the whole base tick and logs a warning with
 * the profiler's top call times when the tick is slow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Geom2d;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected partial class SyncServer : AnyBattle, ISupportProfile
		{
			/// <summary>
			/// Order matters here: the presenter stub must exist before TrustedLogic, because it is
			/// passed in as the proxy. SetWorld can only run once TrustedLogic has created its
			/// World. InitProfiler comes last, so no phase method can be reached before every
			/// measure name is registered.
			/// </summary>
			public SyncServer(BattleScript battleScript, ITrustedSideTransport transport, MapData mapData,
				Descriptions descriptions, IEnumerable<AiTemplateDescData> templateDescriptions,
				PlayerDataSet playersData, SummonersPowerDescriptions summonersPower, IGlobalProfiler globalProfiler)
			{
				mMonitor = BattleMonitor.Manager.AssumeServerRole();
				mGlobalProfiler = globalProfiler;
				mLogicInfoPresenter = new SynServerLogicInfoPresenterStub();
				// If the stub does not implement ILogicInfoPresenterProxy, the `as` cast yields
				// null, and that null is passed to TrustedLogic as it is.
				var proxy = mLogicInfoPresenter as ILogicInfoPresenterProxy;

				// The monitor's log sink is attached only when the monitor is valid and actually
				// has a sink; otherwise nothing is routed to it.
				if(mMonitor.IsValid && mMonitor.LogSink != null)
				{
					Log.AddConsumer(mMonitor.LogSink, true);
					Log.i("Start battle monitoring using {0}", mMonitor);
				}
				
				// This one SharedData instance is also handed to TrustedLogic, so the tick id and
				// tick time read later by OnTick and LogicTime are the ones the logic advances.
				mSharedData = new SharedData(battleScript.Topology, mapData, new SizelessCommandSet().Init(new IDSourceImpl<ICommand>()));
				mTrustedLogicImpl = new TrustedLogic(mSharedData, battleScript, transport, mapData, descriptions, mMonitor, templateDescriptions, playersData, summonersPower, proxy);
				// The concrete TrustedLogic is kept separately for ResourceRequirements and
				// BattleStatistics, while the phase methods go through mTrustedLogic.
				mTrustedLogic = mTrustedLogicImpl;
				mUntrustedLogic = new UntrustedLogicRemote();
				SetWorld(mTrustedLogic.World);
				InitProfiler();
			}

			/// <summary>
			/// Every phase method follows the same pattern: run the step, fetch the measure by the
			/// exact string registered in InitProfiler, and report its last call time, so renaming
			/// a string on only one side breaks the pairing.
			/// </summary>
			void ISupportProfile.Trusted_ProcessBattleScript()
			{
				mTrustedLogic.ProcessBattleScript();
				var measure = mProfiler.Measure("mTrustedLogic.ProcessBattleScript");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Untrusted_SyncFromServer()
			{
				mUntrustedLogic.SyncFromServer();
				var measure = mProfiler.Measure("mUntrustedLogic.SyncFromServer");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Trusted_ProcessAbilities()
			{
				mTrustedLogic.ProcessAbilities();
				var measure = mProfiler.Measure("mTrustedLogic.ProcessAbilities");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Trusted_CollectCommands()
			{
				mTrustedLogic.CollectCommands();
				var measure = mProfiler.Measure("mTrustedLogic.CollectCommands");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Untrusted_ProcessStrategies()
			{
				mUntrustedLogic.ProcessStrategies();
				var measure = mProfiler.Measure("mUntrustedLogic.ProcessStrategies");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Trusted_ProcessStrategies()
			{
				mTrustedLogic.ProcessStrategies();
				var measure = mProfiler.Measure("mTrustedLogic.ProcessStrategies");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Untrusted_SendCommands()
			{
				mUntrustedLogic.SendCommands();
				var measure = mProfiler.Measure("mUntrustedLogic.SendCommands");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Trusted_ProcessCommands()
			{
				mTrustedLogic.ProcessCommands();
				var measure = mProfiler.Measure("mTrustedLogic.ProcessCommands");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Global_RefreshEntities()
			{
				RefreshEntities();
				var measure = mProfiler.Measure("RefreshEntities");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Untrusted_DestroyEntities()
			{
				mUntrustedLogic.DestroyEntities();
				var measure = mProfiler.Measure("mUntrustedLogic.DestroyEntities");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Trusted_DestroyEntities()
			{
				mTrustedLogic.DestroyEntities();
				var measure = mProfiler.Measure("mTrustedLogic.DestroyEntities");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Trusted_PostProcessBattleScript()
			{
				mTrustedLogic.PostProcessBattleScript();
				var measure = mProfiler.Measure("mTrustedLogic.PostProcessBattleScript");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Trusted_ProcessStatistics()
			{
				mTrustedLogic.ProcessStatistics();
				var measure = mProfiler.Measure("mTrustedLogic.ProcessStatistics");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			/// <summary>
			/// The presenter's tick data is sent inside this phase, so its cost falls under the
			/// SendSyncWorld measure.
			/// </summary>
			void ISupportProfile.Trusted_SendSyncWorld()
			{
				mTrustedLogic.SendSyncWorld();
				SendLogicPresenterData();
				var measure = mProfiler.Measure("mTrustedLogic.SendSyncWorld");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Trusted_ResetEvents()
			{
				mTrustedLogic.ResetEvents();
				var measure = mProfiler.Measure("mTrustedLogic.ResetEvents");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Untrusted_NotifyEnvironment()
			{
				mUntrustedLogic.NotifyEnvironment();
				var measure = mProfiler.Measure("mUntrustedLogic.NotifyEnvironment");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			void ISupportProfile.Trusted_ProcessCheats()
			{
				mTrustedLogic.ProcessCheats();
				var measure = mProfiler.Measure("mTrustedLogic.ProcessCheats");
				OnProfiled(measure.Name, measure.LastCallTimeMs);
			}

			/// <summary>
			/// BeginProfile and EndProfile only bracket the profiler; the phase methods above are
			/// expected to run between them.
			/// </summary>
			void ISupportProfile.BeginProfile()
			{
				mProfiler.BeginProfile();
			}

			void ISupportProfile.EndProfile()
			{
				mProfiler.EndProfile();
			}

			private void SendLogicPresenterData()
			{
				mLogicInfoPresenter.SendTickData();
			}

			/// <summary>
			/// The 17 names registered here match, one for one, the strings the phase methods pass
			/// to Measure and the name Tick prints on a slow tick.
			/// </summary>
			private void InitProfiler()
			{
				mProfiler = new Profiler();
				mProfiler.RegisterCallTime("mTrustedLogic.ProcessBattleScript", 50);
				mProfiler.RegisterCallTime("mUntrustedLogic.SyncFromServer", 50);
				mProfiler.RegisterCallTime("mUntrustedLogic.ProcessStrategies", 50);
				mProfiler.RegisterCallTime("mTrustedLogic.ProcessStrategies", 50);
				mProfiler.RegisterCallTime("mTrustedLogic.CollectCommands", 50);
				mProfiler.RegisterCallTime("mTrustedLogic.ProcessAbilities", 50);
				mProfiler.RegisterCallTime("mUntrustedLogic.SendCommands", 50);
				mProfiler.RegisterCallTime("mTrustedLogic.ProcessCommands", 50);
				mProfiler.RegisterCallTime("RefreshEntities", 50);
				mProfiler.RegisterCallTime("mUntrustedLogic.DestroyEntities", 50);
				mProfiler.RegisterCallTime("mTrustedLogic.DestroyEntities", 50);
				mProfiler.RegisterCallTime("mTrustedLogic.PostProcessBattleScript", 50);
				mProfiler.RegisterCallTime("mTrustedLogic.ProcessStatistics", 50);
				mProfiler.RegisterCallTime("mTrustedLogic.SendSyncWorld", 50);
				mProfiler.RegisterCallTime("mTrustedLogic.ResetEvents", 50);
				mProfiler.RegisterCallTime("mUntrustedLogic.NotifyEnvironment", 50);
				mProfiler.RegisterCallTime("mTrustedLogic.ProcessCheats", 50);
			}

			/// <summary>
			/// Each phase reports into the global profiler under its canonical name, so timings
			/// from this battle are added to the process-wide totals.
			/// </summary>
			protected override void OnProfiled(string canonicalName, double dTime)
			{
				mGlobalProfiler.Inc(canonicalName, dTime);
			}

			/// <summary>
			/// The stopwatch is reset before every start, so each measurement covers exactly one
			/// base tick.
			/// </summary>
			public override void Tick(DeltaTime deltaTime)
			{
				mTickWatch.Reset();
				mTickWatch.Start();

				base.Tick(deltaTime);

				mTickWatch.Stop();
				// The threshold is half the tick length. For example, with a 100 ms delta the
				// warning fires once the tick takes more than 50 ms.
				if(mTickWatch.ElapsedMilliseconds > deltaTime.MilliSeconds/2)
				{
					Log.w("Slow tick #{0} detected. It took {1} ms. Top of call times:\n {2}", mTrustedLogic.World.TickId, mTickWatch.ElapsedMilliseconds, mProfiler);
				}
			}

			public TimeSpan LogicTime { get { return mSharedData.mTickTime; } }

			public ResourceRequirements ResourceRequirements { get { return mTrustedLogicImpl.ResourceRequirements; } }

			/// <summary>
			/// This cast throws InvalidCastException if the concrete logic does not implement
			/// IServerWorld.
			/// </summary>
			public Statistics.IBattleStatistics BattleStatistics { get { return ((IServerWorld)mTrustedLogicImpl).StatEvents; } }

			/// <summary>
			/// The logic is destroyed before the SharedData it was built on.
			/// </summary>
			public void Destroy()
			{
				mTrustedLogic.Destroy();
				mSharedData.Destroy();
			}

			/// <summary>
			/// Before the base OnTick runs, the monitor receives the serialized tick id plus the
			/// tick's start and length in milliseconds, all taken from SharedData.
			/// </summary>
			protected override void OnTick()
			{
				mMonitor.Tick(mSharedData.mTickId.SerializeTo(), mSharedData.mTickTime.Start.MilliSeconds, mSharedData.mTickTime.Length.MilliSeconds);
				base.OnTick();
			}

		    private Stopwatch mTickWatch = new Stopwatch();
		}
	}
}
