/*
 * Defines the serializable static records that configure battle logic: action sets, single
 * actions, variable modifiers, HP change sources, constants, trajectory and target constructors,
 * time sources and dispatchers. Most records derive from StaticData and pass the IBinarySerializer
 * from their constructor to the base. Each Serialize override calls base.Serialize first and then
 * passes its own fields by ref to dst.Add in a fixed order, so that order, base fields first, is
 * the binary layout. Other code reads the records through interfaces implemented explicitly, some
 * of which turn stored ints into typed IDs. VariableModifierSData and SlotSData are not
 * StaticData; they are serialized inline inside the records that own them.
 */
using Shared.BinarySerializer;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Shared.Battle {

	public abstract partial class Common {
		// SData's and dispatchers
		//================================================================================

		#region player actions dispatchers
		protected partial class ActionSetsSData {
			/// <summary>
			/// An action set described by slots; Slots yields SlotActionSetSData.SlotInfo entries,
			/// and everything else comes from IDataStruct and IActionSetSData.
			/// </summary>
			public interface ISlotActionSetSData : IDataStruct, IActionSetSData {
				IEnumerable<SlotActionSetSData.SlotInfo> Slots { get; }
			}
		}

		/// <summary>
		/// An action set stored as one array of algorithm IDs after the StaticData fields.
		/// </summary>
		[Guid( "72E3E9D8-17F8-4775-8873-A34954F49C63" )]
		protected class ActionSetSData : StaticData, IDataStruct, IActionSetSData {
			public AlgorithmID[] Actions;

			public ActionSetSData( IBinarySerializer src ) : base( src ) { }
			/// <summary>
			/// The explicit implementation hands out the array itself, so interface readers see the
			/// same instance, and a null array reaches them as null.
			/// </summary>
			IEnumerable<AlgorithmID> IActionSetSData.Actions => Actions;

			public override bool Serialize( IBinarySerializer dst ) {
				// Calling the base first keeps the StaticData fields ahead of Actions in the
				// stream; reversing the two calls would change the layout.
				base.Serialize( dst );
				dst.Add( ref Actions );
				return true;
			}
		}

		/// <summary>
		/// An action whose only own data is a Path of fat algorithm IDs, written after the fields
		/// ActionSData's Serialize handles.
		/// </summary>
		[Guid( "B8B6BCC4-28FC-4B58-A3AE-3795E5255ED6" )]
		protected class CancelFatAlgorithmSData : ActionSData, IDataStruct, ICancelFatAlgorithmSData {
			public ID<IFatAlgorithmSData>[] Path;

			public CancelFatAlgorithmSData( IBinarySerializer src ) : base( src ) { }
			IEnumerable<ID<IFatAlgorithmSData>> ICancelFatAlgorithmSData.Path => Path;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref Path );
				return true;
			}
		}
		#endregion

		#region actions dispatchers
		/// <summary>
		/// Plain container that groups the interfaces of specific actions with the records that
		/// implement them.
		/// </summary>
		protected class ActionsSData {
			#region Specific actions
			public interface ICreateConstantSData : IDataStruct, IActionSData {
				AlgorithmID ConstantId { get; }
			}

			public interface ICreateFatAlgorithmSData : IDataStruct, IActionSData {
				AlgorithmID FatAlgorithm { get; }
				AlgorithmID FatAlgorithmContext { get; }
			}

			public interface ILogMessageSData : IDataStruct, IActionSData {
				string MessageString { get; }
			}
			#endregion

			#region Specific actions
			/// <summary>
			/// Unlike its siblings, keeps the ID in a private field behind a public get/set
			/// property, and that property also satisfies ICreateConstantSData implicitly.
			/// </summary>
			[Guid( "957D0077-2AC1-4D05-80F1-CDC0D52DCD22" )]
			public class CreateConstantSData : ActionSData, IDataStruct, ICreateConstantSData {
				private AlgorithmID mConstantId;

				public CreateConstantSData( IBinarySerializer src ) : base( src ) { }

				public AlgorithmID ConstantId {
					get { return mConstantId; }
					set { mConstantId = value; }
				}

				public override bool Serialize( IBinarySerializer dst ) {
					base.Serialize( dst );
					// The backing field is passed rather than ConstantId because C# does not allow
					// a property as a ref argument.
					dst.Add( ref mConstantId );
					return true;
				}
			}

			/// <summary>
			/// Carries two algorithm IDs, the fat algorithm and its context, both exposed read-only
			/// through the interface.
			/// </summary>
			[Guid( "7081C11B-FBEA-4938-93CA-CDCE7ED09AC8" )]
			public class CreateFatAlgorithmSData : ActionSData, IDataStruct, ICreateFatAlgorithmSData {
				public AlgorithmID FatAlgorithm;
				public AlgorithmID FatAlgorithmContext;

				public CreateFatAlgorithmSData( IBinarySerializer src ) : base( src ) { }

				AlgorithmID ICreateFatAlgorithmSData.FatAlgorithm => FatAlgorithm;
				AlgorithmID ICreateFatAlgorithmSData.FatAlgorithmContext => FatAlgorithmContext;

				public override bool Serialize( IBinarySerializer dst ) {
					base.Serialize( dst );
					// FatAlgorithm goes before FatAlgorithmContext; both are AlgorithmID, so
					// swapping these calls would swap the values without any type error.
					dst.Add( ref FatAlgorithm );
					dst.Add( ref FatAlgorithmContext );
					return true;
				}
			}

			[Guid( "A40C9294-6F3F-4C45-B1E0-E560C19FBB94" )]
			public class LogMessageSData : ActionSData, IDataStruct, ILogMessageSData {
				/// <summary>
				/// C# runs field initializers before the base constructor, so the field is already
				/// empty rather than null while the StaticData constructor runs.
				/// </summary>
				public String messageString = String.Empty;

				public LogMessageSData( IBinarySerializer src ) : base( src ) { }

				public override bool Serialize( IBinarySerializer dst ) {
					base.Serialize( dst );
					dst.Add( ref messageString );
					return true;
				}

				/// <summary>
				/// Public and implicit, so this one property serves both class and ILogMessageSData
				/// readers.
				/// </summary>
				public String MessageString => messageString;
			}
			#endregion
		}
		#endregion

		#region modifier actions
		/// <summary>
		/// An action that wraps a single VariableModifierSData; dst.Add(ref ModifyData) writes the
		/// nested record inline after the ActionSData fields.
		/// </summary>
		[Guid( "025FB04B-3EBB-4A98-B328-78147EE30C6C" )]
		protected class VariableModifierActionSData : ActionSData, IDataStruct, IVariableModifierActionSData {
			public VariableModifierSData ModifyData;

			public VariableModifierActionSData( IBinarySerializer src ) : base( src ) { }
			IVariableModifierSData IVariableModifierActionSData.ModifyData => ModifyData;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref ModifyData );
				return true;
			}
		}

		/// <summary>
		/// Inline record with a parameterless constructor and no StaticData base, so its Serialize
		/// writes only its five fields.
		/// </summary>
		protected class VariableModifierSData : IDataStruct, IVariableModifierSData {
			public int VariableId;
			public VariableModifyOperation Operation;
			public int Value;
			public int FunctionId;
			public int UnitProviderId;

			/// <summary>
			/// Ids are kept as plain ints for serialization and converted to typed IDs by
			/// DeserializeFrom each time they are read through the interface.
			/// </summary>
			ID<IVariablesSet> IVariableModifierSData.VariableId => ID<IVariablesSet>.DeserializeFrom( VariableId );
			VariableModifyOperation IVariableModifierSData.Operation => Operation;
			int IVariableModifierSData.Value => Value;
			ID<IFunctionSet> IVariableModifierSData.FunctionId => ID<IFunctionSet>.DeserializeFrom( FunctionId );
			int IVariableModifierSData.UnitProviderId => UnitProviderId;

			public VariableModifierSData() { }
			/// <summary>
			/// Layout: VariableId, Operation as one byte, Value, FunctionId, UnitProviderId.
			/// </summary>
			public bool Serialize( IBinarySerializer dst ) {
				dst.Add( ref VariableId );
				// The enum goes through a byte local because the serializer receives a byte; the
				// assignment back copies whatever Add left in the byte into Operation. In an
				// unchecked context a numeric value above 255 would not survive this, for example
				// 300 would come back as 44.
				byte tempOperation = (byte) Operation;
				dst.Add( ref tempOperation );
				this.Operation = (VariableModifyOperation) tempOperation;
				dst.Add( ref Value );
				dst.Add( ref FunctionId );
				dst.Add( ref UnitProviderId );
				return true;
			}
		}
		#endregion

		#region HP
		/// <summary>
		/// Extends the constants-based HP source, so its layout is PhysicalPartConstId,
		/// MagicalPartConstId, IsPositive, then VariableId.
		/// </summary>
		[Guid( "CAD14A03-2537-4174-AEDE-522AE2DBCC7C" )]
		protected class HPChangeByConstantsMultByValDDataSourceSData : HPChangeByConstantsDDataSourceSData, IDataStruct, IHPChangeByConstantsMultByValDDataSourceSData {
			public int VariableId;

			public HPChangeByConstantsMultByValDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			/// <summary>
			/// Stored as an int and converted to ID&lt;IVariablesSet&gt; on each interface read.
			/// </summary>
			ID<IVariablesSet> IHPChangeByConstantsMultByValDDataSourceSData.VariableId => ID<IVariablesSet>.DeserializeFrom( VariableId );

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref VariableId );
				return true;
			}
		}

		/// <summary>
		/// HP change source built from two constant ids, one physical and one magical, plus a sign
		/// flag, all read through the interface unchanged.
		/// </summary>
		[Guid( "38043B9E-77B4-4B14-BC80-2BEF7DDA10B3" )]
		protected class HPChangeByConstantsDDataSourceSData : StaticData, IDataStruct, IHPChangeByConstantsDDataSourceSData {
			public int PhysicalPartConstId;
			public int MagicalPartConstId;
			public bool IsPositive;

			public HPChangeByConstantsDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			int IHPChangeByConstantsDDataSourceSData.PhysicalPartConstId => PhysicalPartConstId;
			int IHPChangeByConstantsDDataSourceSData.MagicalPartConstId => MagicalPartConstId;
			bool IHPChangeByConstantsDDataSourceSData.IsPositive => IsPositive;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref PhysicalPartConstId );
				dst.Add( ref MagicalPartConstId );
				// IsPositive comes last; the derived MultByVal record appends VariableId right
				// after it.
				dst.Add( ref IsPositive );
				return true;
			}
		}
		#endregion

		#region constants
		/// <summary>
		/// A constant record holding an algorithm ID Value and a Name, written in that order after
		/// the StaticData fields.
		/// </summary>
		[Guid( "B2247283-844A-4666-AEC6-242E664DF0B8" )]
		protected class BaseConstantSData : StaticData, IDataStruct, IBaseConstantSData {
			public AlgorithmID Value;
			public string Name;

			public BaseConstantSData( IBinarySerializer src ) : base( src ) { }

			AlgorithmID IBaseConstantSData.Value => Value;
			string IBaseConstantSData.Name => Name;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref Value );
				dst.Add( ref Name );
				return true;
			}
		}
		#endregion

		#region trajectories
		/// <summary>
		/// Built on TwoUniversalTargetsSData, so the two target provider ids and two fixed-position
		/// flags come before the six fields declared here.
		/// </summary>
		[Guid( "ADB293D0-4023-4AED-943B-5A68A0D97708" )]
		protected class MoveToTargetTrajectoryDDataSourceSData : TwoUniversalTargetsSData, IDataStruct, IMoveToTargetTrajectoryDDataSourceSData {
			public AlgorithmID StartOffset;
			public AlgorithmID Velocity;
			public AlgorithmID Acceleration;
			public AlgorithmID LifeTime;
			public AlgorithmID MaxDistance;
			public bool UseLifeTime;

			public MoveToTargetTrajectoryDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			AlgorithmID IMoveToTargetTrajectoryDDataSourceSData.StartOffset => StartOffset;
			AlgorithmID IMoveToTargetTrajectoryDDataSourceSData.Velocity => Velocity;
			AlgorithmID IMoveToTargetTrajectoryDDataSourceSData.Acceleration => Acceleration;
			AlgorithmID IMoveToTargetTrajectoryDDataSourceSData.LifeTime => LifeTime;
			AlgorithmID IMoveToTargetTrajectoryDDataSourceSData.MaxDistance => MaxDistance;
			bool IMoveToTargetTrajectoryDDataSourceSData.UseLifeTime => UseLifeTime;

			/// <summary>
			/// Full layout: StaticData fields, start and end provider ids, start and end fixed
			/// flags, then StartOffset, Velocity, Acceleration, LifeTime, MaxDistance, UseLifeTime.
			/// </summary>
			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref StartOffset );
				dst.Add( ref Velocity );
				dst.Add( ref Acceleration );
				dst.Add( ref LifeTime );
				dst.Add( ref MaxDistance );
				dst.Add( ref UseLifeTime );
				return true;
			}
		}

		/// <summary>
		/// Point trajectory source with a geometry provider id, a LifeTime algorithm ID and a
		/// FixedPosition flag, written in that order.
		/// </summary>
		[Guid( "49DCD555-FA64-4A34-BBBE-1B29D008F4E2" )]
		protected class PointTrajectoryDDataSourceSData : StaticData, IDataStruct, IPointTrajectoryDDataSourceSData {
			public int GeomProviderId;
			public AlgorithmID LifeTime;
			public bool FixedPosition;

			public PointTrajectoryDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			int IPointTrajectoryDDataSourceSData.GeomProviderId => GeomProviderId;
			AlgorithmID IPointTrajectoryDDataSourceSData.LifeTime => LifeTime;
			bool IPointTrajectoryDDataSourceSData.FixedPosition => FixedPosition;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref GeomProviderId );
				dst.Add( ref LifeTime );
				dst.Add( ref FixedPosition );
				return true;
			}
		}

		/// <summary>
		/// Abstract base for trajectory constructors; the two derived records in this file add no
		/// fields, so all share these nine fields and their order.
		/// </summary>
		[Guid( "B15E960C-F3AD-47FA-88FE-272154BAF3B5" )]
		protected abstract class TrajectoryConstructorDDataSourceSData : StaticData, IDataStruct, ITrajectoryConstructorDDataSourceSData {
			public int TrajectoryProviderId;
			public int StartUniversalTargetProviderId;
			public bool FixedStartPosition;
			public bool LifeByParent;
			public AlgorithmID Angle;
			public AlgorithmID Length;
			public AlgorithmID Velocity;
			public bool IsBarier;
			public AlgorithmID StartOffset;

			protected TrajectoryConstructorDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			int ITrajectoryConstructorDDataSourceSData.TrajectoryProviderId => TrajectoryProviderId;
			int ITrajectoryConstructorDDataSourceSData.StartUniversalTargetProviderId => StartUniversalTargetProviderId;
			bool ITrajectoryConstructorDDataSourceSData.FixedStartPosition => FixedStartPosition;
			AlgorithmID ITrajectoryConstructorDDataSourceSData.Angle => Angle;
			bool ITrajectoryConstructorDDataSourceSData.LifeByParent => LifeByParent;
			AlgorithmID ITrajectoryConstructorDDataSourceSData.Length => Length;
			AlgorithmID ITrajectoryConstructorDDataSourceSData.Velocity => Velocity;
			bool ITrajectoryConstructorDDataSourceSData.IsBarier => IsBarier;
			AlgorithmID ITrajectoryConstructorDDataSourceSData.StartOffset => StartOffset;

			/// <summary>
			/// Only the order of these calls sets the layout; the interface block lists Angle
			/// before LifeByParent, but the stream has LifeByParent first.
			/// </summary>
			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref TrajectoryProviderId );
				dst.Add( ref StartUniversalTargetProviderId );
				dst.Add( ref FixedStartPosition );
				dst.Add( ref LifeByParent );
				dst.Add( ref Angle );
				dst.Add( ref Length );
				dst.Add( ref Velocity );
				dst.Add( ref IsBarier );
				dst.Add( ref StartOffset );
				return true;
			}
		}

		/// <summary>
		/// Adds no data, so its binary layout matches TrajectoryConstructorDDataSourceSData; it
		/// differs only by type, Guid and the ITrajectoryNormalDDataSourceSData interface.
		/// </summary>
		[Guid( "8CDE5D86-CB14-40DA-AC4B-2F0D0A4B8A5A" )]
		protected class TrajectoryNormalDDataSourceSData : global::Shared.Battle.Common.TrajectoryConstructorDDataSourceSData, IDataStruct, ITrajectoryConstructorDDataSourceSData, ITrajectoryNormalDDataSourceSData {
			public TrajectoryNormalDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			public override bool Serialize( IBinarySerializer dst ) {
				// Any field added to this class must be written after this call so the shared base
				// layout stays in front.
				base.Serialize( dst );
				return true;
			}
		}

		/// <summary>
		/// Same layout as the normal trajectory constructor; only the type, Guid and
		/// ITranslatedTrajectoryDDataSourceSData set it apart.
		/// </summary>
		[Guid( "9537C67E-1326-4683-A1B9-4FE3EFE97DC0" )]
		protected class TranslatedTrajectoryDDataSourceSData : global::Shared.Battle.Common.TrajectoryConstructorDDataSourceSData, IDataStruct, ITrajectoryConstructorDDataSourceSData, ITranslatedTrajectoryDDataSourceSData {
			public TranslatedTrajectoryDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				return true;
			}
		}

		/// <summary>
		/// Line trajectory between two targets; fields of TwoUniversalTargetsSData come first, then
		/// the six declared here.
		/// </summary>
		[Guid( "16D297AB-F10C-4E5D-857A-678B57E6F595" )]
		protected class TwoPointsTrajectoryDDataSourceSData : TwoUniversalTargetsSData, IDataStruct, ITwoUniversalTargetsLineTrajectoryDDataSourceSData {
			public int EaseCurveType;
			public AlgorithmID Velocity;
			public AlgorithmID LifeTime;
			public AlgorithmID StartOffset;
			public bool UseLifeTime;
			public float TrimEnd;

			public TwoPointsTrajectoryDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			int ITwoUniversalTargetsLineTrajectoryDDataSourceSData.EaseCurveType => EaseCurveType;
			AlgorithmID ITwoUniversalTargetsLineTrajectoryDDataSourceSData.Velocity => Velocity;
			AlgorithmID ITwoUniversalTargetsLineTrajectoryDDataSourceSData.LifeTime => LifeTime;
			AlgorithmID ITwoUniversalTargetsLineTrajectoryDDataSourceSData.StartOffset => StartOffset;
			bool ITwoUniversalTargetsLineTrajectoryDDataSourceSData.UseLifeTime => UseLifeTime;
			float ITwoUniversalTargetsLineTrajectoryDDataSourceSData.TrimEnd => TrimEnd;

			/// <summary>
			/// After the base fields: EaseCurveType as int, Velocity, LifeTime and StartOffset as
			/// algorithm IDs, UseLifeTime as bool, TrimEnd as float.
			/// </summary>
			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref EaseCurveType );
				dst.Add( ref Velocity );
				dst.Add( ref LifeTime );
				dst.Add( ref StartOffset );
				dst.Add( ref UseLifeTime );
				dst.Add( ref TrimEnd );
				return true;
			}
		}

		/// <summary>
		/// Abstract base for records that join a start and an end target; both the move-to-target
		/// and two-points trajectories here derive from it.
		/// </summary>
		[Guid( "7326799C-5605-416E-B884-CF4D704815DB" )]
		protected abstract class TwoUniversalTargetsSData : StaticData, IDataStruct, ITwoUniversalTargetsSData {
			public int StartUniversalTargetProviderId;
			public int EndUniversalTargetProviderId;
			public bool FixedStartPosition;
			public bool FixedEndPosition;

			public TwoUniversalTargetsSData( IBinarySerializer src ) : base( src ) {
			}

			int ITwoUniversalTargetsSData.StartUniversalTargetProviderId => StartUniversalTargetProviderId;
			int ITwoUniversalTargetsSData.EndUniversalTargetProviderId => EndUniversalTargetProviderId;
			bool ITwoUniversalTargetsSData.FixedStartPosition => FixedStartPosition;
			bool ITwoUniversalTargetsSData.FixedEndPosition => FixedEndPosition;

			/// <summary>
			/// Start provider id, end provider id, start fixed flag, end fixed flag; derived
			/// records append their fields after these four.
			/// </summary>
			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref StartUniversalTargetProviderId );
				dst.Add( ref EndUniversalTargetProviderId );
				dst.Add( ref FixedStartPosition );
				dst.Add( ref FixedEndPosition );
				return true;
			}
		}

		/// <summary>
		/// Target constructor holding a target provider id, a trajectory provider id and two
		/// algorithm IDs, Angle and Offset, in serialized order.
		/// </summary>
		[Guid( "36F3B7DC-C5B3-4781-BEC6-EB99D6E127F7" )]
		protected class UniversalTargetConstructorDDataSourceSData : StaticData, IDataStruct, IUniversalTargetConstructorDDataSourceSData {
			public int UniversalTargetProviderId;
			public int TrajectoryProviderId;
			public AlgorithmID Angle;
			public AlgorithmID Offset;

			public UniversalTargetConstructorDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			int IUniversalTargetConstructorDDataSourceSData.UniversalTargetProviderId => UniversalTargetProviderId;
			int IUniversalTargetConstructorDDataSourceSData.TrajectoryProviderId => TrajectoryProviderId;
			AlgorithmID IUniversalTargetConstructorDDataSourceSData.Angle => Angle;
			AlgorithmID IUniversalTargetConstructorDDataSourceSData.Offset => Offset;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref UniversalTargetProviderId );
				dst.Add( ref TrajectoryProviderId );
				dst.Add( ref Angle );
				dst.Add( ref Offset );
				return true;
			}
		}
		#endregion

		#region Universal DDatas
		/// <summary>
		/// Copy source whose only own value is the DataStreamId int.
		/// </summary>
		[Guid( "EA232D51-C9EF-446E-A86A-94AE11DF5BE5" )]
		protected class DDataCopySData : StaticData, IDataStruct, IDDataCopySData {
			public int DataStreamId;

			public DDataCopySData( IBinarySerializer src ) : base( src ) { }

			int IDDataCopySData.DataStreamId => DataStreamId;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref DataStreamId );
				return true;
			}
		}
		#endregion

		#region HP DDatas
		/// <summary>
		/// HP change source driven by a value provider id, with flags for magical and for positive,
		/// written in that order.
		/// </summary>
		[Guid( "EAF20B75-7F97-4898-86AC-9DC2CAFCEF91" )]
		protected class HPChangeByValueDDataSourceSData : StaticData, IDataStruct, IHPChangeByValueDDataSourceSData {
			public int ValueProviderId;
			public bool IsMagical;
			public bool IsPositive;

			public HPChangeByValueDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			int IHPChangeByValueDDataSourceSData.ValueProviderId => ValueProviderId;
			bool IHPChangeByValueDDataSourceSData.IsMagical => IsMagical;
			bool IHPChangeByValueDDataSourceSData.IsPositive => IsPositive;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref ValueProviderId );
				dst.Add( ref IsMagical );
				dst.Add( ref IsPositive );
				return true;
			}
		}
		#endregion

		#region Units DDatas
		/// <summary>
		/// Owner-spawn source with one unit provider DData id after the StaticData fields.
		/// </summary>
		[Guid( "053F18F5-6BB0-4395-9E69-628617CF569F" )]
		protected class SpawnOwnerDDataSourceSData : StaticData, IDataStruct, ISpawnOwnerDDataSourceSData {
			public int UnitProviderDDataId;

			public SpawnOwnerDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			int ISpawnOwnerDDataSourceSData.UnitProviderDDataId => UnitProviderDDataId;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref UnitProviderDDataId );
				return true;
			}
		}
		#endregion

		#region Time DDatas
		/// <summary>
		/// Time source: a provider id, a LifeTimeParam enum and an extra-time algorithm ID.
		/// </summary>
		[Guid( "C9412FD8-03C0-46E2-9FDB-8E89146D6B9A" )]
		protected class TimeDDataSourceSData : StaticData, IDataStruct, ITimeDDataSourceSData {
			public int ProviderId;
			public LifeTimeParam SourceTimeParam;
			public AlgorithmID ExtraTime;

			public TimeDDataSourceSData( IBinarySerializer src ) : base( src ) { }

			int ITimeDDataSourceSData.ProviderId => ProviderId;
			LifeTimeParam ITimeDDataSourceSData.SourceTimeParam => SourceTimeParam;
			AlgorithmID ITimeDDataSourceSData.ExtraTime => ExtraTime;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref ProviderId );
				// Same byte round trip as VariableModifierSData: the enum goes through a byte
				// local, and the value left there after Add is copied back into SourceTimeParam.
				byte tempSourceTimeParam = (byte) SourceTimeParam;
				dst.Add( ref tempSourceTimeParam );
				this.SourceTimeParam = (LifeTimeParam) tempSourceTimeParam;
				dst.Add( ref ExtraTime );
				return true;
			}
		}
		#endregion

		#region Logic TDispathers
		[Guid( "2E429A15-59AF-442A-82FA-1245DE27AE5C" )]
		protected class BaseRangeTDispatchSData : LogicTDispatchSData, IDataStruct, IBaseRangeTDispatchSData {
			/// <summary>
			/// Private, with an initializer of 8 and no code in this class assigning it again, so
			/// ProjectileVelocity reads 8 on every instance; the initializer runs before the base
			/// constructor.
			/// </summary>
			float projectileVelocity = 8;

			public BaseRangeTDispatchSData( IBinarySerializer src ) : base( src ) { }

			public float ProjectileVelocity => projectileVelocity;

			public override bool Serialize( IBinarySerializer dst ) {
				return false;
			}
		}

		/// <summary>
		/// Dispatcher built on FatAlgorithmSData, so FatAlgorithmSData's Serialize writes its
		/// fields before TargetDData, Predicate and ActionList.
		/// </summary>
		[Guid( "83E5BF88-BCCB-4460-AF95-826B8EE7B1A8" )]
		protected class FDispatchSData : FatAlgorithmSData, IDataStruct, IFDispatchSData {
			public int TargetDData;
			public AlgorithmID Predicate;
			public AlgorithmID[] ActionList;

			public FDispatchSData( IBinarySerializer src ) : base( src ) { }
			int IFDispatchSData.TargetDData => TargetDData;
			AlgorithmID IFDispatchSData.Predicate => Predicate;
			/// <summary>
			/// The array field ActionList is exposed under the plural name ActionLists and returned
			/// as the same array instance.
			/// </summary>
			IEnumerable<AlgorithmID> IFDispatchSData.ActionLists => ActionList;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref TargetDData );
				dst.Add( ref Predicate );
				dst.Add( ref ActionList );
				return true;
			}
		}
		#endregion

		// Low-level components
		[Guid( "969FC55A-E039-49DD-AD4E-D1284CCA82F3" )]
		protected class FatAlgorithmContextSData : StaticData, IDataStruct, IFatAlgorithmContextSData { 
			/// <summary>
			/// Two arrays of provider IDs, one for the parent context and one for the current
			/// context; the parent array is written first.
			/// </summary>
			public AlgorithmID[] ContextDDataProvidersParentContext;
			public AlgorithmID[] ContextDDataProvidersCurrentContext;

			public FatAlgorithmContextSData( IBinarySerializer src ) : base( src ) { }

			IEnumerable<AlgorithmID> IFatAlgorithmContextSData.ContextDDataProvidersParentContext => ContextDDataProvidersParentContext;
			IEnumerable<AlgorithmID> IFatAlgorithmContextSData.ContextDDataProvidersCurrentContext => ContextDDataProvidersCurrentContext;

			public override bool Serialize( IBinarySerializer dst ) {
				base.Serialize( dst );
				dst.Add( ref ContextDDataProvidersParentContext );
				dst.Add( ref ContextDDataProvidersCurrentContext );
				return true;
			}
		}

		/// <summary>
		/// Inline slot record with a parameterless constructor, serialized element by element as
		/// part of FatAlgorithmSData.CustomSlots.
		/// </summary>
		protected class SlotSData : IDataStruct, ISlotSData{
			public string Name;
			public AlgorithmID OnAction;

			public SlotSData() { }

			string ISlotSData.Name => this.Name;
			AlgorithmID ISlotSData.OnAction => this.OnAction;

			/// <summary>
			/// No base call: a slot is just Name followed by OnAction, so its length depends only
			/// on those two values.
			/// </summary>
			public bool Serialize( IBinarySerializer dst ) {
				dst.Add( ref Name );
				dst.Add( ref OnAction );
				return true;
			}
		}

		[Guid( "0A356190-A77B-4B2A-9183-769FB8201B67" )]
		protected partial class FatAlgorithmSData : StaticData, IDataStruct, IFatAlgorithmSData {
			public string Name;
			/// <summary>
			/// Id is stored already typed as ID&lt;IFatAlgorithmSData&gt;, unlike the int ids
			/// elsewhere here that are converted on read.
			/// </summary>
			public ID<IFatAlgorithmSData> Id;
			public AlgorithmID OnDoneAction;
			public AlgorithmID OnFailAction;
			public AlgorithmID OnCancelAction;
			public AlgorithmID OnFinishAction;
			/// <summary>
			/// Slots are SlotSData values, so their data sits inline in the owning record rather
			/// than under separate StaticData entries.
			/// </summary>
			public SlotSData[] CustomSlots;

			public FatAlgorithmSData( IBinarySerializer src ) : base( src ) { }

			string IFatAlgorithmSData.Name => this.Name;
			ID<IFatAlgorithmSData> IFatAlgorithmSData.Id => this.Id;
			AlgorithmID IFatAlgorithmSData.OnDoneAction => this.OnDoneAction;
			AlgorithmID IFatAlgorithmSData.OnFailAction => this.OnFailAction;
		}
	}
}
