/*
 * Unit-kind predicates that test one unit. UnitEvaluator looks up a unit provider from the static
 * DataSource. Each Evaluate returns false when the provider or its unit is null, and otherwise
 * checks the unit's class type, its spawner controller or its Untargetable flag.
 */
using System.Runtime.InteropServices;

namespace Shared.Battle {
	public partial class Trusted : Common {
	
		protected static partial class Predicates
		{
			public partial class IsHero : UnitEvaluator
			{
				/// <summary>
				/// Returns true only for a resolved unit whose class type matches Hero.
				/// </summary>
				public override bool Evaluate()
				{
					return mUnitProvider != null && mUnitProvider.Unit != null &&
						mUnitProvider.Unit.ClassType.Matches(UnitClassType.Hero);
				}
			}
			
			[Guid ("64693751-61DC-4E33-8179-93D560BB96F1")]
			public class IsMinion : UnitEvaluator
			{
				[MainCtor]
				public IsMinion(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, null) { }
				
				/// <summary>
				/// The unitProvider argument is not used. The base constructor looks the provider
				/// up again from DataSource.
				/// </summary>
				IsMinion(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider) : base(staticData, dynamicData) { }
				
				public override bool Evaluate()
				{
					return mUnitProvider != null && mUnitProvider.Unit != null &&
						mUnitProvider.Unit.ClassType.Matches(UnitClassType.Minion);
				}
			}

			[Guid ("5F404DD3-2562-4745-9BA5-AF7F69C83759")]
			public class IsNeutral : UnitEvaluator
			{
				[MainCtor]
				public IsNeutral(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, null) { }
				
				IsNeutral(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider) : base(staticData, dynamicData) { }
				
				public override bool Evaluate()
				{
					// Only units whose class matches Neutral count as neutral.
					return mUnitProvider != null && mUnitProvider.Unit != null &&
						mUnitProvider.Unit.ClassType.Matches(UnitClassType.Neutral);
				}
			}
			
			[Guid ("0E5D6B26-B6D9-4DC0-8307-42D417E6AC50")]
			public class IsSpawn : UnitEvaluator
			{
				[MainCtor]
				public IsSpawn(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, null) { }
				
				IsSpawn(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider) : base(staticData, dynamicData) { }
				
				public override bool Evaluate()
				{
					// A unit counts as spawned when it has a TrustedSpawnerController, whatever
					// its class type.
					return mUnitProvider != null && mUnitProvider.Unit != null &&
						mUnitProvider.Unit.TrustedSpawnerController != null;
				}
			}
			
			[Guid ("AB0D9690-CF2D-4BDD-BC17-6B20CE5668DA")]
			public class IsTower : UnitEvaluator
			{
				[MainCtor]
				public IsTower(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, null) { }
				
				IsTower(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider) : base(staticData, dynamicData) { }
				
				public override bool Evaluate()
				{
					// Returns true only for a resolved unit whose class type matches Tower.
					return mUnitProvider != null && mUnitProvider.Unit != null &&
						mUnitProvider.Unit.ClassType.Matches(UnitClassType.Tower);
				}
			}
			
			[Guid ("1FD5F12F-3A27-4E41-B0C5-84EF069EBD70")]
			public class IsUntargetable : UnitEvaluator
			{
				[MainCtor]
				public IsUntargetable(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, null) { }
				
				IsUntargetable(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider) : base(staticData, dynamicData) { }
				
				public override bool Evaluate()
				{
					// Reads the unit's Untargetable parameter at the time Evaluate is called, so
					// the result follows changes to that flag.
					return mUnitProvider != null && mUnitProvider.Unit != null &&
						mUnitProvider.Unit.UnitParams.Untargetable;
				}
			}
			
			[Guid ("F2B9DBA5-75A8-45B8-B1A6-B02916A28129")]
			public abstract class UnitEvaluator : BasePredicate
			{
				/// <summary>
				/// May be null when DataSource names no unit provider. Every Evaluate here checks
				/// it before use.
				/// </summary>
				protected IUnitProvider mUnitProvider;
				
				[MainCtor]
				protected UnitEvaluator(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, dynamicData.DDataContext.GetDData<IUnitProvider>(staticData.DataSource)) { }

				UnitEvaluator(IPredicate1SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider) : base(staticData, dynamicData)
				{
					mUnitProvider = unitProvider;
				}
			}
		}
	}
}
