/*
 * Base class for impacts applied at a single moment. Apply receives that moment and returns
 * whether the impact took effect.
 */
using System;
using System.Runtime.InteropServices;

namespace Shared.Battle
{
	public partial class Trusted
	{
		[Guid("42AD3A4E-E8FE-4E56-A226-31FEF48DD25B")]
		protected abstract class InstantaneousImpact : Impact
		{
			protected InstantaneousImpact(
				IStaticData staticData,
				IFatAlgorithmContextProvider fatAlgorithmContextProvider,
				IStatusInfo status,
				IUnitProvider targetProvider,
				IServerWorldProvider worldProvider) :
				base(staticData, fatAlgorithmContextProvider, status, targetProvider, worldProvider)
			{
			}

			/// <summary>
			/// Returns false for targets whose UnitParams mark them unaffectable.
			/// </summary>
			public virtual bool Apply(Time time)
			{
				// impact which changes unaffectable property must call it.
				return !Target.UnitParams.Unaffectable;
			}
		}
	}
}
