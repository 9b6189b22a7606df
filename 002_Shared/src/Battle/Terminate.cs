/*
 * Kills the target outright, first signalling its passive abilities if a signal is configured.
 * When the target ends up dead, it raises a killing event credited to the caster and the ability.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected partial class Impacts
		{
			[Guid("DE5F935A-F88F-4255-BDAF-F956BC57ECBE")]
			public class Terminate : InstantaneousImpact
			{
				private const byte DefaultDeathAnimationId = 3;

				private readonly FatAlgorithmContext mContext;
				private readonly ITerminateSData mData;

				[MainCtor]
				public Terminate(
					ITerminateSData staticData,
					IFatAlgorithmContextProvider fatAlgorithmContextProvider,
					IStatusInfo status,
					IUnitProvider targetProvider,
					IServerWorldProvider worldProvider) :
					base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
				{
					mContext = fatAlgorithmContextProvider.DDataContext;
					mData = staticData;
				}

				public override bool Apply(Time time)
				{
					// The signal goes to every passive slot id of the target before termination.
					if (!string.IsNullOrEmpty(mData.Signal))
					{
						var type = AbilitySlotType.Passive;
						int[] ids = Target.AbilitySet.GetSlotTypeIds(type);
						for (int idx = 0, end = ids.Length; idx < end; ++idx)
							World.EmitAbilitiesSignal(Target.Id, type, ids[idx], mData.Signal);
					}

					// A DeathAnimationId of 0 falls back to DefaultDeathAnimationId. base.Apply is
					// not called, so unaffectable targets are terminated as well.
					Target.Terminate(mData.DeathAnimationId != 0 ? mData.DeathAnimationId : DefaultDeathAnimationId);

					// The event is raised only when termination actually left the target dead.
					if (!Target.IsAlive)
						mContext.World.EventManager.Rise(new Events.KillingEvent(Target.Id, mContext.Caster.UnitId, mContext.AbilityId, mStatus));

					return true;
				}
			}
		}
	}
}
