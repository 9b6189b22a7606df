/*
 * Base for impact holders. It keeps their static data, the server world, a cycle counter and a
 * finished flag. Subclasses call StartInit from their constructors and from Restart, which resets
 * the counter and flag before each subclass schedules its own first tick.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Battle
{
	public partial class Trusted
	{
		[Guid("299AA278-F706-4210-A345-8B65824CE9B4")]
		protected abstract class ImpactHolder : Algorithm, IImpactHolder
		{
			protected readonly IImpactHolderSData mStaticData;
			protected readonly IServerWorld mWorld;

			protected int mTicksCount;
			protected bool mFinished;

			public abstract bool IsContinuous { get; }

			public abstract bool NeedTerminateStatus { get; }

			public abstract void Restart();

			public abstract void Update(bool canStartNewCicle);

			public abstract void Finish();

			public abstract void ActualizeStack();

			protected ImpactHolder(
				IImpactHolderSData staticData,
				IFatAlgorithmContextProvider fatAlgorithmContextProvider,
				IUnitProvider targetProvider,
				IServerWorldProvider worldProvider) :
				base(staticData, fatAlgorithmContextProvider)
			{
				mStaticData = staticData;
				mWorld = worldProvider.World;
			}

			protected virtual void StartInit()
			{
				mTicksCount = 0;
				mFinished = false;
			}

			/// <summary>
			/// True only when the data is both one-time and marked to restart on a stack change.
			/// </summary>
			public bool NeedRestartOnChangeStack
			{
				get { return mStaticData.OneTime && mStaticData.RestartOnChangeStack; }
			}
		}
	}
}
