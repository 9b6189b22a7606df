/*
 * Defines the serializable static data records that battle code reads through interfaces: impact
 * parameters, movement strategies, impact holders and algorithm function params, all nested in
 * Common. Each class keeps its values in public fields and exposes them through explicit
 * implementations of a matching interface, so a holder of the interface gets plain getters.
 * Serialize first calls the base class and then hands each field by ref to the serializer in a
 * fixed order, so that order is the record's layout. Enum fields pass through a temporary of fixed
 * width and are cast back into the field afterwards. Formula ids are stored as ints and converted
 * to ID<IFunctionSet> on each interface read.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
	public abstract partial class Common
	{
		#region Function Params
		protected partial class FatAlgorithmSData : StaticData, BinarySerializer.IDataStruct, IFatAlgorithmSData
		{
			/// <summary>
			/// These getters return the current field values, so the interface sees whatever
			/// Serialize last left in the fields.
			/// </summary>
			AlgorithmID IFatAlgorithmSData.OnCancelAction { get { return OnCancelAction; } }
			AlgorithmID IFatAlgorithmSData.OnFinishAction { get { return OnFinishAction; } }
			IEnumerable<ISlotSData> IFatAlgorithmSData.CustomSlots { get { return CustomSlots; } }

			/// <summary>
			/// Base state comes first, then name, id, the four action ids and the slot list;
			/// inserting or moving a call shifts every later field in the record.
			/// </summary>
			public override bool Serialize( BinarySerializer.IBinarySerializer dst )
			{
				base.Serialize(dst);
				dst.Add( ref Name );
				dst.Add( ref Id );
				dst.Add( ref OnDoneAction );
				dst.Add( ref OnFailAction );
				dst.Add( ref OnCancelAction );
				dst.Add( ref OnFinishAction );
				dst.Add( ref CustomSlots );
				return true;
			}
		}
		#endregion Function Params

		#region Impacts Params
		#region Params
		/// <summary>
		/// GuidAttribute fixes the value Type.GUID reports for this class regardless of its name or
		/// namespace; every class carrying the attribute here has a different GUID.
		/// </summary>
		[System.Runtime.InteropServices.Guid("1419EEA6-B308-4A08-8729-338A51FD334B")]
		protected class FloatParamSData : ImpactSData, IFloatParamSData
		{
			/// <summary>
			/// Sole payload; the record is the StaticData part followed by this float.
			/// </summary>
			public float	Value;

			public FloatParamSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			float IFloatParamSData.Value { get { return Value; } }

			public override bool Serialize( BinarySerializer.IBinarySerializer dst )
			{
				base.Serialize(dst);
				dst.Add( ref Value );
				return true;
			}
		}
		/// <summary>
		/// Same shape as FloatParamSData, carrying an int instead of a float.
		/// </summary>
		[System.Runtime.InteropServices.Guid("25217D10-2E24-4AD8-922F-9C8878C38DED")]
		protected class IntParamSData : ImpactSData, IIntParamSData
		{
			public int	Value;

			public IntParamSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			int IIntParamSData.Value { get { return Value; } }

			public override bool Serialize( BinarySerializer.IBinarySerializer dst )
			{
				base.Serialize(dst);
				dst.Add( ref Value );
				return true;
			}
		}
		#endregion Params
		#region Base
			#region Abstract
		/// <summary>
		/// Abstract base for movement strategies; each subclass appends its own fields after
		/// ControllerProviderId and SpeedFunctionId, so those two always precede the subclass
		/// fields.
		/// </summary>
		[System.Runtime.InteropServices.Guid("132E1968-7DB4-49BE-A717-B1A7906B39B3")]
		protected abstract class BehaviourStrategySData : ImpactSData, IBehaviourStrategySData
		{
			public int	ControllerProviderId;
			public int	SpeedFunctionId;

			protected BehaviourStrategySData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			int IBehaviourStrategySData.ControllerProviderId { get { return ControllerProviderId; } }
			/// <summary>
			/// DeserializeFrom builds a new ID&lt;IFunctionSet&gt; from the stored int on every
			/// read; the field stays a plain int, and that int is what Serialize passes along.
			/// </summary>
			ID<IFunctionSet> IBehaviourStrategySData.SpeedFunctionId { get { return ID<IFunctionSet>.DeserializeFrom( SpeedFunctionId ); } }

			public override bool Serialize( BinarySerializer.IBinarySerializer dst )
			{
				base.Serialize(dst);
				dst.Add( ref ControllerProviderId );
				dst.Add( ref SpeedFunctionId );
				return true;
			}
		}
		#endregion Abstract
		/// <summary>
		/// Adds a follow distance and a flag after the base strategy fields, in that order.
		/// </summary>
		[System.Runtime.InteropServices.Guid("B3EE4857-1884-4BAC-90A9-475BE35AD593")]
		protected class ControllerSlaveStrategySData : BehaviourStrategySData, IControllerSlaveStrategySData
		{
			public float	Distance;
			public bool		IgnoreUnitSize;

			public ControllerSlaveStrategySData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			float IControllerSlaveStrategySData.Distance { get { return Distance; } }
			bool IControllerSlaveStrategySData.IgnoreUnitSize { get { return IgnoreUnitSize; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add(ref Distance);
				dst.Add(ref IgnoreUnitSize);
				return true;
			}
		}
		/// <summary>
		/// Adds an origin provider id and two floats after the base strategy fields; the Add order
		/// here is OriginProviderId, MovingZoneRadius, StepDistance.
		/// </summary>
		[System.Runtime.InteropServices.Guid("A7FD694C-5BB3-4033-9345-FBEE0B29FA84")]
		protected class PanicStrategySData : BehaviourStrategySData, IPanicStrategySData
		{
			public int		OriginProviderId;
			public float	MovingZoneRadius;
			public float	StepDistance;

			public PanicStrategySData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			int IPanicStrategySData.OriginProviderId { get { return OriginProviderId; } }
			float IPanicStrategySData.MovingZoneRadius { get { return MovingZoneRadius; } }
			float IPanicStrategySData.StepDistance { get { return StepDistance; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref OriginProviderId );
				dst.Add( ref MovingZoneRadius );
				dst.Add( ref StepDistance );
				return true;
			}
		}
		/// <summary>
		/// Implements IDataStruct directly instead of deriving from StaticData, so it has no base
		/// part to serialize; DamageModifySData passes it to the serializer as one field.
		/// </summary>
		protected class DamageModifyParams : BinarySerializer.IDataStruct, IDamageModifyParams
		{
			public DamageModifyType		DamageType;
			public AbilityAffection		Affection;
			public UnitClassValue		ClassMask;
			public bool					FromCasterOnly;

			/// <summary>
			/// Parameterless, so the fields start at their defaults until Serialize or direct
			/// assignment sets them.
			/// </summary>
			public DamageModifyParams() { }

			DamageModifyType IDamageModifyParams.DamageType { get { return DamageType; } }
			AbilityAffection IDamageModifyParams.Affection { get { return Affection; } }
			UnitClassValue IDamageModifyParams.ClassMask { get { return ClassMask; } }
			bool IDamageModifyParams.FromCasterOnly { get { return FromCasterOnly; } }

			/// <summary>
			/// Not an override, since there is no base Serialize. Each field is copied into a
			/// temporary, passed by ref, then cast back, so the same code sends the current value
			/// and takes up whatever the serializer leaves in the temporary.
			/// </summary>
			public bool Serialize( BinarySerializer.IBinarySerializer dst )
			{
				int classTmp;
				byte tmp;

				// ClassMask travels in an int slot but is narrowed to a byte before the call and
				// again after it, so only values 0 to 255 come through unchanged.
				classTmp = (byte)ClassMask.Value;
				dst.Add( ref classTmp );
				// Replaces ClassMask with a new UnitClassValue built from the temporary, not the
				// instance that was there before.
				ClassMask = new UnitClassValue( (UnitClassType)(byte)classTmp );

				// DamageType and Affection each go through a one-byte temporary, in that order
				// after ClassMask.
				tmp = (byte)DamageType;
				dst.Add( ref tmp );
				DamageType = (DamageModifyType)tmp;

				tmp = (byte)Affection;
				dst.Add( ref tmp );
				Affection = (AbilityAffection)tmp;
				
				dst.Add( ref FromCasterOnly );
				return true;
			}
		}

		/// <summary>
		/// Percent or flat damage modifier whose amount comes from a formula id, filtered by the
		/// nested DamageModifyParams.
		/// </summary>
		[System.Runtime.InteropServices.Guid("891C0CC7-B6EB-4F32-99CC-6219080F44EE")]
		protected class DamageModifySData : ImpactSData, IDamageModifySData
		{
			public DamageModifyParams	ModifyParams;
			public InfluenceType		Influence;
			public bool					IsPercent;
			public int					ValueFunctionId;
			public float				ModifyValueByStatusStack;

			public DamageModifySData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			/// <summary>
			/// Returns the nested params object itself, typed as its interface.
			/// </summary>
			IDamageModifyParams IDamageModifySData.ModifyParams { get { return ModifyParams; } }
			InfluenceType IDamageModifySData.Influence { get { return Influence; } }
			bool IDamageModifySData.IsPercent { get { return IsPercent; } }
			ID<IFunctionSet> IDamageModifySData.ValueFunctionId { get { return ID<IFunctionSet>.DeserializeFrom( ValueFunctionId ); } }
			float IDamageModifySData.ModifyValueByStatusStack { get { return ModifyValueByStatusStack; } }

			/// <summary>
			/// Influence is declared second but serialized last as one byte; the layout follows the
			/// Add calls, not the field declarations.
			/// </summary>
			public override bool Serialize( BinarySerializer.IBinarySerializer dst )
			{
				byte tmp;

				base.Serialize(dst);
				dst.Add( ref ModifyParams );
				dst.Add( ref IsPercent );
				dst.Add( ref ValueFunctionId );
				dst.Add( ref ModifyValueByStatusStack );

				tmp = (byte)Influence;
				dst.Add( ref tmp );
				Influence = (InfluenceType)tmp;
				return true;
			}
		}
		/// <summary>
		/// Both values are algorithm references, serialized Direction then Velocity after the base
		/// part.
		/// </summary>
		[System.Runtime.InteropServices.Guid("E786D3EB-F8F1-4899-9C6A-07BDCEF5D982")]
		protected class DirectionForceFieldSData : ImpactSData, IDirectionForceFieldSData
		{
			public AlgorithmID	Direction;
			public AlgorithmID	Velocity;

			public DirectionForceFieldSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			AlgorithmID IDirectionForceFieldSData.Direction { get { return Direction; } }
			AlgorithmID IDirectionForceFieldSData.Velocity { get { return Velocity; } }

			public override bool Serialize( BinarySerializer.IBinarySerializer dst )
			{
				base.Serialize(dst);
				dst.Add( ref Direction );
				dst.Add( ref Velocity );
				return true;
			}
		}
		/// <summary>
		/// A trajectory provider id followed by two algorithm references, in the order the fields
		/// are declared.
		/// </summary>
		[System.Runtime.InteropServices.Guid("36A06755-3D7B-4F8C-96AA-A4E0F45C51C2")]
		protected class PositionForceFieldSData : ImpactSData, IPositionForceFieldSData
		{
			public int			TrajectoryProviderId;
			public AlgorithmID	Velocity;
			public AlgorithmID	Border;

			public PositionForceFieldSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			int IPositionForceFieldSData.TrajectoryProviderId { get { return TrajectoryProviderId; } }
			AlgorithmID IPositionForceFieldSData.Velocity { get { return Velocity; } }
			AlgorithmID IPositionForceFieldSData.Border { get { return Border; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref TrajectoryProviderId );
				dst.Add( ref Velocity );
				dst.Add( ref Border );
				return true;
			}
		}
		/// <summary>
		/// Carries the same three value fields as DamageModifySData without the params and
		/// influence, serialized IsPercent, ValueFunctionId, ModifyValueByStatusStack.
		/// </summary>
		[System.Runtime.InteropServices.Guid("1B4F0B83-E908-47F8-9915-9F9FCDAE2734")]
		protected class HealModifySData : ImpactSData, IHealModifySData
		{
			public bool			IsPercent;
			public int			ValueFunctionId;
			public float		ModifyValueByStatusStack;

			public HealModifySData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			bool IHealModifySData.IsPercent { get { return IsPercent; } }
			ID<IFunctionSet> IHealModifySData.ValueFunctionId { get { return ID<IFunctionSet>.DeserializeFrom(ValueFunctionId); } }
			float IHealModifySData.ModifyValueByStatusStack { get { return ModifyValueByStatusStack; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref IsPercent );
				dst.Add( ref ValueFunctionId );
				dst.Add( ref ModifyValueByStatusStack );
				return true;
			}
		}
		/// <summary>
		/// A dispel flag followed by an int array of impact types.
		/// </summary>
		[System.Runtime.InteropServices.Guid("D02DCDFE-6B13-4AD5-848A-19F55EB6BC74")]
		protected class ImmunitySData : ImpactSData, IImmunitySData
		{
			public bool					Dispell;
			public int[]				ImpactTypes;

			public ImmunitySData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			bool IImmunitySData.Dispell { get { return Dispell; } }
			/// <summary>
			/// Returns the array itself; if ImpactTypes was never set the getter yields null rather
			/// than an empty sequence.
			/// </summary>
			IEnumerable<int> IImmunitySData.ImpactTypes { get { return ImpactTypes; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref Dispell );
				dst.Add( ref ImpactTypes );
				return true;
			}
		}
		/// <summary>
		/// Single byte payload after the base part.
		/// </summary>
		[System.Runtime.InteropServices.Guid("CC522199-91AB-40F0-87EF-2E0BC09868B5")]
		protected class PlayAnimationSData : ImpactSData, IPlayAnimationSData
		{
			public byte	Animation;

			public PlayAnimationSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			byte IPlayAnimationSData.Animation { get { return Animation; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref Animation );
				return true;
			}
		}
		[System.Runtime.InteropServices.Guid("16ECC962-2EC5-4590-BE5A-33FE89DAE26A")]
		protected class PolymorphSData : ImpactSData, IPolymorphSData
		{
			/// <summary>
			/// Held as a short, so an id outside -32768 to 32767 cannot be stored here.
			/// </summary>
			public short			UnitDescriptionID;
			public byte				StartAnimationID;
			public byte				DeathAnimationID;
			public bool				LockUseAbilities;
			public InitRestrictions	Restrictions;

			public PolymorphSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			short IPolymorphSData.UnitDescriptionID { get { return UnitDescriptionID; } }
			byte IPolymorphSData.StartAnimationID { get { return StartAnimationID; } }
			byte IPolymorphSData.DeathAnimationID { get { return DeathAnimationID; } }
			bool IPolymorphSData.LockUseAbilities { get { return LockUseAbilities; } }
			IInitRestrictions IPolymorphSData.Restrictions { get { return Restrictions; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref UnitDescriptionID );
				dst.Add( ref StartAnimationID );
				dst.Add( ref DeathAnimationID );
				dst.Add( ref LockUseAbilities );
				// Restrictions goes last, passed as one nested value after the two animation bytes
				// and the lock flag.
				dst.Add( ref Restrictions );
				return true;
			}
		}
		[System.Runtime.InteropServices.Guid("248B775B-D128-4B14-9CDA-E71495127DD6")]
		protected class RotateSData : ImpactSData, IRotateSData
		{
			public int			TrajectoryProviderId;

			public RotateSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			int IRotateSData.TrajectoryProviderId { get { return TrajectoryProviderId; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref TrajectoryProviderId );
				return true;
			}
		}
		/// <summary>
		/// Percent or flat change to one RpgParameter, with the amount from a formula id.
		/// </summary>
		[System.Runtime.InteropServices.Guid("0C52A18E-B0EA-4547-8248-B1578ECB7CB8")]
		protected class RpgParameterModifierSData : ImpactSData, IRpgParameterModifierSData
		{
			public bool			IsPercent;
			public int			FunctionId;
			public RpgParameter	RpgParameter;
			public float		ModifyValueByStatusStack;

			public RpgParameterModifierSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			bool IRpgParameterModifierSData.IsPercent { get { return IsPercent; } }
			ID<IFunctionSet> IRpgParameterModifierSData.FunctionId { get { return ID<IFunctionSet>.DeserializeFrom(FunctionId); } }
			/// <summary>
			/// The field and the enum type share the name RpgParameter; this. selects the field,
			/// and Common.RpgParameter below names the type.
			/// </summary>
			RpgParameter IRpgParameterModifierSData.RpgParameter { get { return this.RpgParameter; } }
			float IRpgParameterModifierSData.ModifyValueByStatusStack { get { return ModifyValueByStatusStack; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				byte tmp;

				base.Serialize(dst);
				dst.Add( ref IsPercent );
				dst.Add( ref FunctionId );

				// The parameter goes as one byte between FunctionId and ModifyValueByStatusStack.
				tmp = (byte)this.RpgParameter;
				dst.Add( ref tmp );
				this.RpgParameter = (Common.RpgParameter)tmp;

				dst.Add( ref ModifyValueByStatusStack );
				return true;
			}
		}
		/// <summary>
		/// Only a formula id, converted to ID&lt;IFunctionSet&gt; when read through the interface.
		/// </summary>
		[System.Runtime.InteropServices.Guid("2829F7FF-02C5-40CB-AFED-8E12484A9F34")]
		protected class ShieldSData : ImpactSData, IShieldSData
		{
			public int		ShieldFormulaId;

			public ShieldSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			ID<IFunctionSet> IShieldSData.ShieldFormulaId { get { return ID<IFunctionSet>.DeserializeFrom(ShieldFormulaId); } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref ShieldFormulaId );
				return true;
			}
		}
		/// <summary>
		/// Status check parameters come before the dispel flag in the record.
		/// </summary>
		[System.Runtime.InteropServices.Guid("F1868C6D-E82A-47FB-9F97-CD641F1C7915")]
		protected class StatusImmunitySData : ImpactSData, IStatusImmunitySData
		{
			public StatusCheckParamsData	ImmunityParams;
			public bool						Dispell;

			public StatusImmunitySData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			IStatusCheckParams IStatusImmunitySData.ImmunityParams { get { return ImmunityParams; } }
			bool IStatusImmunitySData.Dispell { get { return Dispell; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref ImmunityParams );
				dst.Add( ref Dispell );
				return true;
			}
		}

		/// <summary>
		/// Derives from ImpactHolderSData, so base.Serialize writes Impact, Offset, OneTime and
		/// RestartOnChangeStack before ImpactActiveTime and ImpactPeriod.
		/// </summary>
		[System.Runtime.InteropServices.Guid("8408EE2E-CCC8-4181-BFEE-AF62ADC62AD0")]
		protected class ContinuousImplactHolderSData : ImpactHolderSData, IContinuousImplactHolderSData
		{
			public AlgorithmID	ImpactActiveTime;
			public AlgorithmID	ImpactPeriod;

			public ContinuousImplactHolderSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			AlgorithmID IContinuousImplactHolderSData.ImpactActiveTime { get { return this.ImpactActiveTime; } }
			AlgorithmID IContinuousImplactHolderSData.ImpactPeriod { get { return this.ImpactPeriod; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref ImpactActiveTime );
				dst.Add( ref ImpactPeriod );
				return true;
			}
		}
		/// <summary>
		/// Derives from StaticData, not ImpactSData, so holders and impacts are separate branches;
		/// the two holder subclasses extend it.
		/// </summary>
		[System.Runtime.InteropServices.Guid("307DCE3C-925C-496A-B55F-D435324FD685")]
		protected class ImpactHolderSData : StaticData, IImpactHolderSData
		{
			public AlgorithmID	Impact;
			public DeltaTime	Offset;
			public bool			OneTime;
			public bool			RestartOnChangeStack;

			public ImpactHolderSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			AlgorithmID IImpactHolderSData.Impact { get { return this.Impact; } }
			DeltaTime IImpactHolderSData.Offset { get { return this.Offset; } }
			bool IImpactHolderSData.OneTime { get { return this.OneTime; } }
			bool IImpactHolderSData.RestartOnChangeStack { get { return this.RestartOnChangeStack; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref Impact );
				dst.Add( ref Offset );
				dst.Add( ref OneTime );
				dst.Add( ref RestartOnChangeStack );
				return true;
			}
		}
		/// <summary>
		/// Appends one Period algorithm reference after the four holder fields.
		/// </summary>
		[System.Runtime.InteropServices.Guid("5110191A-7B1E-4200-932D-B9CF94FAD13A")]
		protected class InstantaneousImpactHolderSData : ImpactHolderSData, IInstantaneousImpactHolderSData
		{
			public AlgorithmID	Period;

			public InstantaneousImpactHolderSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			AlgorithmID IInstantaneousImpactHolderSData.Period { get { return this.Period; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref Period );
				return true;
			}
		}

		/// <summary>
		/// Adds no fields and does not override Serialize, so base.Serialize in every impact class
		/// runs StaticData's version directly.
		/// </summary>
		[System.Runtime.InteropServices.Guid("F721F2E3-C7BB-4F0F-91B4-5CEFD257D3EC")]
		protected class ImpactSData : StaticData, IImpactSData
		{
			public ImpactSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }
		}

		/// <summary>
		/// Adjusts cooldowns of the abilities selected by SlotType and SlotTypeIds, by Value as
		/// percent or flat, or straight to zero when ToZero is set.
		/// </summary>
		[System.Runtime.InteropServices.Guid("354B8B53-E6D4-4A94-9AAE-4E7813FEA985")]
		protected class AbilityCooldownModifierSData : ImpactSData, IAbilityCooldownModifierSData
		{
			public bool				IsPercent;
			public float			Value;
			public AbilitySlotType	SlotType;
			public int[]			SlotTypeIds;
			public bool				ToZero;

			public AbilityCooldownModifierSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			bool IAbilityCooldownModifierSData.IsPercent { get { return IsPercent; } }
			float IAbilityCooldownModifierSData.Value { get { return Value; } }
			AbilitySlotType IAbilityCooldownModifierSData.SlotType { get { return SlotType; } }
			/// <summary>
			/// Returns the array itself as IList&lt;int&gt;, so callers can overwrite elements
			/// through the indexer, while Add or Remove throw NotSupportedException because arrays
			/// are fixed-size.
			/// </summary>
			IList<int> IAbilityCooldownModifierSData.SlotTypeIds { get { return SlotTypeIds; } }
			bool IAbilityCooldownModifierSData.ToZero { get { return ToZero; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				int tmp;

				base.Serialize(dst);
				dst.Add( ref IsPercent );
				dst.Add( ref Value );

				// SlotType travels in an int slot but is narrowed to a byte on both sides; if the
				// serializer put 300 in tmp, SlotType would become 44.
				tmp = (byte)SlotType;
				dst.Add( ref tmp );
				SlotType = (AbilitySlotType)(byte)tmp;

				dst.Add( ref SlotTypeIds );
				dst.Add( ref ToZero );
				return true;
			}
		}
		/// <summary>
		/// Selects abilities by slot type and ids, then carries a signal string and a completion
		/// state.
		/// </summary>
		[System.Runtime.InteropServices.Guid("7F5C40CC-9274-4813-AD91-8777E7DE2334")]
		protected class AbilitySignalAndCompleteSData : ImpactSData, IAbilitySignalAndCompleteSData
		{
			public AbilitySlotType		SlotType;
			public int[]				SlotTypeIds;
			public string				Signal;
			public AbilityCompleteState	CompleteState;

			public AbilitySignalAndCompleteSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			AbilitySlotType IAbilitySignalAndCompleteSData.SlotType { get { return SlotType; } }
			IEnumerable<int> IAbilitySignalAndCompleteSData.SlotTypeIds { get { return SlotTypeIds; } }
			string IAbilitySignalAndCompleteSData.Signal { get { return Signal; } }
			AbilityCompleteState IAbilitySignalAndCompleteSData.CompleteState { get { return CompleteState; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				int tmp;

				base.Serialize(dst);

				tmp = (byte)SlotType;
				dst.Add( ref tmp );
				SlotType = (AbilitySlotType)(byte)tmp;

				dst.Add( ref SlotTypeIds );
				dst.Add( ref Signal );

				// Unlike SlotType, CompleteState keeps its full int width with no byte narrowing.
				tmp = (int)CompleteState;
				dst.Add( ref tmp );
				CompleteState = (AbilityCompleteState)tmp;
				return true;
			}
		}
		/// <summary>
		/// Slot type and two slot ids, then a replace-time algorithm reference; the slot type is
		/// narrowed to a byte as in the classes above.
		/// </summary>
		[System.Runtime.InteropServices.Guid("631744E5-3E48-4DFF-97CD-77E6537AA9F2")]
		protected class AbilitySlotReplaceSData : ImpactSData, IAbilitySlotReplaceSData
		{
			public AbilitySlotType	SlotType;
			public int				FromSlotTypeId;
			public int				ToSlotTypeId;
			public AlgorithmID		ReplaceTime;

			public AbilitySlotReplaceSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			AbilitySlotType IAbilitySlotReplaceSData.SlotType { get { return SlotType; } }
			int IAbilitySlotReplaceSData.FromSlotTypeId { get { return FromSlotTypeId; } }
			int IAbilitySlotReplaceSData.ToSlotTypeId { get { return ToSlotTypeId; } }
			AlgorithmID IAbilitySlotReplaceSData.ReplaceTime { get { return ReplaceTime; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				int tmp;

				base.Serialize(dst);

				tmp = (byte)SlotType;
				dst.Add( ref tmp );
				SlotType = (AbilitySlotType)(byte)tmp;

				dst.Add( ref FromSlotTypeId );
				dst.Add( ref ToSlotTypeId );
				dst.Add( ref ReplaceTime );
				return true;
			}
		}
		/// <summary>
		/// HP change driven by separate physical and magical formula ids plus a data source id and
		/// a change type.
		/// </summary>
		[System.Runtime.InteropServices.Guid("3C37DC71-F30A-4A1D-BD8F-02E941FCC039")]
		protected class ChangeHPSData : ImpactSData, IChangeHPSData
		{
			public float		ModifyValueByStatusStack;
			public bool			RestrictNotyfy;
			public int			PhysicalHpChangeFormulaId;
			public int			MagicalHPChangeFormulaId;
			public int			ChangeHpDataSource;
			public ChangeHPType ChangeType;

			public ChangeHPSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			float IChangeHPSData.ModifyValueByStatusStack { get { return ModifyValueByStatusStack; } }
			bool IChangeHPSData.RestrictNotyfy { get { return RestrictNotyfy; } }
			ID<IFunctionSet> IChangeHPSData.PhysicalHPChangeFormulaId { get { return ID<IFunctionSet>.DeserializeFrom( PhysicalHpChangeFormulaId ); } }
			ID<IFunctionSet> IChangeHPSData.MagicalHPChangeFormulaId { get { return ID<IFunctionSet>.DeserializeFrom( MagicalHPChangeFormulaId ); } }
			int IChangeHPSData.ChangeHpDataSource { get { return ChangeHpDataSource; } }
			ChangeHPType IChangeHPSData.ChangeType { get { return ChangeType; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				byte tmp;

				base.Serialize(dst);
				dst.Add( ref ModifyValueByStatusStack );
				dst.Add( ref RestrictNotyfy );
				// Magical is passed before Physical, the reverse of the field and interface order,
				// and the record layout follows this call order.
				dst.Add( ref MagicalHPChangeFormulaId );
				dst.Add( ref PhysicalHpChangeFormulaId );
				dst.Add( ref ChangeHpDataSource );

				// ChangeType goes last as one byte.
				tmp = (byte)ChangeType;
				dst.Add( ref tmp );
				ChangeType = (ChangeHPType)tmp;
				return true;
			}
		}
		/// <summary>
		/// Carries only the status check parameters that pick what to dispel.
		/// </summary>
		[System.Runtime.InteropServices.Guid("B3BD4A3A-88DF-430A-A403-432173A4B51A")]
		protected class DispellSData : ImpactSData, IDispellSData
		{
			public		StatusCheckParamsData			StatusParams;

			public DispellSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			IStatusCheckParams IDispellSData.StatusParams { get { return StatusParams; } }

			public override bool Serialize(BinarySerializer.IBinarySerializer dst)
			{
				base.Serialize(dst);
				dst.Add( ref StatusParams );
				return true;
			}
		}
		[System.Runtime.InteropServices.Guid("FD626C3D-82B7-482D-820B-9AAB55806372")]
		protected partial class ResetAbilityToCooldownSData : ImpactSData, IResetAbilityToCooldownSData
		{
			/// <summary>
			/// Slot type and ids select the abilities; Cooldown is an algorithm reference for the
			/// cooldown to apply.
			/// </summary>
			public AbilitySlotType	SlotType;
			public int[]			SlotTypeIds;
			public AlgorithmID		Cooldown;

			public ResetAbilityToCooldownSData( BinarySerializer.IBinarySerializer src ) : base( src ) { }

			AbilitySlotType IResetAbilityToCooldownSData.SlotType { get { return SlotType; } }
			/// <summary>
			/// Like AbilityCooldownModifierSData, exposes the array itself, so element writes
			/// through the IList reach SlotTypeIds.
			/// </summary>
			IList<int> IResetAbilityToCooldownSData.SlotTypeIds { get { return SlotTypeIds; } }
			AlgorithmID IResetAbilityToCooldownSData.Cooldown { get { return Cooldown; } }
		}
		#endregion Base
		#endregion Impacts Params
	}
}
