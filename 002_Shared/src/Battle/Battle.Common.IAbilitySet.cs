using Shared.BinarySerializer;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Shared.Battle
{

	public abstract partial class Common
	{
		/// <summary>
		/// You can use this structure to serialize/deserialize data from slot.
		/// </summary>
		/// <example>
		/// public void Serialize(Ifaces.IBinarySerializer serializer)
		/// {
		///		Ifaces.Common.SlotState.Add(serializer, ref mSlotsData);
		/// }
		/// </example>
		public struct SlotState
		{
			/// <summary>
			/// Specify slot type where this slot is.
			/// </summary>
			public AbilitySlotType slotType;

			/// <summary>
			/// Id of slot. Actual instance id. Max byte is 31.
			/// </summary>
			public Int32 Id1;

			/// <summary>
			/// Auxiliary data of each slotType. Have very limited range -16..15.
			/// </summary>
			/// <remarks>
			///	Specify using by slotType needs:
			///	<para>AbilitySlotType.Active - active ability subslot id</para>
			///	<para>Look ResourceData.AbilitySlotData.SlotType for more info</para>
			///	<para>AbilitySlotType.SummonersPower - id of summoner's power</para>
			///	<para>AbilitySlotType.AutoAttack - id of attack ability</para>
			///	<para>AbilitySlotType.SlotSynonims - id of precoted slot</para>
			///	<para>Look Id1 for slot types to get what slot will be precoted</para>
			/// </remarks>
			public Int32 Id2;
			
			/// <summary>
			/// Time of cooldown or time of end of synonims preplace.
			/// </summary>
			public Time time;
			
			/// <summary>
			/// Is this slot replacement or not.
			/// When SlotType is SlotSynonims then Id1 is fromSlot and Id2 is toSlot.
			/// </summary>
			public bool IsSynonim;

			/// <summary>
			/// CreateAbilitySlotState helper function.
			/// Factory to create AbilitySlotState filled with parameters.
			/// </summary>
			/// <param name="slotType">Specify slot type where this slot is.</param>
			/// <param name="id1">Id of slot. Actual instance id. Max byte is 31.</param>
			/// <param name="id2">Auxiliary data of each slotType. Have very limited range -16..15.
			/// </param>
			/// <param name="time">Time of cooldown or time of end of synonims preplace.</param>
			/// <param name="isSynonim">Is this slot replacement or not.</param>
			public SlotState(AbilitySlotType slotType, int id1, int id2, Time time
				, bool isSynonim)
			{
				this.slotType = slotType;
				this.Id1 = id1;
				this.Id2 = id2;
				this.time = time;
				this.IsSynonim = isSynonim;
			}


			/// <summary>
			/// Compares all five fields, so any difference in time or synonym flag counts as a
			/// change to sync.
			/// </summary>
			public bool Differ(SlotState state)
			{
				return state.slotType != this.slotType
						|| state.Id1 != this.Id1
						|| state.Id2 != this.Id2
						|| state.time != this.time
						|| state.IsSynonim != this.IsSynonim;
			}
			/// <summary>
			/// Serialize/Deserialize slots array.
			/// </summary>
			/// <param name="serializer">Serialization interface. Read/Write specification you use in local parameter.</param>
			/// <param name="data">Readonly SlotState array data from ability set. Will be created from
			/// serializer in case of deserialization.
			/// </param>
			public static void Add(Shared.BinarySerializer.IBinarySerializer serializer, ref SlotState[] data)
			{
				// Wire format per slot is a 16-bit packed word followed by the time.
				if (serializer.isReader())
				{
					int length = 0;
					serializer.Add(ref length);
					// With length 0 the caller's array is left as it was and no elements are read.
					if (length > 0)
					{
						data = new SlotState[length];
					}
					for (int i = 0; i < length; i++)
					{
						byte slotType = 0;
						SByte id1 = 0;
						SByte id2 = 0;
						Time time = Time.Zero;
						bool isSynonim = false;
						UInt16 packed = 0;
						serializer.Add(ref packed);
						serializer.Add(ref time);

						// Bits 0-2 hold slotType, 3-8 Id1, 9-14 Id2, and bit 15 the synonym flag.
						slotType = (byte)(packed & 0x7);
						// The 6-bit mask gives 0..63, so negative ids do not come back negative;
						// for example an Id2 of -1 reads back as 63.
						id1 = (SByte)((packed >> 3) & 0x3f);
						id2 = (SByte)((packed >> 9) & 0x3f);
						isSynonim = ((packed & 0x8000) != 0);
						SlotState val = new SlotState((AbilitySlotType)slotType, id1, id2, time, isSynonim);
						data[i] = val;
					}
				}
				else
				{
					int length = (data != null) ? data.Length : 0;
					serializer.Add(ref length);
					for (int i = 0; i < length; i++)
					{
						SlotState state = data[i];
						// Shifted ids are not masked, so an Id1 above 63 spills into the Id2 bits,
						// and an Id2 above 63 spills into the flag bit.
						UInt16 packed = (byte)state.slotType;
						packed |= (UInt16)(state.Id1 << 3);
						packed |= (UInt16)(state.Id2 << 9);
						if (state.IsSynonim)
						{
							packed |= 0x8000;
						}
						serializer.Add(ref packed);
						// Time is written separately from the packed word, so its range is not
						// limited by the packing.
						serializer.Add(ref state.time);
					}
				}
			}
		}

		/// <summary>
		/// Helper class to hold slot synonim info.
		/// </summary>
		public class SlotSynonim
		{
			/// <summary>
			/// Enabler to notify caller about slot change.
			/// </summary>
			public bool Notify;

			/// <summary>
			/// Constructor with params to precast slot.
			/// </summary>
			public SlotSynonim(AbilitySlotType slotType, int slotTypeId, int fromSlotTypeId, Time tillTime)
			{
				SlotType = slotType;
				SlotTypeId = slotTypeId;
				ReplaceTo(fromSlotTypeId, tillTime);
			}

			/// <summary>
			/// Readonly slot type info.
			/// </summary>
			public AbilitySlotType SlotType { get; private set; }

			/// <summary>
			/// Specify slot id of type SlotType replaced by SynonimSlotTypeId.
			/// </summary>
			public int SlotTypeId { get; private set; }
			
			/// <summary>
			/// Instructs which synonim slot id is active.
			/// </summary>
			public int SynonimSlotTypeId { get; private set; }
			
			/// <summary>
			/// Specify till time for synonim replacement.
			/// </summary>
			public Time ReplaceTillTime { get; private set; }
			
			/// <summary>
			/// Updates to new synonim slot id.
			/// </summary>
			/// <param name="fromSlotTypeId">Changed slot id.</param>
			/// <param name="tillTime">Time for which slot id is changed.</param>
			public void ReplaceTo(int fromSlotTypeId, Time tillTime)
			{
				SynonimSlotTypeId = fromSlotTypeId;
				ReplaceTillTime = tillTime;
			}
			
			/// <summary>
			/// Reset synonim state if time is expired.
			/// </summary>
			public bool Reset()
			{
				// Clears only the end time; the synonym entry stays in the list, and
				// GetSynonimSlot then ignores it because zero is never after the tick start.
				if (ReplaceTillTime != Time.Zero)
				{
					ReplaceTillTime = Time.Zero;
					return true;
				}
				return false;
			}
			
			/// <summary>
			/// Fills SlotState for serialization.
			/// </summary>
			/// <returns>SlotState instance which is serializable.</returns>
			public SlotState GetSerializedData()
			{
				// For a synonym, Id1 is the replaced slot and Id2 is the slot that now stands in
				// for it; SetData reads them in that order.
				return new SlotState(this.SlotType, this.SlotTypeId, this.SynonimSlotTypeId
					, this.ReplaceTillTime, true);
			}
		}

		/// <summary>
		/// Helper class to hold Abilities set of character.
		/// Holds and supervise slots to period update.
		/// </summary>
		protected class AbilitySet : IAbilitySet
		{
			/// <summary>
			/// Store caster unit's ability set.
			/// </summary>
			private readonly IAbilitySetData mSetData;
			private readonly IWorld mWorld;
			private readonly IActiveRunes mActiveRunes;
			
			/// <summary>
			/// Immutable data of ability slots as is.
			/// </summary>
			private AbilitySlot[][] mSlots = new AbilitySlot[5][];
			
			/// <summary>
			/// Mutable data. Synonims replace slot by another someone. For boss armor set.
			/// </summary>
			private List<SlotSynonim> mSynonims;

			/// <summary>
			/// Set once the first synonym is added and never cleared, so synonym lookup stays on
			/// after a reset.
			/// </summary>
			private bool mHasSynonims;
			/// <summary>
			/// Defines some ability slots to serialization process.
			/// </summary>
			private List<AbilitySlot> mSerializableSlots;

			private float mAttackSpeed;
			private float mCooldownReduction;

			private short mSummonersPowerId = -1;

			/// <summary>
			/// Create AbilitySet instance.
			/// </summary>
			/// <param name="data">Read-only data about ability set.</param>
			public AbilitySet(IAbilitySetData data, IWorld world, IActiveRunes activeRunes
					, short summonersPowerId)
			{
				mSetData = data;
				mWorld = world;
				mActiveRunes = activeRunes;
				mSummonersPowerId = summonersPowerId;
				// Slots are built here, so the summoner's power id must be assigned first.
				AppendSlots();
			}

			/// <summary>
			/// Append slots from AbilitySlotData of ability unit.
			/// </summary>
			private void AppendSlots()
			{
				if (mSetData != null)
				{
					foreach (var slot in mSetData.Slots)
					{
						AddSlot(slot);
					}
				}
				// The summoner's power gets a single slot of its own, so it does not count into
				// the set data.
				if (this.mSummonersPowerId > 0)
				{
					var summpoData = mWorld.SummonersPower.GetSlotData(this.mSummonersPowerId);
					if (summpoData != null)
					{
						AddSlot(summpoData, 1);
					}
				}
			}

			/// <summary>
			/// maxSlots &lt; 0 sizes the array by counting same-typed entries in the set data; the
			/// first slot of a type fixes the array length.
			/// </summary>
			private void AddSlot(IAbilitySlotData slot, int maxSlots = -1)
			{
				var slotTypeIndex = (int)slot.SlotType - 1; // From 1.
				if (slotTypeIndex < 0 || slotTypeIndex >= mSlots.Length)
				{
					DBG.Diagnostics.Assert(false, "Wrong ability slot type {0}", slot.SlotType);
					return;
				}
				var slots = mSlots[slotTypeIndex];
				if (slots == null)
				{
					var slotsCount = maxSlots;
					if (slotsCount < 0)
					{
						// This path needs mSetData to be non-null, which holds for slots coming
						// from the set data.
						slotsCount = this.mSetData.Slots.Count(elem => elem.SlotType == slot.SlotType);
					}
					slots = new AbilitySlot[slotsCount];
					mSlots[slotTypeIndex] = slots;
				}
				var abilitySlot = new AbilitySlot(slot, mActiveRunes);
				// If the array is already full the new slot is dropped from the array, yet a
				// public one is still added for serialization.
				for (int count = slots.Length, i = 0; i < count; i++)
				{
					if (slots[i] == null)
					{
						slots[i] = abilitySlot;
						break;
					}
				}

				if (abilitySlot.IsPublic)
				{
					if (mSerializableSlots == null)
					{
						mSerializableSlots = new List<AbilitySlot>();
					}
					mSerializableSlots.Add(abilitySlot);
				}
			}

			private AbilitySlot[] GetSlots(AbilitySlotType slotType)
			{
				var slotTypeIndex = (int)slotType - 1; // From 1.
				if (slotTypeIndex < 0 || slotTypeIndex >= mSlots.Length)
				{
					DBG.Diagnostics.Assert(false, "Wrong ability slot type {0}", slotType);
					return null;
				}
				return mSlots[slotTypeIndex];
			}

	#region IAbilitySet
			public IAbilitySetData AbilitiySetData
			{
				get { return mSetData; }
			}

			public short SummonersPowerId
			{
				get { return mSummonersPowerId; }
				// The setter does nothing, so the id stays as given to the constructor.
				set { }
			}

			public bool IsValid
			{
				get
				{
					return mSetData != null;
				}
			}

			public bool StartAbility(AbilitySlotType slotType, int slotTypeId, Time time)
			{
				var slot = this.GetAbilitySlot(slotType, slotTypeId, true);
				if (slot == null)
				{
					return false;
				}
				// Reports a change only for public slots, since only those are synced.
				return slot.ApplyAbility(time) && slot.IsPublic;
			}

			private bool ProcessSlots(AbilitySlotType slotType
					, ReadOnlyCollection<int> slotTypeIds, Func<AbilitySlot, bool> slotProcessor)
			{
				if (slotProcessor == null || slotTypeIds == null)
				{
					return false;
				}
				bool result = false;
				for (int j = slotTypeIds.Count, i = 0; i < j; i++)
				{
					// Synonyms are ignored here, so cooldown changes go to the real slot id.
					var slot = GetAbilitySlot(slotType, slotTypeIds[i], false);
					if (slot == null)
					{
						// One unknown id stops the whole batch and returns false, even if earlier
						// slots were already changed.
						return false;
					}
					// Non-short-circuit OR, so every slot is processed whatever the earlier
					// results were.
					result |= slotProcessor(slot) && slot.IsPublic;
				}
				return result;
			}

			public bool ReduceCooldown(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeIds
				, float reducement, bool isPercent)
			{
				return ProcessSlots(slotType, slotTypeIds, (slot) => slot.ReduceCooldown(this.mWorld.TickStart
						, reducement, isPercent));
			}
			public bool ReduceCooldownToZero(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeIds)
			{
				return ProcessSlots(slotType, slotTypeIds
						, (slot) => slot.ReduceCooldownToZero(this.mWorld.TickStart));
			}
			public bool ResetAbilityToGlobalCooldown(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeIds)
			{
				return ProcessSlots(slotType, slotTypeIds
						, (slot) => slot.ResetAbilityToGlobalCooldown(this.mWorld.TickStart));
			}

			public bool ResetAbilityToCooldown(AbilitySlotType slotType
					, ReadOnlyCollection<int> slotTypeIds, DeltaTime cooldown)
			{
				return ProcessSlots(slotType, slotTypeIds
						, (slot) => slot.ResetAbilityToCooldown(this.mWorld.TickStart, cooldown));
			}

			public int[] GetSlotTypeIds(AbilitySlotType slotType)
			{
				var slots = GetSlots(slotType);
				if (slots == null)
				{
					// An unknown or empty slot type gives an empty array, not null.
					return new int[0];
				}
				int length = slots.Length;
				var dataArray = new int[length];
				for (int i = 0; i < length; i++)
				{
					var slot = slots[i];
					// Empty positions show as -1.
					dataArray[i] = (slot != null) ? slot.SlotTypeId : -1;
				}
				return dataArray;
			}

			public IAbilitySlotInfo GetSlotInfo(AbilitySlotType slotType, int slotTypeId)
			{
				return GetAbilitySlot(slotType, slotTypeId, true);
			}

			public IAbilitySlotInfo GetSlotInfo(AbilitySlotType slotType, int slotTypeId
					, bool useSynonyms)
			{
				return GetAbilitySlot(slotType, slotTypeId, useSynonyms);
			}

			private AbilitySlot GetAbilitySlot(AbilitySlotType slotType, int slotTypeId
					, bool useSynonyms)
			{
				var slots = GetSlots(slotType);
				if (slots == null)
				{
					return null;
				}
				if (useSynonyms && this.mHasSynonims)
				{
					// Redirects to the synonym slot only while its replacement has not expired.
					slotTypeId = this.GetSynonimSlot(slotType, slotTypeId);
				}
				for (int length = slots.Length, i = 0; i < length; i++)
				{
					var slot = slots[i];
					if (slot != null && slot.SlotTypeId == slotTypeId)
					{
						return slot;
					}
				}
				DBG.Diagnostics.Assert(false, "Wrong ability slot type id {0}", slotTypeId);
				return null;
			}

			private int GetSynonimSlot(AbilitySlotType slotType, int slotTypeId)
			{
				Time tillTime;
				var synonim = GetSynonimSlot(slotType, slotTypeId, out tillTime);
				// Expired or self-mapping synonyms leave the id as it was.
				if (synonim != slotTypeId && tillTime > mWorld.TickStart)
				{
					slotTypeId = synonim;
				}
				return slotTypeId;
			}

			/// <summary>
			/// Returns the synonym id and its end time even if expired; callers must check tillTime
			/// themselves.
			/// </summary>
			public int GetSynonimSlot(AbilitySlotType slotType, int slotTypeId, out Time tillTime)
			{
				tillTime = Time.Zero;
				if (mSynonims == null)
				{
					return slotTypeId;
				}
				SlotSynonim synonim = null;

				for (int length = mSynonims.Count, i = 0; i < length; i++)
				{
					synonim = mSynonims[i];
					if (synonim.SlotType == slotType && synonim.SlotTypeId == slotTypeId)
					{
						tillTime = synonim.ReplaceTillTime;
						return synonim.SynonimSlotTypeId;
					}
				}
				return slotTypeId;
			}

			public bool Tick()
			{
				var currentTime = this.mWorld.TickStart;
				bool anyNotifies = false;
				for (int length = mSlots.Length, i = 0; i < length; i++)
				{
					var slots = mSlots[i];
					if (slots == null)
					{
						continue;
					}
					for (int length1 = slots.Length, j = 0; j < length1; j++)
					{
						var slot = slots[j];
						if (slot == null)
						{
							continue;
						}
						// Every slot is ticked, but only changes on public slots count toward the
						// result.
						anyNotifies |= slot.Tick(currentTime) && slot.IsPublic;
					}
				}
				return anyNotifies;
			}

			/// <summary>
			/// Serialize all data.
			/// </summary>
			/// <returns>AbilitySlotState struct array to be serialize.</returns>
			public SlotState[] GetSerializableData()
			{
				int lengthSlots = (this.mSerializableSlots != null) ? this.mSerializableSlots.Count : 0;
				int lengthSynonim = (this.mSynonims != null) ? this.mSynonims.Count : 0;
				// Public slots come first, then synonyms; SetData tells them apart by the
				// IsSynonim flag, not by position.
				var arr = new SlotState[lengthSlots + lengthSynonim];
				for (int i = 0; i < lengthSlots; i++)
				{
					arr[i] = this.mSerializableSlots[i].GetSerializedData();
				} 
				for (int i = 0; i < lengthSynonim; i++)
				{
					arr[lengthSlots + i] = this.mSynonims[i].GetSerializedData();
				}
				return arr;
			}

			/// <summary>
			/// Updates runtime slots of ability set.
			/// </summary>
			/// <param name="data">Serializable data saved. [It may different on version reason].</param>
			public void SetData(SlotState[] data)
			{
				if (data == null)
				{
					return;
				}
				for (int length = data.Length, i = 0; i < length; i++)
				{
					var slotState = data[i];
					if (!slotState.IsSynonim)
					{
						// Id1 is the slot id and Id2 the active item index, as written by
						// AbilitySlot.GetSerializedData.
						var abilitySlot = GetAbilitySlot(slotState.slotType, slotState.Id1, false);
						if (abilitySlot != null)
						{
							abilitySlot.SetSlotState(slotState.time, slotState.Id2);
						}
					}
					else
					{
						// Id2 and Id1 are swapped back to match SlotSynonim.GetSerializedData,
						// where Id1 is the replaced slot.
						ReplaceSlot(slotState.slotType, slotState.Id2, slotState.Id1, slotState.time);
					}
				}
			}
			
			/// <summary>
			/// Replaces slot by baked.
			/// </summary>
			/// <param name="slotType">Type of both slots.</param>
			/// <param name="fromSlotTypeId">Slot id for synonim.</param>
			/// <param name="toSlotTypeId">Slot id changes by synonim.</param>
			/// <param name="tillTime">Time to replacement.</param>
			/// <returns>Return true if replacement is succeeded.</returns>
			public bool ReplaceSlot(AbilitySlotType slotType, int fromSlotTypeId
					, int toSlotTypeId, Time tillTime)
			{
				var fromSlot = GetAbilitySlot(slotType, fromSlotTypeId, false);
				var toSlot = GetAbilitySlot(slotType, toSlotTypeId, false);
				return ReplaceSlot(fromSlot, toSlot, tillTime);
			}

			/// <summary>
			/// Each replaced slot keeps at most one synonym entry; a repeat call updates the target
			/// and end time in place.
			/// </summary>
			private bool ReplaceSlot(AbilitySlot fromSlot, AbilitySlot toSlot, Time tillTime)
			{
				if (fromSlot == null || toSlot == null)
				{
					return false;
				}
				if (this.mSynonims == null)
				{
					this.mSynonims = new List<SlotSynonim>();
				}
				bool found = false;
				SlotSynonim synonim = null;

				for (int length = mSynonims.Count, i = 0; i < length; i++)
				{
					synonim = mSynonims[i];
					if (synonim.SlotType == toSlot.SlotType && synonim.SlotTypeId == toSlot.SlotTypeId)
					{
						synonim.ReplaceTo(fromSlot.SlotTypeId, tillTime);
						found = true;
						break;
					}
				}
				if (!found)
				{
					synonim = new SlotSynonim(toSlot.SlotType, toSlot.SlotTypeId
						, fromSlot.SlotTypeId, tillTime);
					mSynonims.Add(synonim);
					mHasSynonims = true;
				}
				// Listeners are told about the replaced slot, not about the slot standing in for
				// it.
				toSlot.NotifyChangeAbility();
				return true;
			}

			/// <summary>
			/// Resets compilled synonim replacements.
			/// </summary>
			/// <returns>True if something is resetted.</returns>
			public bool ResetSlotsReplacement()
			{
				if (this.mSynonims == null)
				{
					return false;
				}
				SlotSynonim synonim = null;
				bool result = false;
				for (int length = mSynonims.Count, i = 0; i < length; i++)
				{
					synonim = mSynonims[i];
					if (synonim.Reset())
					{
						result = true;
						// The name fromSlot here refers to the replaced slot, whose synonym was
						// just cleared.
						var fromSlot = GetAbilitySlot(synonim.SlotType
							, synonim.SlotTypeId, false);
						if (fromSlot != null)
						{
							fromSlot.NotifyChangeAbility();
						}
					}
				}
				return result;
			}
	#endregion IAbilitySet

			public void SetCooldownReductionParams(float attackSpeed, float cooldownReduction)
			{
				mAttackSpeed = attackSpeed;
				mCooldownReduction = cooldownReduction;
				UpdateSlotsCooldownModificator();
			}

			private void UpdateSlotsCooldownModificator()
			{
				UpdateSlotsCooldownModificator(AbilitySlotType.Active);
			}

			private void UpdateSlotsCooldownModificator(AbilitySlotType slotType)
			{
				var slots = GetSlots(slotType);

				if (slots == null)
				{
					return;
				}

				for (int length = slots.Length, i = 0; i < length; i++ )
				{
					var slot = slots[i];
					if (slot != null)
					{
						slot.SetCooldownModificator(CooldownModificator(slot.IsAttack));
					}

				}
			}

			private float CooldownModificator(bool isAttack)
			{
				float cooldownModificator = 1.0f;

				if (isAttack)
				{
					// An attack speed of 2 halves the cooldown (modifier 0.5); a zero speed gives
					// infinity, which Max does not clamp.
					cooldownModificator /= mAttackSpeed;
				}
				else
				{
					// A reduction of 0.3 gives 0.7; anything at or above 1 is clamped to 0, which
					// means no cooldown.
					cooldownModificator -= mCooldownReduction;
				}

				cooldownModificator = Math.Max(0f, cooldownModificator);

				return cooldownModificator;
			}


			/// <summary>
			/// Core part. Class to hold ability state. Ability for both slots vary base.
			/// </summary>
			private class AbilitySlot : IAbilitySlotInfo
			{
				private readonly IAbilitySlotData mSlotData;
				private readonly List<AbilitySlotItem> mSlotItems = new List<AbilitySlotItem>();
				private float mCooldownModificator = 1f;

				public AbilitySlot(IAbilitySlotData slotData, IActiveRunes activeRunes)
				{
					this.ActiveItemId = 0;
					this.mSlotData = slotData;
					if (slotData.SlotItems != null)
					{
						foreach (var item in slotData.SlotItems)
						{
							mSlotItems.Add(new AbilitySlotItem(item, activeRunes));
						}
					}
					Readiness = Time.Zero;
				}
				

		#region IAbilitySlotInfo
				public int ActiveItemId { get; private set; } // Active slot element of Items.
				public DeltaTime GlobalCooldown { get { return this.mSlotData.GlobalCooldown; } }
				public Time Readiness { get; private set; }
				public AbilitySlotType SlotType { get { return this.mSlotData.SlotType; } }
				public int SlotTypeId { get { return this.mSlotData.SlotTypeId; } }
				public bool IsPublic { get { return this.mSlotData.SlotType == AbilitySlotType.Active
									|| this.mSlotData.SlotType == AbilitySlotType.SummonersPower; } }
				bool IsComboAbility { get { return this.mSlotData.IsComboAbility; } }
				public int ItemsCount
				{
					get { return mSlotItems.Count; }
				}
				public IIAbilitySlotItemInfo GetItem(int id)
				{
					return mSlotItems[id];
				}
				bool IsFirst
				{
					get
					{
						// Combo position flags: item 0 is the first step, Count-1 the last, and a
						// single item means no combo.
						return this.ActiveItemId == 0 && this.mSlotItems.Count > 0;
					}
				}

				bool IsLast
				{
					get
					{
						return this.ActiveItemId == this.mSlotItems.Count - 1
									&& this.mSlotItems.Count > 0;
					}
				}
				bool IsSingle
				{
					get
					{
						return this.ActiveItemId == 0 && this.mSlotItems.Count == 1;
					}
				}
				AbilitySlotItem ActiveSlot
				{
					get
					{
						return (ActiveItemId >= 0 && ActiveItemId < this.mSlotItems.Count) 
								? mSlotItems[ActiveItemId] : null;
					}
				}
				public int AbilityId
				{
					get
					{
						var activeSlot = this.ActiveSlot;
						return (activeSlot != null) ? activeSlot.AbilityId : -1;
					}
				}
				public DeltaTime Cooldown
				{
					get
					{
						var activeSlot = this.ActiveSlot;
						return (activeSlot != null && activeSlot.AbilityData != null) 
								?  activeSlot.AbilityData.Cooldown : DeltaTime.Zero;
					}
				}
				public bool IsAttack
				{
					get
					{
						var activeSlot = this.ActiveSlot;
						return (activeSlot != null && activeSlot.AbilityData != null) 
								?  activeSlot.AbilityData.IsAttack : false;
					}
				}

				public bool IsSelfMove
				{
					get
					{
						var activeSlot = this.ActiveSlot;
						return (activeSlot != null && activeSlot.AbilityData != null) 
									?  activeSlot.AbilityData.IsSelfMove : false;
					}
				}

				public bool CanIgnoreSelfMoveRestriction
				{
					get
					{
						AbilitySlotItem activeSlot = this.ActiveSlot;
						return (activeSlot != null && activeSlot.AbilityData != null)
								? activeSlot.AbilityData.CanIgnoreSelfMoveRestriction : false;
					}
				}

				public bool IsPassive
				{
					get
					{
						var activeSlot = this.ActiveSlot;
						return (activeSlot != null && activeSlot.AbilityData != null) 
									?  activeSlot.AbilityData.IsPassive : false;
					}
				}

				public bool IsForceCast
				{
					get
					{
						var activeSlot = this.ActiveSlot;
						return (activeSlot != null && activeSlot.AbilityData != null) 
									?  activeSlot.AbilityData.IsForceCast : false;
					}
				}

				public ITargetSelectorData TargetSelector
				{
					get
					{
						var activeSlot = this.ActiveSlot;
						return (activeSlot != null && activeSlot.AbilityData != null) 
									?  activeSlot.AbilityData.TargetSelectorData : null;
					}
				}
				/// <summary>
				/// Start ability slot.
				/// </summary>
				/// <param name="time">Time when casting is started.</param>
				/// <returns>True if ability state is chanced by one else return false.</returns>
				public bool ApplyAbility(Time time)
				{
					// The global cooldown is added only after the last combo step; for example,
					// Cooldown 2s plus global 1s with modifier 0.5 gives 1.5s.
					DeltaTime addingCooldown = ((IsLast) ? Cooldown + GlobalCooldown : Cooldown) * mCooldownModificator;
					return SetSlotState(time + addingCooldown, GetNextItem());
				}

				public bool SetSlotState(Time time)
				{
					return SetSlotState(time, this.ActiveItemId);
				}

				public bool SetSlotState(Time time, int id)
				{
					bool result = false;
					// Notifies and returns true only when the readiness time or the item index
					// actually changes.
					if (this.Readiness != time)
					{
						Readiness = time;
						result = true;
					}
					if (ActiveItemId != id)
					{
						ActiveItemId = id;
						result = true;
					}
					if (result)
					{
						NotifyChangeAbility();
					}
					return result;
				}

				public bool ReduceCooldown(Time currentTime, float reducement, bool isPercent)
				{
					if (reducement <= 0)
					{
						return false;
					}
					if (isPercent)
					{
						// Percent values are 0..100, with anything above 100 clamped to 100; a 50%
						// cut of 4s remaining leaves 2s.
						reducement /= 100;
						if (reducement > 1)
						{
							reducement = 1f;
						}

						SetSlotState(currentTime + (Readiness - currentTime) * (1f - reducement));
						return true;

					}
					var changedCooldown = this.Readiness - currentTime;

					changedCooldown += DeltaTime.FromSeconds(-reducement);

					// If the cut exceeds the remaining time, the slot is ready now.
					if (changedCooldown < DeltaTime.Zero)
					{
						changedCooldown = DeltaTime.Zero;
					}

					Time endTime = currentTime + changedCooldown;
					SetSlotState(endTime);
					return true;
				}

				public bool ReduceCooldownToZero(Time currentTime)
				{
					// Time.Zero makes the slot ready at once but keeps the current combo step.
					SetSlotState(Time.Zero);
					return true;
				}

		#endregion

				public bool CanCast(Time time)
				{
					return this.AbilityId >= 0 && time >= this.Readiness;
				}

				internal bool Tick(Time time)
				{
					if (IsSingle)
					{
						return false;
					}
					// A combo step that is not used within ActiveTimeout after becoming ready
					// drops back to step 0 with the global cooldown.
					if (time >= Readiness)
					{
						AbilitySlotItem activeSlot = ActiveSlot;
						if (activeSlot == null)
						{
							return false;
						}
						if (time >= Readiness + activeSlot.ActiveTimeout)
						{
							if (ActiveItemId != 0)
							{
								ResetAbilityToGlobalCooldown(time);
								return true;
							}
						}
					}
					return false;
				}

				public bool ResetAbilityToGlobalCooldown(Time time)
				{
					return ResetAbilityToCooldown(time, this.GlobalCooldown);
				}

				public bool ResetAbilityToCooldown(Time time, DeltaTime cooldown)
				{
					// A slot still on cooldown is not reset.
					if (this.Readiness > time)
					{
						return false;
					}
					var addingCooldown = cooldown * this.mCooldownModificator;
					// Always returns to the first combo item.
					return SetSlotState(time + addingCooldown, 0);
				}

				public void NotifyChangeAbility()
				{
					if (OnActiveAbilityChanged != null)
					{
						OnActiveAbilityChanged(SlotType, SlotTypeId);
					}
				}

				int GetNextItem()
				{
					int newActiveItem = this.ActiveItemId;
					// Moves on through the combo and wraps to 0 after the last item.
					if (!IsSingle && !IsLast)
					{
						newActiveItem++;
					}
					else
					{
						newActiveItem = 0;
					}
					return newActiveItem;
				}

				public event System.Action<AbilitySlotType, int> OnActiveAbilityChanged;

				public SlotState GetSerializedData()
				{
					return new SlotState(this.SlotType, this.SlotTypeId, this.ActiveItemId
						, this.Readiness, false);
				}

				public void SetCooldownModificator(float cooldownModificator)
				{
					mCooldownModificator = cooldownModificator;
				}

				private class AbilitySlotItem : IIAbilitySlotItemInfo
				{
					private readonly DeltaTime mActiveTimeout;
					private readonly IAbilitySlotItemData mSlotItemData;

					private readonly IActiveRunes mActiveRunes;

					public AbilitySlotItem(IAbilitySlotItemData itemData, IActiveRunes activeRunes)
					{
						mSlotItemData = itemData;
						mActiveTimeout = itemData.ActiveTimeout;
						mActiveRunes = activeRunes;
						LoadAbilityRes();
					}

			#region IIAbilitySlotItemInfo
					/// <summary>
					/// Get cast Ability ID.
					/// </summary>
					public int AbilityId { get { return mSlotItemData.AbilityId; } }
					public DeltaTime Cooldown { get { return (this.AbilityData != null)
																? this.AbilityData.Cooldown : DeltaTime.Zero; } }
					public ITargetSelectorData TargetSelector { get {
							return (this.AbilityData == null) ? null : this.AbilityData.TargetSelectorData; } }
					public DeltaTime ActiveTimeout { get { return mSlotItemData.ActiveTimeout; } }

					public IAbilityData AbilityData { get; private set; }
			#endregion IIAbilitySlotItemInfo

					private void LoadAbilityRes()
					{
						// A negative ability id leaves AbilityData null, and every derived
						// property falls back to its default.
						if (this.AbilityId < 0)
						{
							return;
						}
						ResourceID abilId = ResourceFactory.Instance.GetAbilityResourceId(this.AbilityId);
						
						if(abilId.IsValid)
						{					
							this.AbilityData = new AbilityData(ResourceFactory.Instance.Build<AbilityResData>(abilId)
								, this.mActiveRunes);
						}
					}
				}
			}
		}

		/// <summary>
		/// Essential command set for different subclasses.
		/// </summary>
		protected partial class SizelessCommandSet : ICommandQueueReader, ICommandQueue, ICommandRoot, ICommandSet
		{
			private System.Collections.Generic.Queue<ICommand> mCommands;
			private ID<LogicTick> mTickId;
			private IDSource<ICommand> mIDSource;

			public SizelessCommandSet()
			{ }

			public SizelessCommandSet Init(IDSource<ICommand> idSource)
			{
				mIDSource = idSource;
				return this;
			}

			protected void Free()
			{
				// Returns the queue to the pool; Prepare must run again before the next Push.
				Pool.Queues<ICommand>.Free(ref mCommands);
				mIDSource = null;
			}

			public virtual void Prepare(IWorldView world)
			{
				this.mTickId = world.TickId;
				if(mCommands == null)
				{
					mCommands = Pool.Queues<ICommand>.Allocate();
				}
				// The queue must be drained through PopAll each tick before it is prepared again.
				DBG.Diagnostics.Assert(mCommands.Count == 0);
			}

			public ID<LogicTick> TickId
			{
				get
				{
					return this.mTickId;
				}
			}

			public void Push(ICommand cmd)
			{
				if (cmd != null)
				{
					// Binds the command to this set, through which it can read the tick id, before
					// it is queued.
					cmd.Init(this);
					mCommands.Enqueue(cmd);
				}
			}

			/// <summary>
			/// Does nothing, so commands come out in the order they were pushed.
			/// </summary>
			public void Sort() {}

			/// <summary>
			/// Dequeues lazily, so commands are removed only as the caller enumerates.
			/// </summary>
			public System.Collections.Generic.IEnumerable<ICommand> PopAll()
			{
				while (mCommands.Count > 0)
				{
					yield return mCommands.Dequeue();
				}
			}
		}
	}
}
