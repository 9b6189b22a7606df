/*
 * Drives a continuous impact through repeating cycles: each cycle runs the impact for its active
 * time, then waits out the rest of the period before starting again. Update is called every tick
 * and decides whether to run, stop or start the impact by comparing the world's tick start with
 * mNextTickTime. With OneTime data the holder runs a single cycle.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Battle
{
	public partial class Trusted
	{
		[Guid("3FD47AF8-0F20-4309-B7F3-FDD92687EEE2")]
		protected class ContinuousImpactHolder : ImpactHolder
		{
			private readonly DeltaTime mImpactActiveTime;
			private readonly DeltaTime mImpactIdleTime;
			private readonly ContinuousImpact mImpact;

			private Time mNextTickTime;

			public ContinuousImpactHolder(
				IContinuousImplactHolderSData staticData,
				IFatAlgorithmContextProvider fatAlgorithmContextProvider,
				IStatusInfo status,
				IUnitProvider targetProvider,
				IServerWorldProvider worldProvider) : base(staticData, fatAlgorithmContextProvider, targetProvider, worldProvider)
			{
				mImpactActiveTime = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.ImpactActiveTime, fatAlgorithmContextProvider).Evaluate();
				var period = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.ImpactPeriod, fatAlgorithmContextProvider).Evaluate();
				// For one-time impacts no idle time is derived, so it stays zero.
				if (!mStaticData.OneTime)
					mImpactIdleTime = period - mImpactActiveTime;

				mImpact = AlgoFactory.Instance.Build<ContinuousImpact>(staticData.Impact, fatAlgorithmContextProvider, status, targetProvider, worldProvider);

				StartInit();
			}

			public override bool IsContinuous { get { return true; } }

			public override bool NeedTerminateStatus { get { return mImpact.NeedTerminateStatus; } }

			protected override void StartInit()
			{
				base.StartInit();

				mNextTickTime = mWorld.TickStart + mStaticData.Offset;
			}

			public override void Restart()
			{
				Finish();
				StartInit();
			}

			/// <summary>
			/// Three steps run in order. A running impact is updated and finished if it reports
			/// false. Once its active time has passed it is stopped and the next start is set one
			/// idle time later. If it is idle and due, a new cycle starts when the caller or the
			/// impact allows it. Example: active 1 s, period 3 s and offset 0 start the impact at 0
			/// s, stop it at 1 s and start it again at 3 s.
			/// </summary>
			public override void Update(bool canStartNewCicle)
			{
				if (mImpact.InProgress)
				{
					// try update impact
					if (!mImpact.Update())
					{
						Finish();
					}
				}

				if (mImpact.InProgress && mWorld.TickStart >= mNextTickTime)
				{
					mNextTickTime = Time.CropInfinity(mNextTickTime, mImpactIdleTime);
					mImpact.Stop(mWorld.TickStart);
				}

				if (!mImpact.InProgress && mWorld.TickStart >= mNextTickTime)
				{
					if (canStartNewCicle || mImpact.AlwaysStartNewCicle)
					{
						if (TryStartNewCycle())
						{
							mNextTickTime = Time.CropInfinity(mNextTickTime, mImpactActiveTime);

							var impactActiveTime = mImpactActiveTime;

							// An infinite active time is replaced by the status lifetime before it
							// is passed to the impact.
							if (impactActiveTime == DeltaTime.Infinity)
								impactActiveTime = mImpact.Status.LifeTime;

							mImpact.Start(mWorld.TickStart, impactActiveTime);
						}
					}
				}
			}

			public override void Finish()
			{
				if (mImpact.InProgress)
					mImpact.Stop(mWorld.TickStart); // cancels impact

				mFinished = true;
			}

			/// <summary>
			/// The cycle is counted even when the holder then reports finished. A one-time holder
			/// refuses every cycle after the first.
			/// </summary>
			protected bool TryStartNewCycle()
			{
				if (mStaticData.OneTime && mTicksCount > 0)
					return false;

				mTicksCount++;

				return !mFinished;
			}

			public override void ActualizeStack()
			{
				// Restarts from the current tick. Because the tick counter is back to zero, the
				// next Update can start a new cycle at once.
				if (NeedRestartOnChangeStack)
				{
					if (mImpact.InProgress)
						mImpact.Stop(mWorld.TickStart);

					mNextTickTime = mWorld.TickStart;
					mTicksCount = 0;
				}

				if (mImpact.InProgress)
					mImpact.ActualizeStack();
			}
		}
	}
}
