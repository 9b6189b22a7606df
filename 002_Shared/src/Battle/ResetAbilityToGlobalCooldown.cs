/*
 * Puts the target's abilities of a configured slot type and slot ids onto the global cooldown.
 * Unlike ResetAbilityToCooldown, it carries no duration of its own.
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
			[Guid("66F9392C-CED6-4284-A005-665B09DA8E56")]
			public class ResetAbilityToGlobalCooldown : InstantaneousImpact
			{
				private readonly IResetAbilityToGlobalCooldownSData mSData;

				[MainCtor]
				public ResetAbilityToGlobalCooldown(
					IResetAbilityToGlobalCooldownSData staticData,
					IFatAlgorithmContextProvider fatAlgorithmContextProvider,
					IStatusInfo status,
					IUnitProvider targetProvider,
					IServerWorldProvider worldProvider) :
					base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
				{
					mSData = staticData;
				}

				public override bool Apply(Time time)
				{
					// Returns false without touching any ability when the base check reports the
					// target unaffectable.
					if (!base.Apply(time))
						return false;

					Target.TrustedAbilitySet.ResetAbilityToGlobalCooldown(mSData.SlotType, new ReadOnlyCollection<int>(mSData.SlotTypeIds));

					return true;
				}
			}
		}
	}
}
