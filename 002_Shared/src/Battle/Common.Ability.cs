/*
 * Declares shared battle ability vocabulary: enums for targeting shapes, slot kinds, damage and
 * HP-change flags, comparison operators and ability flags, GUID string constants naming algorithm
 * types and dynamic-data registrations, and interfaces that describe abilities and their slots.
 * IAbilitySData refers to algorithms by AlgorithmID for an ability's actions, cooldown, cast time,
 * lifetime and triggers. IAbilityResData holds resource references with boolean flags, and
 * IAbilityData exposes the cooldown as a DeltaTime. Slot data groups ability items under a global
 * cooldown, and IAbilitySlotInfo adds runtime readiness, the active item and a change event.
 */
using System;
using DBG;
using System.Collections.Generic;
using Shared.BinarySerializer;
using Shared.Protocol;
using UnityEngine;
using Shared.Battle;
using System.Security.Cryptography;

namespace Shared.Battle
{
	public abstract partial class Common
	{	
		protected enum DistanceSortType
		{
		    Ignore,
		    Nearest,
		    Farthest,
		}

		protected enum EaseCurve
		{
			Linear,
		    Begin,
		    End,
		    Reversed,
		}

		public enum AreaOfEffectType
		{
		    SingleTarget,
			Direction,
			DirectionAOE,
			DirectionAOEDynamicOffset,
			CircleAOE,
			CircleSectorAOE,
			CircleSectorAOEDynamicOffset,
			WallAOE,
		}
	
		/// <summary>
		/// Bit flags in a byte: Attack | Spell gives 0x03, and None (0) means neither is set.
		/// </summary>
		[Flags]
		public enum AbilityAffection : byte
		{
			None = 0,
			Attack = 0x01,
			Spell = 0x02,
		}

		/// <summary>
		/// Used as a named integer constant rather than a set of choices; casting the member to int
		/// gives 7.
		/// </summary>
		protected enum FogBushConst
		{
			VISIBILITY_BUSH_BIT = 7,
		}

		public enum FxLookDirection : byte
		{
			None,
			ToCaster,
			FromCaster,
		}

		/// <summary>
		/// Bit flags: Physical is 1 and Magical is 2, so a modifier for both is 3.
		/// </summary>
		[Flags]
		public enum DamageModifyType : byte
		{
			None            = 0,
			Physical        = 1 << 0,
			Magical         = 1 << 1,
		}

		public enum CharacterRole
		{
			Undefined = 0,
			Warrior = 1,
			Assasin = 2,
			Specialist = 3
		}

		public enum GrowthModel
		{
			PVP,
			PVE
		}

		/// <summary>
		/// Static impact data combining a slot selection (SlotType plus SlotTypeIds) with a Signal
		/// string and the AbilityCompleteState to apply.
		/// </summary>
		protected interface IAbilitySignalAndCompleteSData : IImpactSData, IStaticData
		{
			AbilitySlotType SlotType { get; }
			IEnumerable<int> SlotTypeIds { get; }

			string Signal { get; }
			AbilityCompleteState CompleteState { get; }
		}

		/// <summary>
		/// Pairs the same slot selection with a Value, an IsPercent switch and a ToZero switch;
		/// SlotTypeIds is an IList here, unlike the IEnumerable in the signal interface.
		/// </summary>
		protected interface IAbilityCooldownModifierSData : IImpactSData, IStaticData
		{
			bool IsPercent { get; }
			float Value { get; }

			AbilitySlotType SlotType { get; }
			IList<int> SlotTypeIds { get; }

			bool ToZero { get; }
		}


		protected enum AbilityCompleteState
		{
			Ignore,
			Done,
			Cancel,
		}

		/// <summary>
		/// Stored in one byte, with values running from Equal at 0 to GraterOrEqual at 5.
		/// </summary>
		public enum CompareOperation : byte
		{
			Equal,
			NotEqual,
			Less,
			LessOrEqual,
			Grater,
			GraterOrEqual
		}

		/// <summary>
		/// Each member is its own bit, so kinds combine: Dot | AOE is 4 + 32 = 36, which still fits
		/// the byte base type.
		/// </summary>
		[Flags]
		protected enum ChangeHPType : byte
		{
		    Direct      = 1 << 0,
		    Indirect    = 1 << 1,
		    Dot         = 1 << 2,
		    Hot         = 1 << 3,
		    Pure        = 1 << 4,
		    AOE         = 1 << 5,
		}
	
		/// <summary>
		/// Plain sequential values, not bit masks: Attack is 0 and SelfMove is 1.
		/// </summary>
		protected enum AbilityFlags : byte
		{
			Attack,
			SelfMove,
			/// <summary>
			/// _TAGS has value 2 and Passive reuses it, so ForceCast becomes 3, AlwaysAlive 4 and
			/// _COUNT 5, the number of distinct values.
			/// </summary>
			_TAGS,
			Passive = _TAGS,
			ForceCast,
			AlwaysAlive,
			_COUNT
		}

