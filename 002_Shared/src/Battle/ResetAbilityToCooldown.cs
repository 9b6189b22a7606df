/*
 * Puts the target's abilities of a configured slot type and slot ids onto cooldown. The duration
 * is evaluated once at construction, and targets that the base check reports as unaffectable are
 * skipped.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected partial class Impacts
		{
			[Guid("9173EEFC-8173-4CBB-9BF6-BA830F7D2A8C")]
			public class ResetAbilityToCooldown : InstantaneousImpact
			{
				private readonly IResetAbilityToCooldownSData mSData;
				private readonly DeltaTime mCooldown;

				[MainCtor]
				public ResetAbilityToCooldown(
					IResetAbilityToCooldownSData staticData,
					IFatAlgorithmContextProvider fatAlgorithmContextProvider,
					IStatusInfo status,
					IUnitProvider targetProvider,
					IServerWorldProvider worldProvider) :
					base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
				{
					mSData = staticData;
					mCooldown = AlgoFactory.Instance.Build<DeltaTimeRuneParameter>(staticData.Cooldown, fatAlgorithmContextProvider).Evaluate();
				}

				public override bool Apply(Time time)
				{
					if (!base.Apply(time))
						return false;

					// The ids are wrapped in a ReadOnlyCollection, so the ability set gets them
					// without being able to change the static data through that wrapper.
					Target.TrustedAbilitySet.ResetAbilityToCooldown(mSData.SlotType, new ReadOnlyCollection<int>(mSData.SlotTypeIds), mCooldown);

					return true;
				}
			}
		}
	}
}
