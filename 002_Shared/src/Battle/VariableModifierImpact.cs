/*
 * Runs a variable modifier, built from the static data, each time the impact is applied.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected partial class Impacts
		{
			[Guid("9E8E751B-3F22-4201-93E8-484367E59322")]
			public class VariableModifierImpact : InstantaneousImpact
			{
				private readonly VariableModifier mVariableModifier;

				[MainCtor]
				public VariableModifierImpact(
					IVariableModifierImpactSData staticData,
					IFatAlgorithmContextProvider fatAlgorithmContextProvider,
					IStatusInfo status,
					IUnitProvider targetProvider,
					IServerWorldProvider worldProvider)
					: base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
				{
					mVariableModifier = new VariableModifier(staticData.ModifyData, fatAlgorithmContextProvider);
				}

				/// <summary>
				/// Always reports success and does not call base.Apply, so the modifier runs even
				/// when the target is unaffectable. The time argument is not used.
				/// </summary>
				public override bool Apply(Time time)
				{
					mVariableModifier.Execute();
					return true;
				}
			}
		}
	}
}