		public enum AlgorithmsType
		{
			Abilities = 0
		}
		/// <summary>
		/// Every member is a const string, so its value is compiled into each call site; changing
		/// one means rebuilding every assembly that reads it.
		/// </summary>
		protected static class AlgorithmGuids
		{
			public const string ALGORITHM_BASE_TYPE_GUID = "1ECC41BA-92D5-4057-A391-E8D4695566E5";
			
			public const string CONSTANT_BASE_TYPE_GUID = "F05231D8-1182-481F-8D0B-672451A0B1D2";

			public const string ACTION_BASE_TYPE_GUID = "BDA907AA-B25F-4745-BD7D-8385F1774D9A";
			public const string FAT_ALGORITHM_TYPE_GUID = "CE91DFA3-54BA-440E-88DE-3F28480A0ACB";
			public const string ACTIONSSET_BASE_TYPE_GUID = "8B969A95-0C8B-4560-9EEF-CE35A413E67A";
			public const string SIMPLE_ACTIONSSET_TYPE_GUID = "B5EF5729-AF77-454E-949B-EC8DB44897DC";
			
			public const string ABILITY_MACROACTION_TYPE_GUID = "7F3177F3-F03C-414A-9D45-45CCB6ED6C8B";

			public const string T_DISPATCH_MACROACTION_TYPE_GUID = "440D4FD1-1C01-49ED-8DF3-444F9EC58A8B";
			public const string F_DISPATCH_MACROACTION_TYPE_GUID = "CDC3D6BF-4D42-4B47-B8F4-18BD246DF668";
			

			public const string PREDICATE_BASE_TYPE_GUID = "84785143-15F7-4BF6-BAA1-0CCD2025888A";
			public const string SLOT_ACTION_SET_TYPE_GUID = "66A4CA36-5B5C-45D9-8BB3-6F0461AC55BF";
			public const string TRIGGER_MACROACTION_TYPE_GUID = "14BBF1C0-8C64-4FC1-A5A5-878AB069DAA2";

			public const string DDATA_SOURCE_TYPE_GUID = "351333C1-251F-47E8-B13F-FF74D204F2B1";
			public const string DDATA_COPY_TYPE_GUID = "3C486B4C-6F8A-4D28-9DF3-A9E4216810B0";

			public const string IFAT_ALGORITHM_CONTEXT_PROVIDER_TYPE_GUID = "02B74D79-0618-428A-8FBC-B80A9711B378";
			public const string ISERVER_WORLD_PROVIDER_TYPE_GUID = "9BB379A4-0DD4-4E9F-B86A-7AB15F92A723";
			
			public const string TRUE_PREDICATE_TYPE_GUID = "6AF0AEFB-4E0C-4692-B024-1E3F8BD8F164";

			public const string CREATE_T_DISPATCH_TYPE_GUID = "64F4C7D7-09C5-4999-A5AA-F70E1168CC52";
			public const string CREATE_F_DISPATCH_TYPE_GUID = "4FEF520D-A1F3-4CDA-9F8D-5BD8A180F4A0";
			public const string CREATE_TRIGGER_TYPE_GUID = "69983741-FA6C-43F5-BFDC-3C24143DADB8";
			public const string CREATE_STATUS_TYPE_GUID = "BFEA1071-6FB0-47B8-89B3-DCB135B9946A";

			public const string F_DISPATCH_TYPE_GUID = "4575D850-347A-42EA-B4B8-7F69281027F5";

			public const string TWO_UNIVERSAL_TARGETS_TRAJECTORY_DDATA_SOURCE =
				"8B9FABB5-0300-4F65-9131-AA257400803F";
			public const string UNIVERSAL_TARGET_DDATA_SOURCE = "9466E91F-1242-4AAF-BF5D-F01F7A7B7FB5";
			public const string POINT_UNIVERSAL_TARGET_TRAJECTORY_DDATA_SOURCE =
				"BB8BE4C6-E846-4402-AC12-9D36CD50EFF0";
			
			public const string INSTANTANEOUS_MULTI_TARGET_TDISPATCH =
				"E6E89487-B0F3-4EF5-8E6E-C6F0300B3998";
			public const string INSTANTANEOUS_TDISPATCH =
				"D1A3BEC5-2FBB-4076-AA9B-CD5F5B9A9E8B";
			
			public const string FAT_ALGORITHM_CONTEXT = "F9756835-BECD-4C3A-8F24-98C2B33E77AE";
		}

		/// <summary>
		/// GUID strings for dynamic-data registration points, kept apart from the algorithm type
		/// GUIDs above.
		/// </summary>
		protected static class DynamicDataRegistrationGuids
		{
			public const string ABILITY_CASTER_REGISTRATION_GUID = "3592FAD6-75FD-4206-A291-CFDA13FB3C2C";
			public const string ABILITY_TARGET_REGISTRATION_GUID = "9FB95978-3A4A-4CE4-9EC0-54DCB7B88E66";
			public const string T_DISPATCH_TARGET_UNIT_PROVIDER = "359A1F72-22DB-4180-9C71-5CF59CE506BE";
			public const string T_DISPATCH_CURRENT_POSITION = "56586D51-3944-4B9A-9752-8CC09B9B9FE7";
			public const string F_DISPATCH_TARGET_UNIT_PROVIDER = "7B8CA4A7-59A2-413C-8B5D-952EFD6585FD";
		}

