/*
 * Declares static data records for movement statuses, dispatch abilities and trigger abilities.
 * Each record is built from an IBinarySerializer and written by Serialize. The classes form
 * inheritance chains, such as TDispatchSData, then LogicTDispatchSData, then FixedTarget or
 * MultiTarget, then Continious or Instantaneous. Every override calls base.Serialize first and
 * then adds its own fields, so the byte layout is the fields of each class from root to leaf, in
 * source order. Public fields are exposed read-only through explicit interface implementations.
 */
using Shared.BinarySerializer;
using System.Collections.Generic;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		/// <summary>
		/// Static data of move status (also used for abilities, buffis and auras) ability for use in DConfigData library
		/// </summary>
		protected partial class MoveStatusSData : BaseStatusSData, IMoveStatusSData
		{
			/// <summary>
			/// Backed by the int field mMoveType, with casts in both directions, so the enum is
			/// serialized as an int.
			/// </summary>
			public UnitMoveType MoveType
			{
				get
				{
					return ((UnitMoveType)mMoveType);
				}
				set
				{
					mMoveType = (int)value;
				}
			}

			/// <summary>
			/// After the base status data, the order is move type, trajectory provider, animation,
			/// slide flag, rotate flag, offset, then first impact; reordering these changes the
			/// layout.
			/// </summary>
			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!

				base.Serialize(dst);
				dst.Add(ref mMoveType);
				dst.Add(ref TrajectoryProviderId);
				dst.Add(ref Animaton);
				dst.Add(ref SlideOnCollisions);
				dst.Add(ref DontRotate);
				dst.Add(ref Offset);
				dst.Add(ref FirstImpact);
				return true;
			}
		};

		/// <summary>
		/// Static data for continuous fixed target dispatch ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("A2D9D707-FD36-49D1-97E7-C997E6D9C734")]
		protected class ContiniousFixedTargetTDispatchSData : FixedTargetTDispatchSData,
			IContiniousFixedTargetTDispatchSData
		{
			/// <summary>
			/// Passes the serializer up the base chain, which is where FixedTargetTDispatchSData's
			/// fields are handled.
			/// </summary>
			public ContiniousFixedTargetTDispatchSData(IBinarySerializer src) : base(src) { }

			public bool LiveByTrajectory;

			bool IContiniousFixedTargetTDispatchSData.LiveByTrajectory
			{
				get
				{
					return LiveByTrajectory;
				}
			}

			public AlgorithmID LifeTime;

			AlgorithmID IContiniousFixedTargetTDispatchSData.LifeTime
			{
				get
				{
					return LifeTime;
				}
			}

			public AlgorithmID TickTime;

			AlgorithmID IContiniousFixedTargetTDispatchSData.TickTime
			{
				get
				{
					return TickTime;
				}
			}

			public AlgorithmID TickTimeStartOffset;

			AlgorithmID IContiniousFixedTargetTDispatchSData.TickTimeStartOffset
			{
				get
				{
					return TickTimeStartOffset;
				}
			}

			public AlgorithmID[] TickActionsList;

			IEnumerable<AlgorithmID> IContiniousFixedTargetTDispatchSData.TickActionsList
			{
				get
				{
					return TickActionsList;
				}
			}

			/// <summary>
			/// Appends its five fields after the fixed-target layout, which is TDispatch fields,
			/// then ActionList, then TargetDDataId and NotIgnoreUntargetable.
			/// </summary>
			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				dst.Add(ref LiveByTrajectory);
				dst.Add(ref LifeTime);
				dst.Add(ref TickTime);
				dst.Add(ref TickTimeStartOffset);
				dst.Add(ref TickActionsList);
				return true;
			}

		};

		/// <summary>
		/// Static data for continuous multi target dispatch ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("E6825CD8-112B-4B7A-A2C1-B448015BF9E7")]
		protected class ContiniousMultiTargetTDispatchSData : MultiTargetTDispatchSData,
			IContiniousMultiTargetTDispatchSData
		{
			/// <summary>
			/// Shares the Continious lifetime and tick fields with the fixed-target variant but
			/// builds on the multi-target layout.
			/// </summary>
			public ContiniousMultiTargetTDispatchSData(IBinarySerializer src) : base(src) { }

			public bool LiveByTrajectory;

			bool IContiniousMultiTargetTDispatchSData.LiveByTrajectory
			{
				get
				{
					return LiveByTrajectory;
				}
			}

			public AlgorithmID LifeTime;
			AlgorithmID IContiniousMultiTargetTDispatchSData.LifeTime
			{
				get
				{
					return LifeTime;
				}
			}

			public AlgorithmID TickTime;

			AlgorithmID IContiniousMultiTargetTDispatchSData.TickTime
			{
				get
				{
					return TickTime;
				}
			}

			public AlgorithmID TickTimeStartOffset;

			AlgorithmID IContiniousMultiTargetTDispatchSData.TickTimeStartOffset
			{
				get
				{
					return TickTimeStartOffset;
				}
			}

			public AlgorithmID[] TickActionsList;

			IEnumerable<AlgorithmID> IContiniousMultiTargetTDispatchSData.TickActionsList
			{
				get
				{
					return TickActionsList;
				}
			}

			public AlgorithmID[] TargetLostActionsList;

			IEnumerable<AlgorithmID> IContiniousMultiTargetTDispatchSData.TargetLostActionsList
			{
				get
				{
					return TargetLostActionsList;
				}
			}

			public bool UseReEnterTargets;

			bool IContiniousMultiTargetTDispatchSData.UseReEnterTargets
			{
				get
				{
					return UseReEnterTargets;
				}
			}

			public bool LostTargetsOnTerminate;

			bool IContiniousMultiTargetTDispatchSData.LostTargetsOnTerminate
			{
				get
				{
					return LostTargetsOnTerminate;
				}
			}

			public bool TickOnlyForTargets;

			bool IContiniousMultiTargetTDispatchSData.TickOnlyForTargets
			{
				get
				{
					return TickOnlyForTargets;
				}
			}

			/// <summary>
			/// The first five fields match the fixed-target continuous order; the lost-target
			/// actions and three flags follow after the multi-target fields.
			/// </summary>
			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				dst.Add(ref LiveByTrajectory);
				dst.Add(ref LifeTime);
				dst.Add(ref TickTime);
				dst.Add(ref TickTimeStartOffset);
				dst.Add(ref TickActionsList);
				dst.Add(ref TargetLostActionsList);
				dst.Add(ref UseReEnterTargets);
				dst.Add(ref LostTargetsOnTerminate);
				dst.Add(ref TickOnlyForTargets);
				return true;
			}

		};

		/// <summary>
		/// Static data for fixed target dispatch ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("92962053-B61B-42A2-847D-100CFF3B71CD")]
		protected class FixedTargetTDispatchSData : LogicTDispatchSData,
			IFixedTargetTDispatchSData
		{
			/// <summary>
			/// Adds one target data id and an untargetable flag on top of the logic dispatch
			/// layout.
			/// </summary>
			public FixedTargetTDispatchSData(IBinarySerializer src) : base(src) { }

			public int TargetDDataId;

			int IFixedTargetTDispatchSData.TargetDDataId
			{
				get
				{
					return TargetDDataId;
				}
			}

			public bool NotIgnoreUntargetable;

			bool IFixedTargetTDispatchSData.NotIgnoreUntargetable
			{
				get
				{
					return NotIgnoreUntargetable;
				}
			}

			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				dst.Add(ref TargetDDataId);
				dst.Add(ref NotIgnoreUntargetable);
				return true;
			}
		};

		/// <summary>
		/// Static data for instantaneous multi target dispatch ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("252F9F6E-5F90-4B8B-BD48-BBC2CBBF6EC4")]
		protected class InstantaneousMultiTargetTDispatchSData : MultiTargetTDispatchSData
		{
			public InstantaneousMultiTargetTDispatchSData(IBinarySerializer src) : base(src) { }

			/// <summary>
			/// Writes nothing of its own, so its layout is identical to MultiTargetTDispatchSData.
			/// </summary>
			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				return true;
			}
		};

		/// <summary>
		/// Static data for instantaneous fixed target dispatch ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("ACE59F46-6D60-4985-8822-E84AB44ED828")]
		protected class InstantaneousFixedTargetTDispatchSData : FixedTargetTDispatchSData
		{
			public InstantaneousFixedTargetTDispatchSData(IBinarySerializer src) : base(src) { }
			/// <summary>
			/// Adds no fields, so its layout is identical to FixedTargetTDispatchSData.
			/// </summary>
			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				return true;
			}
		};

		/// <summary>
		/// Static data for logic dispatch ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("48E97DCF-99B7-4EC7-A95A-1B960C7CB10A")]
		protected class LogicTDispatchSData : TDispatchSData,
			ILogicTDispatchSData
		{
			public LogicTDispatchSData(IBinarySerializer src) : base(src) { }

			/// <summary>
			/// Exposed through the interface under the plural name ActionLists.
			/// </summary>
			public AlgorithmID[] ActionList;

			IEnumerable<AlgorithmID> ILogicTDispatchSData.ActionLists
			{
				get
				{
					return ActionList;
				}
			}

			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				dst.Add(ref ActionList);
				return true;
			}

		};

		/// <summary>
		/// Static data for multi target dispatch ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("829CA252-2B94-4E9F-AC35-225EC20D9C12")]
		protected class MultiTargetTDispatchSData : LogicTDispatchSData,
			IMultiTargetTDispatchSData
		{
			public MultiTargetTDispatchSData(IBinarySerializer src) : base(src) { }

			public AlgorithmID[] PriorityPredicates;
			AlgorithmID[] IMultiTargetTDispatchSData.PriorityPredicates
			{
				get
				{
					return PriorityPredicates;
				}
			}

			public AlgorithmID GeomPredicate;

			AlgorithmID IMultiTargetTDispatchSData.GeomPredicate
			{
				get
				{
					return GeomPredicate;
				}
			}

			public AlgorithmID MaxUnitsCount;

			AlgorithmID IMultiTargetTDispatchSData.MaxUnitsCount
			{
				get
				{
					return MaxUnitsCount;
				}
			}

			public DistanceSortType TargetsDistanceSort;

			DistanceSortType IMultiTargetTDispatchSData.TargetsDistanceSort
			{
				get
				{
					return TargetsDistanceSort;
				}
			}

			public bool NotIgnoreUnaffectable;

			bool IMultiTargetTDispatchSData.NotIgnoreUnaffectable
			{
				get
				{
					return NotIgnoreUnaffectable;
				}
			}

			/// <summary>
			/// Full order here is FatAlgorithmSData data, trajectory id, fx actions, IsMaterial,
			/// ActionList, priority predicates, geometry predicate, max count, sort byte, then the
			/// unaffectable flag.
			/// </summary>
			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				dst.Add(ref PriorityPredicates);
				dst.Add(ref GeomPredicate);
				dst.Add(ref MaxUnitsCount);
				// The enum goes through a byte passed by ref and is assigned back, so whatever
				// value the serializer leaves in the byte becomes the field value. A value above
				// 255 would lose its high bits in the cast.
				byte enumContainer = (byte)TargetsDistanceSort;
				dst.Add(ref enumContainer);
				TargetsDistanceSort = (DistanceSortType)enumContainer;
				dst.Add(ref NotIgnoreUnaffectable);
				return true;
			}

		};

		/// <summary>
		/// Static data for skill shot dispatch ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("7149218E-E9DF-4917-8139-DF4A167809B9")]
		protected class SkillShotTDispatchSData : MultiTargetTDispatchSData,
			ISkillShotTDispatchSData
		{
			/// <summary>
			/// Declares no fields or Serialize override, so it uses the multi-target layout
			/// unchanged.
			/// </summary>
			public SkillShotTDispatchSData(IBinarySerializer src) : base(src) { }
		};

		/// <summary>
		/// Static data for dispatch ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("9FB76457-FB09-42EF-A3E9-E33B2942D113")]
		protected class TDispatchSData : FatAlgorithmSData, ITDispatchSData
		{
			/// <summary>
			/// Root of the dispatch chain; its three fields follow whatever FatAlgorithmSData
			/// serializes.
			/// </summary>
			public TDispatchSData(IBinarySerializer src) : base(src) { }
			public int TrajectoryProviderId;

			int ITDispatchSData.TrajectoryProviderId
			{
				get
				{
					return TrajectoryProviderId;
				}
			}

			public DispatchFxActionData[] DispatchFxActions;

			IList<DispatchFxActionData> ITDispatchSData.DispatchFxActions
			{
				get
				{
					return DispatchFxActions;
				}
			}

			public bool IsMaterial;

			bool ITDispatchSData.IsMaterial
			{
				get
				{
					return IsMaterial;
				}
			}

			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				dst.Add(ref TrajectoryProviderId);
				dst.Add(ref DispatchFxActions);
				dst.Add(ref IsMaterial);
				return true;
			}

		};

		/// <summary>
		/// Adds no fields, so it reuses the fixed-target layout.
		/// </summary>
		[System.Runtime.InteropServices.Guid("49F33DDE-2838-4214-9366-29F9AB8E5F2D")]
		protected class TargetChaseTDispatchSData : FixedTargetTDispatchSData,
			ITargetChaseTDispatchSData
		{
			public TargetChaseTDispatchSData(IBinarySerializer src) : base(src) { }
		};

		/// <summary>
		/// Static data for trigger ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("44D2373C-6DBB-4A88-8B53-AE0C438B707A")]
		protected class BaseEventTriggerSData : TriggerSData
		,
			IBaseEventTriggerSData
		{
			/// <summary>
			/// Event filters shared by all event triggers: who the affector and target are relative
			/// to the caster, their antagonism, class and summon ownership.
			/// </summary>
			public BaseEventTriggerSData(IBinarySerializer src) : base(src) { }
			public TriggerCheckFlag AffectorIsCaster;

			TriggerCheckFlag IBaseEventTriggerSData.AffectorIsCaster
			{
				get
				{
					return AffectorIsCaster;
				}
			}

			public TriggerCheckFlag TargetIsCaster;

			TriggerCheckFlag IBaseEventTriggerSData.TargetIsCaster
			{
				get
				{
					return TargetIsCaster;
				}
			}

			public TriggerCheckFlag AffectorIsTarget;

			TriggerCheckFlag IBaseEventTriggerSData.AffectorIsTarget
			{
				get
				{
					return AffectorIsTarget;
				}
			}

			public TriggerCheckAntagonism AffectorToCasterAntagonism;

			TriggerCheckAntagonism IBaseEventTriggerSData.AffectorToCasterAntagonism
			{
				get
				{
					return AffectorToCasterAntagonism;
				}
			}

			public TriggerCheckAntagonism TargetToCasterAntagonism;

			TriggerCheckAntagonism IBaseEventTriggerSData.TargetToCasterAntagonism
			{
				get
				{
					return TargetToCasterAntagonism;
				}
			}

			public TriggerCheckAntagonism AffectorToTargetAntagonism;

			TriggerCheckAntagonism IBaseEventTriggerSData.AffectorToTargetAntagonism
			{
				get
				{
					return AffectorToTargetAntagonism;
				}
			}

			public UnitClassType CasterClassType;

			UnitClassType IBaseEventTriggerSData.CasterClassType
			{
				get
				{
					return CasterClassType;
				}
			}

			public UnitClassType AffectorClassType;

			UnitClassType IBaseEventTriggerSData.AffectorClassType
			{
				get
				{
					return AffectorClassType;
				}
			}

			public UnitClassType TargetClassType;

			UnitClassType IBaseEventTriggerSData.TargetClassType
			{
				get
				{
					return TargetClassType;
				}
			}

			public TriggerSummonOwnershipFlag Affector_vs_Caster_Ownership;

			TriggerSummonOwnershipFlag IBaseEventTriggerSData.Affector_vs_Caster_Ownership
			{
				get
				{
					return Affector_vs_Caster_Ownership;
				}
			}

			public TriggerSummonOwnershipFlag Target_vs_Caster_Ownership;

			TriggerSummonOwnershipFlag IBaseEventTriggerSData.Target_vs_Caster_Ownership
			{
				get
				{
					return Target_vs_Caster_Ownership;
				}
			}

			public TriggerSummonOwnershipFlag Affector_vs_Target_Ownership;

			TriggerSummonOwnershipFlag IBaseEventTriggerSData.Affector_vs_Target_Ownership
			{
				get
				{
					return Affector_vs_Target_Ownership;
				}
			}

			/// <summary>
			/// Twelve one-byte fields follow the TriggerSData layout in groups of three: flags,
			/// antagonisms, unit classes, then ownership flags.
			/// </summary>
			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				AddFlag(dst, ref AffectorIsCaster);
				AddFlag(dst, ref TargetIsCaster);
				AddFlag(dst, ref AffectorIsTarget);
				AddAntagonism(dst, ref AffectorToCasterAntagonism);
				AddAntagonism(dst, ref TargetToCasterAntagonism);
				AddAntagonism(dst, ref AffectorToTargetAntagonism);
				AddUnitClass(dst, ref CasterClassType);
				AddUnitClass(dst, ref AffectorClassType);
				AddUnitClass(dst, ref TargetClassType);
				AddSummonOwnershipFlag(dst, ref Affector_vs_Caster_Ownership);
				AddSummonOwnershipFlag(dst, ref Target_vs_Caster_Ownership);
				AddSummonOwnershipFlag(dst, ref Affector_vs_Target_Ownership);
				return true;
			}
			/// <summary>
			/// Byte round trip used for each TriggerCheckFlag; subclasses such as
			/// ChangeHPTriggerSData reuse it for their own flags.
			/// </summary>
			protected void AddFlag(IBinarySerializer dst, ref Common.TriggerCheckFlag trFlag)
			{
				byte b = (byte)trFlag;
				dst.Add(ref b);
				trFlag = (Common.TriggerCheckFlag)b;
			}

			protected void AddSummonOwnershipFlag(IBinarySerializer dst, ref Common.TriggerSummonOwnershipFlag trFlag)
			{
				byte b = (byte)trFlag;
				dst.Add(ref b);
				trFlag = (Common.TriggerSummonOwnershipFlag)b;
			}

			protected void AddAntagonism(IBinarySerializer dst, ref Common.TriggerCheckAntagonism trFlag)
			{
				byte b = (byte)trFlag;
				dst.Add(ref b);
				trFlag = (Common.TriggerCheckAntagonism)b;
			}

			/// <summary>
			/// Same round trip as the other helpers, applied to UnitClassType; values are limited
			/// to one byte.
			/// </summary>
			protected void AddUnitClass(IBinarySerializer dst, ref UnitClassType e)
			{
				byte b = (byte)e;
				dst.Add(ref b);
				e = (UnitClassType)b;
			}


		};

		/// <summary>
		/// Static data for change hp trigger ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("2C5E912D-8116-4148-9F6A-73378BD7C3D9")]
		protected class ChangeHPTriggerSData : LogicEventTriggerSData
		,
			IChangeHPTriggerSData
		{
			/// <summary>
			/// Sits below LogicEventTriggerSData, so its fields come after the ability and status
			/// filters.
			/// </summary>
			public ChangeHPTriggerSData(IBinarySerializer src) : base(src) { }
			public ChangeHPType ChangeType;

			ChangeHPType IChangeHPTriggerSData.ChangeType
			{
				get
				{
					return ChangeType;
				}
			}

			public TriggerCheckFlag IsDamage;

			TriggerCheckFlag IChangeHPTriggerSData.IsDamage
			{
				get
				{
					return IsDamage;
				}
			}

			public bool CatchZero;

			bool IChangeHPTriggerSData.CatchZero
			{
				get
				{
					return CatchZero;
				}
			}

			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				// ChangeType has no helper of its own, so it does the byte round trip inline
				// before IsDamage and CatchZero.
				byte b = (byte)ChangeType;
				dst.Add(ref b);
				ChangeType = (Common.ChangeHPType)b;
				AddFlag(dst, ref IsDamage);
				dst.Add(ref CatchZero);
				return true;
			}

		};

		/// <summary>
		/// Static data for logic event trigger ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("89409307-16EE-4FEF-8938-D2D1FCA789B5")]
		protected class LogicEventTriggerSData : BaseEventTriggerSData
		,
			ILogicEventTriggerSData
		{
			public LogicEventTriggerSData(IBinarySerializer src) : base(src) { }
			public TriggerCheckFlag AbilityIsAttack;

			TriggerCheckFlag ILogicEventTriggerSData.AbilityIsAttack
			{
				get
				{
					return AbilityIsAttack;
				}
			}

			public string[] AbilityNames;

			string[] ILogicEventTriggerSData.AbilityNames
			{
				get
				{
					return AbilityNames;
				}
			}

			/// <summary>
			/// Has no interface getter; callers reach it only through HasStatusNames and
			/// HasStatusName.
			/// </summary>
			public string[] StatusNames;

			public uint StatusTags;

			uint ILogicEventTriggerSData.StatusTags
			{
				get
				{
					return StatusTags;
				}
			}

			/// <summary>
			/// True only when the array exists and holds at least one name; null and empty count
			/// the same.
			/// </summary>
			bool ILogicEventTriggerSData.HasAbilityNames
			{
				get
				{
					return AbilityNames != null && AbilityNames.Length > 0;
				}
			}

			bool ILogicEventTriggerSData.HasStatusNames
			{
				get
				{
					return StatusNames != null && StatusNames.Length > 0;
				}
			}

			/// <summary>
			/// Answers membership in StatusNames through the shared linear scan below.
			/// </summary>
			bool ILogicEventTriggerSData.HasStatusName(string name)
			{
				return HasName(StatusNames, name);
			}

			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				// The attack flag goes as one byte, then the two name arrays, then the tag bits.
				AddFlag(dst, ref AbilityIsAttack);
				dst.Add(ref AbilityNames);
				dst.Add(ref StatusNames);
				dst.Add(ref StatusTags);
				return true;
			}

			/// <summary>
			/// Scans names in order with string ==, which compares values ordinally. A null or
			/// empty array gives false, e.g. names {"a","b"} with name "b" returns true at index 1.
			/// </summary>
			private bool HasName(string[] names, string name)
			{
				if(names != null && names.Length > 0)
				{
					var count = names.Length;
					for(int i = 0; i < count; i++)
					{
						if(name == names[i])
						{
							return true;
						}
					}
				}
				return false;
			}
		};

		/// <summary>
		/// Static data for trigger ability for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("C9D16FC4-E05D-4047-B1EF-A60641BFBF80")]
		protected class TriggerSData : FatAlgorithmSData, ITriggerSData
		{
			/// <summary>
			/// Base of the trigger chain; it adds one actions id after FatAlgorithmSData's data.
			/// </summary>
			public TriggerSData(IBinarySerializer src) : base(src) { }
			public AlgorithmID Actions;

			AlgorithmID ITriggerSData.Actions
			{
				get
				{
					return Actions;
				}
			}

			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				dst.Add(ref Actions);
				return true;
			}

		};

		/// <summary>
		/// Static data for UniversalTargetDDataSource for use in DConfigData library
		/// </summary>
		[System.Runtime.InteropServices.Guid("FE8521AA-88B1-4305-8DFE-38570A42EBCD")]
		protected class UniversalTargetDDataSourceSData : StaticData
		,
			IUniversalTargetDDataSourceSData
		{
			/// <summary>
			/// Holds only the id of the unit provider data, written after StaticData's own fields.
			/// </summary>
			public UniversalTargetDDataSourceSData(IBinarySerializer src) : base(src) { }
			public int UnitProviderDDataId;

			int IUniversalTargetDDataSourceSData.UnitProviderDDataId
			{
				get
				{
					return UnitProviderDDataId;
				}
			}

			public override bool Serialize(IBinarySerializer dst)
			{
				//!IMPORTANT!
				//When changing, update DataUpdater.cs!
				base.Serialize(dst);
				dst.Add(ref UnitProviderDDataId);
				return true;
			}

		};
	}
}
