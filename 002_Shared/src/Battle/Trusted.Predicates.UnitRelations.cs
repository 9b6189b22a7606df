/*
 * Predicates that relate two units. UnitsComparator resolves a first unit provider from DataSource
 * and a second from DataSource2, and also keeps the world. Each Evaluate returns false whenever a
 * provider or unit it needs is null. Otherwise it compares roles through the world topology, spawn
 * ownership, unit ids, or asks the first unit's LogicSet about statuses.
 */
using System.Runtime.InteropServices;

namespace Shared.Battle {
	public partial class Trusted : Common {
		protected static partial class Predicates {
		
			[Guid ("FAFC58A3-B775-4E73-9A3B-11F8018DF25E")]
			public class IsAlly : UnitsComparator
			{
				[MainCtor]
				public IsAlly(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, null, null) { }
				
				/// <summary>
				/// The provider arguments are not used. The base constructor resolves both
				/// providers from the static data sources.
				/// </summary>
				IsAlly(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider, IUnitProvider targetUnitProvider) :
					base(staticData, dynamicData)
				{
				}
				
				public override bool Evaluate()
				{
					if (mUnitProvider != null && mUnitProvider.Unit != null &&
						mTargetUnitProvider != null && mTargetUnitProvider.Unit != null)
					{
						// Alliance is decided from the two units' roles by the world topology, not
						// by the units themselves.
						return mWorld.Topology.IsAlly(mUnitProvider.Unit.Role, mTargetUnitProvider.Unit.Role);
					}
					return false;
				}
			}
			
			[Guid ("4EED9AC9-A1F6-4E0F-A8CA-431AA64B3BEE")]
			public class IsEnemy : UnitsComparator
			{
				[MainCtor]
				public IsEnemy(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, null, null) { }
				
				IsEnemy(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider, IUnitProvider targetUnitProvider) :
					base(staticData, dynamicData)
				{
				}
				
				public override bool Evaluate()
				{
					if (mUnitProvider != null && mUnitProvider.Unit != null &&
						mTargetUnitProvider != null && mTargetUnitProvider.Unit != null)
					{
						return mWorld.Topology.IsEnemy(mUnitProvider.Unit.Role, mTargetUnitProvider.Unit.Role);
					}
					return false;
				}
			}
			[Guid ("5F4D4DFA-466F-412C-A49F-DA1AD3FF3E2E")]
			public class IsSpawnedBy : UnitsComparator
			{
				[MainCtor]
				public IsSpawnedBy(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, null, null) { }
				
				IsSpawnedBy(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider, IUnitProvider targetUnitProvider) :
					base(staticData, dynamicData)
				{
				}
				
				public override bool Evaluate()
				{
					if (mUnitProvider != null && mUnitProvider.Unit != null &&
						mTargetUnitProvider != null && mTargetUnitProvider.Unit != null &&
						mTargetUnitProvider.Unit.TrustedSpawnerController != null)
					{
						// The target's spawn owner id is compared with the first provider's
						// UnitId. The first provider's unit must still be non-null for the
						// comparison to happen.
						return mTargetUnitProvider.Unit.TrustedSpawnerController.SpawnOwnerId == mUnitProvider.UnitId;
					}
					return false;
				}
			}
			[Guid ("5E6974F7-0C34-4C68-A295-C76AA80DAFE2")]
			public class HasStatus : UnitsComparator
			{
				readonly IHasStatusSData mStaticData;
				
				[MainCtor]
				public HasStatus(IHasStatusSData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData, true)
				{
					mStaticData = staticData;
				}
				
				public override bool Evaluate()
				{
					if (mUnitProvider != null && mUnitProvider.Unit != null)
					{
						// Stays Invalid when there is no target, and HasStatus on the LogicSet
						// then receives the invalid id.
						ID<IEntity> targetUnitId = ID<IEntity>.Invalid;
						if (mTargetUnitProvider != null && mTargetUnitProvider.Unit != null)
						{
							targetUnitId = mTargetUnitProvider.Unit.Id;
						}
						return mUnitProvider.Unit.LogicSet.HasStatus(mStaticData.StatusParams, targetUnitId);
					}
					return false;
				}
			}
			[Guid ("76982CCE-9AB6-4EF1-B077-4232FA096B21")]
			public class Self : UnitsComparator
			{
				[MainCtor]
				public Self(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, null, null) { }
				
				Self(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider, IUnitProvider targetUnitProvider) :
					base(staticData, dynamicData)
				{
				}
				
				public override bool Evaluate()
				{
					if (mUnitProvider != null && mUnitProvider.Unit != null &&
						mTargetUnitProvider != null && mTargetUnitProvider.Unit != null)
					{
						// The two units count as the same only when their ids are equal.
						return mUnitProvider.Unit.Id == mTargetUnitProvider.Unit.Id;
					}
					return false;
				}
			}
			[Guid ("EF1D5D75-248A-4EEF-BCAF-A9D156FFF0AF")]
			public abstract partial class UnitsComparator : BasePredicate
			{
				protected IServerWorld mWorld;
				protected IUnitProvider mUnitProvider;
				protected IUnitProvider mTargetUnitProvider;
				
				[MainCtor]
				protected UnitsComparator(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData) : this(staticData, dynamicData, false)
				{
				}

				/// <summary>
				/// The two units come from the two data sources of static data. With an optional
				/// target, a negative second source leaves the target provider null.
				/// </summary>
				protected UnitsComparator(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData, bool optionalTarget) :
					this(staticData, dynamicData,
						dynamicData.DDataContext.GetDData<IUnitProvider>(staticData.DataSource),
						optionalTarget && staticData.DataSource2 < 0 ? null : dynamicData.DDataContext.GetDData<IUnitProvider>(staticData.DataSource2))
				{
				}

				/// <summary>
				/// Every comparator ends up in this constructor, which stores the world from the
				/// data context and the two providers as given, possibly null.
				/// </summary>
				protected UnitsComparator(IPredicate2SData staticData, IFatAlgorithmContextProvider dynamicData, IUnitProvider unitProvider, IUnitProvider targetUnitProvider) :
					base(staticData, dynamicData)
				{
					mWorld = dynamicData.DDataContext.World;
					mUnitProvider = unitProvider;
					mTargetUnitProvider = targetUnitProvider;
				}
			}
			[Guid ("07B35C7A-1F56-4C2C-88B4-457EEFB327A8")]
			public abstract class WorldEvaluator : BasePredicate
			{
				protected IServerWorld mWorld;

				protected WorldEvaluator(IPredicateSData staticData, IFatAlgorithmContextProvider dynamicData) : base(staticData, dynamicData)
				{
					mWorld = dynamicData.DDataContext.World;
				}
			}
		}
	}
}
