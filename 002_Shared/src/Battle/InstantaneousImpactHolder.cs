/*
 * Applies an instantaneous impact periodically. Starting at the offset, Update applies it once per
 * period and stamps each application with its scheduled time rather than the current tick. OneTime
 * data allows a single application, and Finish clears the impact's logic and blocks any further
 * ones.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Battle
{
	public partial class Trusted
	{
		[Guid("8F28290C-BBD4-4C5D-AE81-0C9F7E583E56")]
		protected class InstantaneousImpactHolder : ImpactHolder
		{
			private readonly InstantaneousImpact mImpact;
			private readonly DeltaTime mPeriod;

			private Time mPrevTickTime;

			public InstantaneousImpactHolder(
				IInstantaneousImpactHolderSData staticData,
				IFatAlgorithmContextProvider fatAlgorithmContextProvider,
				IStatusInfo status,
				IUnitProvider targetProvider,
				IServerWorldProvider worldProvider) :
				base(staticData, fatAlgorithmContextProvider, targetProvider, worldProvider)
			{
				mImpact = AlgoFactory.Instance.Build<InstantaneousImpact>(staticData.Impact, fatAlgorithmContextProvider, status, targetProvider, worldProvider);
				mPeriod = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.Period, fatAlgorithmContextProvider.DDataContext).Evaluate();
				StartInit();
			}

			public override bool IsContinuous { get { return false; } }

			public override bool NeedTerminateStatus { get { return mImpact.NeedTerminateStatus; } }

			protected override void StartInit()
			{
				base.StartInit();

				// Set one period before the first due time, so the first application falls exactly
				// at tick start plus offset. Example: offset 500 ms and period 1000 ms from tick 0
				// give -500 ms, so the impact applies at 500 ms and then at 1500 ms.
				mPrevTickTime = mWorld.TickStart + mStaticData.Offset - mPeriod;
			}

			public override void Restart()
			{
				Finish();
				StartInit();
			}

			public override void Update(bool canStartNewCicle)
			{
				// Applies at most once per call, so after a long gap the schedule catches up one
				// period per Update. canStartNewCicle is not checked here.
				if (mWorld.TickStart >= mPrevTickTime + mPeriod && TryStartNewCycle())
				{
					mPrevTickTime += mPeriod;
					mImpact.Apply(mPrevTickTime);
					++mTicksCount;
				}
			}

			public override void Finish()
			{
				mImpact.ClearLogic();
				mFinished = true;
			}

			private bool TryStartNewCycle()
			{
				if (mStaticData.OneTime)
					return mTicksCount == 0 && !mFinished;

				return !mFinished;
			}

			public override void ActualizeStack()
			{
				if (NeedRestartOnChangeStack)
				{
					mImpact.ClearLogic();
					// Makes the next Update apply the impact at once.
					mPrevTickTime = mWorld.TickStart - mPeriod;
					mTicksCount = 0;
				}
			}
		}
	}
}