		public static class AbilityGuids
		{
			public const string ABILITY_TYPE_GUID = "C8BDDE42-BF2B-4BEE-8B20-7E6FA3347AD3";
		}

		/// <summary>
		/// __COUNT is 6, one past Special (5), so it can size an array indexed by slot type, with
		/// index 0 left for Invalid.
		/// </summary>
		public enum AbilitySlotType : byte
		{
			Invalid = 0,
			Active = 1,
			SummonersPower = 2,
			Passive = 3,
			WinLoose = 4,
			Special = 5,
			__COUNT = 6
		}

		/// <summary>
		/// Most members are AlgorithmID references rather than values: rotation, cooldown, cast
		/// duration, lifetime, start predicate and triggers are each given as an algorithm, while
		/// Flags is a raw 32-bit value.
		/// </summary>
		protected interface IAbilitySData : IFatAlgorithmSData, IStaticData
		{
			IEnumerable<AlgorithmID> ActionList { get; }
			IEnumerable<AlgorithmID> ConstantsLists { get; }
			IEnumerable<int> Variables { get; }
			IEnumerable<string> VariableNames { get; }

			AlgorithmID RotateToTarget { get; }
			AlgorithmID CoolDown { get; }
			byte   CastAnimation { get; }
			AlgorithmID CastDuration { get; }
			AlgorithmID LifeTime { get; }
			
			IList<FxActionData> FxActions { get; }

			AlgorithmID CanStartPredicate { get; }
			AlgorithmID Triggers { get; }

			UInt32  Flags { get; }

			IEnumerable<CompiledFunctionData> Formulas { get; }
		}

		/// <summary>
		/// Resource-level description: Cooldown and CISMR are resource references, and each ability
		/// flag is a plain bool.
		/// </summary>
		public interface IAbilityResData : IDataStruct, IResourceData {
			ResourceID Cooldown { get; }
			ResourceID CISMR { get; }

			bool IsAttack { get; }
			bool IsSelfMove { get; }
			bool IsPassive { get; }
			bool IsForceCast { get; }
			bool IsAlwaysAlive { get; }

			ITargetSelectorResData TargetSelector { get; }
        }

		/// <summary>
		/// Resolved form of an ability: Cooldown is a DeltaTime here instead of a ResourceID, and
		/// CanIgnoreSelfMoveRestriction appears, which the resource form lacks.
		/// </summary>
		public interface IAbilityData {
			DeltaTime Cooldown { get; }
			bool    IsAttack { get; }
			bool    IsSelfMove { get; }
			bool	CanIgnoreSelfMoveRestriction { get; }
			bool    IsPassive { get; }
			bool    IsForceCast { get; }
			bool    IsAlwaysAlive { get; }
			ITargetSelectorData TargetSelectorData { get; }
		}
		/// <summary>
		/// One slot of an ability set, identified by SlotType plus SlotTypeId, holding several
		/// items and a GlobalCooldown that is separate from each ability's own Cooldown.
		/// </summary>
		public interface IAbilitySlotData
		{
			Common.AbilitySlotType SlotType { get; }		
			int SlotTypeId { get; }
			bool IsComboAbility { get; }
			DeltaTime GlobalCooldown { get; }
			IEnumerable<IAbilitySlotItemData> SlotItems { get; }
			string OverviewHeader { get; }
			string Overview { get; }
		}

		public interface IAbilitySlotItemData
		{
			string Name { get; }
			int AbilityId { get; }
			DeltaTime ActiveTimeout { get; }
		}
		
		public interface IAbilitySetData : IDataStruct, IResourceData
		{
			IEnumerable<IAbilitySlotData> Slots {get; }
		}
		
		
		/// <summary>
		/// Runtime view of a slot: the event passes the slot type and an int when the active
		/// ability changes, CanCast is asked with a time point, Readiness is a Time point and
		/// Cooldown a DeltaTime span.
		/// </summary>
		public interface IAbilitySlotInfo
		{
			event Action<AbilitySlotType, int> OnActiveAbilityChanged;
			AbilitySlotType SlotType { get; }
			int SlotTypeId { get; }
			int ActiveItemId { get; }
			
			int AbilityId { get; }
			bool IsPublic { get; }
			Time Readiness { get; }
			DeltaTime Cooldown { get; }

			bool IsAttack { get; }
			bool IsSelfMove { get; }
			bool CanIgnoreSelfMoveRestriction { get; }
			bool IsPassive { get; }
			bool IsForceCast { get; }

            ITargetSelectorData TargetSelector { get; }

			bool CanCast(Time time);
			
			int ItemsCount {get; }
			/// <summary>
			/// Items are fetched by id, with ItemsCount giving how many the slot holds.
			/// </summary>
			IIAbilitySlotItemInfo GetItem(int id);
			DeltaTime GlobalCooldown { get; }
		}
	}
}
