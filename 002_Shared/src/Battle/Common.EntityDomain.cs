/*
 * Defines the per-entity battle components nested in Common.EntityDomain: unit speed, class flags,
 * ability slots, position and facing, overhead visual objects, strategy, team role and local time.
 * The changeable components call SetChanged only from their mutators. The incremental ones also
 * compare themselves with a previous-state instance to build a Delta, apply a received Delta, and
 * read or write a full snapshot when one is needed. Position and time are used together: a move is
 * accepted only if the entity's time has not passed the span start, and it then advances that time
 * to the span end. Both components have a FinalizeChunk that makes the current end state the start
 * of the next chunk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Vector = Geom2d.Vector;
using Rotation = Geom2d.Rotation;

namespace Shared.Battle
{
	/// <summary>
	/// Основной класс боевого мира.
	/// </summary>
	public abstract partial class Common
	{
		protected partial class EntityDomain
		{
			/// <summary>
			/// Компонент с единственным свойством Speed, которое можно собщить клиентам
			/// </summary>
			protected partial class UnitSpeedComponent : ChangeableComponent<IUnitSpeedComponent, IUnitData>, Common.IUnitSpeedComponent
			{
				/// <summary>
				/// Network-visible movement speed. It is asserted non-negative, and it marks the
				/// component changed only when the value really differs, so assigning the same
				/// speed again does not trigger a send.
				/// </summary>
				public float Speed
				{
					get { return mSpeed; }
					set
					{
						DBG.Diagnostics.Assert(value >= 0.0f);
						if (mSpeed != value)
						{
							mSpeed = value;
                            SetChanged();
						}
					}
				}

				/// <summary>
				/// Скорость при развороте
				/// </summary>
				public float SpeedUp
				{
					// Derived rather than stored, so it follows Speed without its own change flag;
					// a Speed of 8 gives 2.
					get { return Speed / 4.0f; }
				}

				/// <summary>
				/// Attack speed uses the same rule as Speed: it must be non-negative, and
				/// SetChanged is called only on a real change.
				/// </summary>
				public float AttackSpeed
				{
					get { return mAttackSpeed; }
					set
					{
						DBG.Diagnostics.Assert(value >= 0.0f);
						if (mAttackSpeed != value)
						{
							mAttackSpeed = value;
							SetChanged();
						}
					}
				}
			}

						/// <summary>
			/// Компонент с единственным свойством ClassType, которое можно собщить клиентам
			/// </summary>
			protected class UnitClassTypeComponent : ChangeableComponent<IUnitClassTypeComponent, IUnitData>, IUnitClassTypeComponent
			{
				/// <summary>
				/// Class flags kept as a UnitClassValue; ReadWrite moves them over the wire as a
				/// single byte.
				/// </summary>
				protected UnitClassValue mCurrentClassType;

				public UnitClassTypeComponent(IUnitData owner) : base(owner)
				{ }

				/// <summary>
				/// The same code path both writes and reads. A writer sends the current value as
				/// one byte and rebuilds an equal value; a reader overwrites the local byte with
				/// the one received and rebuilds the flags from it.
				/// </summary>
				protected override void ReadWrite(Shared.BinarySerializer.IBinarySerializer serializer)
				{
					byte classType = (byte)mCurrentClassType.Value;
					serializer.Add(ref classType);
					mCurrentClassType = new UnitClassValue((UnitClassMask)classType);
				}

				/// <summary>
				/// XOR with the Corpse bit flips that bit and keeps the other class bits. After
				/// UnitDied has set it, this clears it again.
				/// </summary>
				public void UnitRevived()
				{
					ClassType = new UnitClassValue((UnitClassType)((byte)mCurrentClassType.Value ^ (byte)UnitClassType.Corpse));
				}

				/// <summary>
				/// ORs in the Corpse bit and keeps the existing class bits, then goes through the
				/// ClassType setter so the change is flagged.
				/// </summary>
				public void UnitDied()
				{
					ClassType = new UnitClassValue((UnitClassType)((byte)mCurrentClassType.Value | (byte)UnitClassType.Corpse));
				}

				/// <summary>
				/// Unlike Speed, this setter calls SetChanged on every assignment, even when the
				/// value is the same.
				/// </summary>
				public UnitClassValue ClassType
				{
					get { return mCurrentClassType; }
					set { mCurrentClassType = value; SetChanged(); }
				}
			}

		    /// <summary>
			/// Компонент со сложной структурой данных, передаваемых по частям. Реализована логика приготовления заготовки, отсылки
			/// и созданию нормальных данных на клиенте Не совместима с AdvancedDataChangeableComponent по причине невозможности
			/// вытаскивания данных из созданной в ней структуры
			/// </summary>
			protected class AbilitySetComponent : IncrementallyChangeableComponent<IAbilitySetComponent, IUnitData, AbilitySetComponent, AbilitySetComponent.Delta>, IAbilitySetComponent
			{
				/// <summary>
				/// Набор способностей.
				/// 
				/// В бою есть 3 слота: left, right, and dash.
				/// Правильная последовательность вызова методов
				/// на цикле:
				/// 1. Вызовов StartAbility();
				/// 2. Затем Tick();
				/// 3. Затем считывания значений состояний.
				/// </summary>
				private AbilitySet mAbilitySet;


				/// <summary>
				/// Holds slot states received while this instance's AbilitySet reports IsValid
				/// false. ProduceDelta on another instance reads this field from its prevState as
				/// the baseline for comparison.
				/// </summary>
				public SlotState[] DummyData;
				/// <summary>
				/// When true, GetSerializableData returns null, so this component sends no slot
				/// states in deltas or full snapshots.
				/// </summary>
				private bool mRestrictSerialize;

				/// <summary>
				/// Builds an AbilitySet with null data, world and runes and power id -1, and with
				/// serialization unrestricted; no owner is attached.
				/// </summary>
				public AbilitySetComponent()
					: this(null, null, null, null, false, -1)
				{ }

				/// <summary>
				/// Создаём набор способностей юнита
				/// </summary>
				/// <param name="world">Ссылка на объект мира, в котором юнит участвует в бою (нужна для обработки способностей)</param>
				/// <param name="data">Доступные юниту способности</param>
				public AbilitySetComponent(IUnitData owner, IWorld world, IAbilitySetData data, IActiveRunes activeRunes, bool restrictSerialize, short summonersPowerId) : base(owner)
				{
					// The AbilitySet does the real ability work. Each wrapper method below
					// forwards to it and calls SetChanged only when the set reports that something
					// changed.
					mAbilitySet = new AbilitySet(data, world, activeRunes, summonersPowerId);
					mRestrictSerialize = restrictSerialize;
				}

				public AbilitySet Set
				{
					get { return mAbilitySet; }
				}

				/// <summary>
				/// Тиканье набора способностей.
				/// </summary>
				public void Tick()
				{
					// Tick must come after StartAbility within a cycle, as the AbilitySet notes
					// say; a true result from the set is the only thing that marks the component
					// changed.
					if (mAbilitySet.Tick()) SetChanged();
				}

				/// <summary>
				/// Начинает действие способности.
				/// Передаё удар информацию об атаке
				/// </summary>
				public void StartAbility(AbilitySlotType slotType, int slotTypeId, Time time)
				{
					// Forwards to the set; SetChanged is called only when the set returns true.
					if (mAbilitySet.StartAbility(slotType, slotTypeId, time)) SetChanged();
				}

				/// <summary>
				/// Applies the reduction only to the listed type ids of the slot type; isPercent
				/// tells the set whether reducement is a fraction or an absolute amount.
				/// </summary>
				public void ReduceCooldown(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeIds, float reducement, bool isPercent)
				{
					if (mAbilitySet.ReduceCooldown(slotType, slotTypeIds, reducement, isPercent)) SetChanged();
				}

				/// <summary>
				/// Forwards to the set for the listed ids and flags a change only when the set
				/// reports one.
				/// </summary>
				public void ReduceCooldownToZero(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeIds)
				{
					if(mAbilitySet.ReduceCooldownToZero(slotType, slotTypeIds)) SetChanged();
				}

				/// <summary>
				/// Forwards to the set for the listed ids and flags a change only when the set
				/// reports one.
				/// </summary>
				public void ResetAbilityToGlobalCooldown(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeIds)
				{
					if (mAbilitySet.ResetAbilityToGlobalCooldown(slotType, slotTypeIds)) SetChanged();
				}

				/// <summary>
				/// Like ResetAbilityToGlobalCooldown, but the caller supplies the cooldown length.
				/// </summary>
				public void ResetAbilityToCooldown(AbilitySlotType slotType, ReadOnlyCollection<int> slotTypeIds, DeltaTime cooldown)
				{
					if (mAbilitySet.ResetAbilityToCooldown(slotType, slotTypeIds, cooldown)) SetChanged();
				}

				/// <summary>
				/// Заменяет слот (и тип способности)
				/// </summary>
				public void ReplaceSlot(AbilitySlotType slotType, int fromSlotTypeId, int toSlotTypeId, Time tillTime)
				{
					// The replacement lasts until tillTime; GetSynonimSlot reports the replacing
					// id and that end time.
					if (mAbilitySet.ReplaceSlot(slotType, fromSlotTypeId, toSlotTypeId, tillTime)) SetChanged();
				}

				public void ResetSlotsReplacement()
				{
					if (mAbilitySet.ResetSlotsReplacement()) SetChanged();
				}

				/// <summary>
				/// The delta is built from the current slot states and the previous state's
				/// DummyData, not from that instance's AbilitySet.
				/// </summary>
				protected override Delta ProduceDelta(Common.EntityDomain.AbilitySetComponent prevState)
				{
					return new Delta(GetSerializableData(), prevState.DummyData);
				}

				/// <summary>
				/// Goes through ApplyData, so an instance whose AbilitySet is not valid stores the
				/// data in DummyData instead of applying it.
				/// </summary>
				protected override void ApplyDelta(ref Delta delta)
				{
					ApplyData(delta.Data);
				}

				/// <summary>
				/// One method for both directions. A reader decodes the slot array and applies it;
				/// a writer sends the current states, which are null when the set is invalid or
				/// serialization is restricted.
				/// </summary>
				protected override void ReadWriteFull(Shared.BinarySerializer.IBinarySerializer serializer)
				{
					SlotState[] data = null;
					if (serializer.isReader())
					{
						SlotState.Add(serializer, ref data);
						ApplyData(data);
					}
					else
					{
						data = GetSerializableData();
						SlotState.Add(serializer, ref data);
					}
				}

				/// <summary>
				/// Returns null when the set is invalid or mRestrictSerialize is on; everything
				/// else comes from the set.
				/// </summary>
				private SlotState[] GetSerializableData()
				{
					return mAbilitySet.IsValid && !mRestrictSerialize ? mAbilitySet.GetSerializableData() : null;
				}

				/// <summary>
				/// A valid set takes the data directly. Otherwise the array is kept in DummyData to
				/// serve as the baseline for later deltas.
				/// </summary>
				private void ApplyData(SlotState[] data)
				{
					if (mAbilitySet.IsValid)
						mAbilitySet.SetData(data);
					else
						DummyData = data;
				}

				public int[] GetSlotTypeIds(AbilitySlotType slotType)
				{
					return mAbilitySet.GetSlotTypeIds(slotType);
				}

				public IAbilitySlotInfo GetSlotInfo(AbilitySlotType slotType, int slotTypeId)
				{
					return mAbilitySet.GetSlotInfo(slotType, slotTypeId);
				}

				public IAbilitySlotInfo GetSlotInfo(AbilitySlotType slotType, int slotTypeId, bool useSynonyms)
				{
					return mAbilitySet.GetSlotInfo(slotType, slotTypeId, useSynonyms);
				}

				/// <summary>
				/// Получить синоним слота (для щитов, находящихся в травке)
				/// Нельзя возвращать кортежи
				/// </summary>
				/// <param name="slotType">Тип слота</param>
				/// <param name="slotTypeId">Текущий Ид типа</param>
				/// <returns>Кортеж: Ид типа, время окончания действия замены слота</returns>
				public int GetSynonimSlot(AbilitySlotType slotType, int slotTypeId, out Time tillTime)
				{
					// tillTime comes back through the out parameter next to the returned id, as
					// the summary asks for in place of a tuple.
					return mAbilitySet.GetSynonimSlot(slotType, slotTypeId, out tillTime);
				}

				public void SetCooldownReductionParams(float attackSpeed, float cooldownReduction)
				{
					// Passed straight to the set and does not call SetChanged; any visible effect
					// shows up on a later Tick or cooldown call that reports a change.
					mAbilitySet.SetCooldownReductionParams(attackSpeed, cooldownReduction);
				}

				/// <summary>
				/// Carries only the slot states that changed, or the whole array when there is no
				/// usable baseline.
				/// </summary>
				public struct Delta : Shared.BinarySerializer.IDataStruct
				{
					public SlotState[] Data;

					public Delta(SlotState[] newData, SlotState[] oldData)
					{
						Data = null; //Чтобы компилятор не ругался на использование неинициализированного параметра
						Data = SetDelta(newData, oldData);
					}

					/// <summary>
					/// With no old array, or an old array longer than the new one, the full new
					/// array is returned. Otherwise the result keeps, in order, each new element
					/// that differs from the old one at the same index, plus every element past the
					/// old length. Example: old and new both have 3 slots and only index 1 differs,
					/// so the result is a one-element array. With no differences the result is
					/// null.
					/// </summary>
					private SlotState[] SetDelta(SlotState[] newData, SlotState[] oldData)
					{
						if (oldData == null || oldData.Length > newData.Length)
						{
							return newData;
						}

						List<SlotState> list = null;

						for (int i = 0; i < newData.Length; ++i)
						{
							SlotState newElem = newData[i];
							if (i < oldData.Length)
							{
								SlotState oldElem = oldData[i];

								if (!newElem.Differ(oldElem))
								{
									continue;
								}
							}

							if (list == null)
							{
								list = new List<SlotState>();
							}

							list.Add(newElem);
						}

						return list != null ? list.ToArray() : null;
					}

					/// <summary>
					/// Slot states are read or written through SlotState.Add in both directions; it
					/// always returns true.
					/// </summary>
					public bool Serialize(Shared.BinarySerializer.IBinarySerializer serializer)
					{
						SlotState.Add(serializer, ref Data);
						return true;
					}
				}
			}

			/// <summary>
			/// Компонент, данные которого состоят из: географическая позиция (x, y на карте) и направление (в каком направлении смотрит юнит)
			/// Компонент умеет передавать пропущенные состояния позиции при быстрой отсылке явных изменений (например только что пришедший на поле бой объект)
			/// Предполагается что пропущенные состояния используются только для отображения
			/// </summary>
			protected class RegularPositionComponent : IncrementallyChangeableComponent<IRegularPositionComponent, IEntityData, RegularPositionComponent, RegularPositionComponent.Delta>, IRegularPositionComponent
			{
				/// <summary>
				/// Holds a position step between two next positions and the final facing, packed
				/// into a few bytes per update.
				/// </summary>
				public struct Delta : Shared.BinarySerializer.IDataStruct
				{
					public Geom2d.Vector mDeltaPos;

					/// <summary>
					/// Финальный вектор. Вычисляется из нескольких
					/// углов поворота. Ограничиваем точность до 1 байта.
					/// </summary>
					private Geom2d.Rotation mFinalRotation;

					public Delta(Geom2d.Vector deltaPos, Geom2d.Rotation finalRotation)
					{
						mDeltaPos = deltaPos;
						mFinalRotation = finalRotation;
					}

					public Geom2d.Vector DeltaPos
					{
						get { return mDeltaPos; }
					}

					public Geom2d.Rotation FinalRotation
					{
						get { return mFinalRotation; }
					}

					/// <summary>
					/// For a writer the packer is created empty and later flushed into the
					/// DataWriter. For a reader it is created from dst and yields the packed
					/// values.
					/// </summary>
					public bool Serialize(Shared.BinarySerializer.IBinarySerializer dst)
					{
						Shared.Protocol.DataPacker packer;

						if (dst.isReader())
						{
							packer = new Shared.Protocol.DataPacker(1, dst);
						}
						else
						{
							packer = new Shared.Protocol.DataPacker(1);
						}

						// Maps each component from [-1, 1] to [0, 1] before packing it into a
						// short, so the step per update is expected to stay within ±1 on each
						// axis. Example: x = 0.5 becomes 0.75.
						float x = (mDeltaPos.x + 1.0f) / 2.0f;
						float y = (mDeltaPos.y + 1.0f) / 2.0f;
						// Maps the angle from [-π, π] to [0, 1] so it fits in one byte. An angle
						// of 0 becomes 0.5.
						float r = (mFinalRotation.Angle + 3.1415927f) / 6.2831855f;

						// The three pack calls must run in the same order on both ends, because
						// the reader fills x, y and r from the stream in this order.
						packer.FloatAsShort(ref x);
						packer.FloatAsShort(ref y);
						packer.FloatAsByte(ref r);

						if (!dst.isReader())
						{
							packer.Finish(dst as Shared.BinarySerializer.DataWriter);
						}
						else
						{
							// Undoes the mappings above. A packed x of 0.75 gives 0.5 again, and r
							// of 0.5 gives angle 0, within the precision of the packing.
							mDeltaPos = new Geom2d.Vector(x * 2.0f - 1.0f, y * 2.0f - 1.0f);
							mFinalRotation = new Geom2d.Rotation(r * 6.2831855f - 3.1415927f);
						}

						return true;
					}
				}

				/// <summary>
				/// При перемещении объекта компонент вызывает этот event, передавая конечную точку движения
				/// </summary>
				public event Action<Vector> PositionChanged;

				/// <summary>
				/// Entity clock that SetPosition and MoveToDirection check against and advance.
				/// </summary>
				private readonly IEntityTimeComponent mEntityTime;

				/// <summary>
				/// Position and facing at the start of the current chunk; the next pair below is
				/// where the entity ends up.
				/// </summary>
				Vector mPosition;
				Rotation mDirection;

				Vector mNextPosition;
				Rotation mNextDirection;

				//Номера дельт, посланных подряд
				private int mConsequentDeltas;

				//При количестве консеквентных дельт больше 300 будет проведена
				//дополнительная сериализация
				private bool mForceFullSerialization = false;

				/// <summary>
				/// Uses a VoidEntityTimeComponent in place of a real clock and no owner.
				/// </summary>
				public RegularPositionComponent()
					: this(null, new VoidEntityTimeComponent(), null)
				{ }

				public RegularPositionComponent(IEntityData owner, IEntityTimeComponent entityTime, IWorld world)
					: base(owner)
				{
					mEntityTime = entityTime;
				}

				//Очищаем измененения в сокращенном виде,
				//Сериализовать полностью нам нужно будет заново, если кол-во пропусков
				//высока.
				protected override void OnClearChanges()
				{
					base.OnClearChanges();
					if (mConsequentDeltas < 300)
					{
						mForceFullSerialization = false;
						return;
					}
					mConsequentDeltas = 0;
					mForceFullSerialization = true;
				}

				public override bool ForceFullSerialization
				{
					get { return mForceFullSerialization; }
				}

				/// <summary>
				/// Each call counts toward the 300-delta threshold. The delta is the difference
				/// between next positions, so the receiver adds it to its own next position.
				/// </summary>
				protected override Delta ProduceDelta(Common.EntityDomain.RegularPositionComponent prevState)
				{
					mConsequentDeltas += 1;

					return new Delta(mNextPosition - prevState.mNextPosition, mNextDirection);
				}

				/// <summary>
				/// The order matters: the old next state must become the current state before the
				/// step is added, or GetPosition would interpolate over the wrong segment.
				/// </summary>
				protected override void ApplyDelta(ref Delta delta)
				{
					mPosition = mNextPosition;
					mDirection = mNextDirection;

					mNextPosition += delta.DeltaPos;
					mNextDirection = delta.FinalRotation;

					if (null != PositionChanged)
					{
						PositionChanged(mNextPosition);
					}
				}

				/// <summary>
				/// Sends all four fields, so a receiver gets both ends of the current chunk, then
				/// notifies listeners with the end point.
				/// </summary>
				protected override void ReadWriteFull(Shared.BinarySerializer.IBinarySerializer serializer)
				{
					serializer.Add(ref mPosition);
					serializer.Add(ref mDirection);
					serializer.Add(ref mNextPosition);
					serializer.Add(ref mNextDirection);

					if (null != PositionChanged)
					{
						PositionChanged(mNextPosition);
					}
				}

				/// <summary>
				/// Accepted only if the entity's time has not passed timeSpan.Start. The clock then
				/// moves to timeSpan.End and the target becomes the new next state. A late call
				/// only logs a warning, yet true is returned in both cases.
				/// </summary>
				public virtual bool SetPosition(TimeSpan timeSpan, Vector position, Rotation rotation)
				{
					if (mEntityTime.Time <= timeSpan.Start)
					{
						mEntityTime.Advance(timeSpan.End);
						mNextPosition = position;
						mNextDirection = rotation;

						if (PositionChanged != null)
						{
							PositionChanged(mNextPosition);
						}

						SetChanged();
					}
					else
					{
						Log.w("FAIL\ntimeSpan = {0}\nposition = {1}\nrotation = {2}", timeSpan, position, rotation);
					}

					return true;
				}

				/// <summary>
				/// Same time check as SetPosition, but the direction is added to the next position
				/// and the facing stays as it is; true is returned whether or not the move was
				/// applied.
				/// </summary>
				public virtual bool MoveToDirection(TimeSpan timeSpan, Vector direction)
				{
					if (mEntityTime.Time <= timeSpan.Start)
					{
						mEntityTime.Advance(timeSpan.End);
						mNextPosition += direction;

						if (PositionChanged != null)
						{
							PositionChanged(mNextPosition);
						}

						SetChanged();
					}
					else
					{
						Log.w("FAIL");
					}

					return true;
				}

				/// <summary>
				/// No time check here; only the target facing changes, and it is flagged for
				/// sending.
				/// </summary>
				public virtual void RotateToDirection(Rotation rotation)
				{
					mNextDirection = rotation;

					SetChanged();
				}

				/// <summary>
				/// Commits the chunk so that HasMovements becomes false and ChunkPath becomes zero
				/// until the next move.
				/// </summary>
				public virtual void FinalizeChunk()
				{
					mPosition = mNextPosition;
					mDirection = mNextDirection;
				}

				/// <summary>
				/// Puts the start and end at the same point, notifies listeners, and forces a full
				/// send because a delta against the old next position would be wrong.
				/// </summary>
				public void Reset(Vector position, Rotation direction)
				{
					mPosition = position;	
					mDirection = direction;

					mNextPosition = position;
					mNextDirection = direction;

					if (PositionChanged != null)
					{
						PositionChanged(mNextPosition);
					}

					SetChanged();

					mForceFullSerialization = true;
				}

				public void Reset()
				{
					Reset(Vector.Zero, Rotation.Identity);
				}

				/// <summary>
				/// Reports the end-of-chunk target, not the interpolated current position.
				/// </summary>
				public Vector Position
				{
					get
					{
						return mNextPosition;
					}
				}

				/// <summary>
				/// Taken from the start-of-chunk facing, so it lags behind a rotation set during
				/// the current chunk.
				/// </summary>
				public Vector MoveDirection
				{
					get { return mDirection.Direction; }
				}

				public virtual bool HasMovements
				{
					// Any start-to-end distance over 0.00001 counts as movement, so tiny float
					// differences are ignored.
					get { return Vector.Distance(mPosition, mNextPosition) > 0.00001f; }
				}

				public Vector GetPosition(float t)
				{
					// t is the fraction of the chunk in [0, 1]: 0 gives the start position, 1 the
					// target, 0.5 the midpoint.
					DBG.Diagnostics.Assert(t >= 0.0f && t <= 1.0f);
					return Vector.Lerp(mPosition, mNextPosition, t);
				}

				public Vector GetMoveDirection(float t)
				{
					DBG.Diagnostics.Assert(t >= 0.0f && t <= 1.0f);
					// Interpolates the facing over the chunk with the same t rule and returns it
					// as a direction vector.
					return Rotation.Lerp(mDirection, mNextDirection, t).Direction;
				}

				/// <summary>
				/// Movement covered in this chunk as a vector from start to target.
				/// </summary>
				public Vector ChunkPath
				{
					get { return mNextPosition - mPosition; }
				}
			}

			/// <summary>
			/// Компонента для эмулирования механик без перемещения юнитов.
			/// </summary>
			protected class UnmovablePositionComponent : RegularPositionComponent
			{
				public UnmovablePositionComponent(IEntityData owner, IEntityTimeComponent entityTime, IWorld world) :
					base(owner, entityTime, world)
				{ }

				/// <summary>
				/// Ignores the request and reports success, so callers treat the entity as moved
				/// when it has not.
				/// </summary>
				public override bool SetPosition(TimeSpan timeSpan, Vector position, Rotation rotation)
				{
					return true;
				}      

				/// <summary>
				/// Ignored; the entity's time is also left unchanged because the base check is
				/// skipped.
				/// </summary>
				public override bool MoveToDirection(TimeSpan timeSpan, Vector direction)
				{
					return true;
				}

				public override void RotateToDirection(Rotation rotation)
				{ }

				/// <summary>
				/// Always false, since no move or rotation is ever recorded.
				/// </summary>
				public override bool HasMovements { get { return false; } }

				public override void FinalizeChunk()
				{ }
			}

			/// <summary>
			/// Компонент с множеством Визуальных Объектов
			/// </summary>
			protected class VisualObjectSetComponent : IncrementallyChangeableComponent<IVisualObjectSetComponent, IUnitData, VisualObjectSetComponent, VisualObjectSetComponent.Delta>, IVisualObjectSetComponent
			{
				/// <summary>
				/// Структура описывает знаки, которые можно показывать над головой юнита, например, щит, какие-нибудь значки и т.д.
				/// ItemsToAdd описывает новые объекты, которые нужно добавить на клиенте
				/// ItemsToRemove описывает визуальный объект, который нужно удалить на клиенте
				/// </summary>
				public struct Delta : Shared.BinarySerializer.IDataStruct
				{
					/// <summary>
					/// Each list is created on first use and stays null when nothing of that kind
					/// is pending; the count properties treat null as 0.
					/// </summary>
					private List<VisualObjectData> mNewObjects;
					private List<VisualObjectUpdateData> mUpdateObjects;
					private List<ID<IVisualObject>> mObjectsToRemove;

					public int ObjectToAddCount { get { return mNewObjects != null ? mNewObjects.Count : 0; } }
					public int ObjectToUpdateCount { get { return mUpdateObjects != null ? mUpdateObjects.Count : 0; } }
					public int ObjectsToRemoveCount { get { return mObjectsToRemove != null ? mObjectsToRemove.Count : 0; } }

					public List<VisualObjectData> ObjectsToAdd { get { return mNewObjects; } }

					public List<VisualObjectUpdateData> ObjectsToUpdate { get { return mUpdateObjects; } }

					public List<ID<IVisualObject>> ObjectsToRemove { get { return mObjectsToRemove; } }

					/// <summary>
					/// Takes ownership of the source's lists and nulls them in the source, so the
					/// two deltas never share a list.
					/// </summary>
					public void Consume(ref Delta source)
					{
						mNewObjects = source.mNewObjects;
						mObjectsToRemove = source.mObjectsToRemove;
						mUpdateObjects = source.mUpdateObjects;

						source.mNewObjects = null;
						source.mObjectsToRemove = null;
						source.mUpdateObjects = null;
					}

					/// <summary>
					/// The wire layout is: additions, then removals, then updates, each group
					/// preceded by a one-byte count. A reader fills this delta through AddNew,
					/// SetRemoved and SetUpdated, so the same duplicate and null rules apply.
					/// </summary>
					public bool Serialize(Shared.BinarySerializer.IBinarySerializer serializer)
					{
						byte count = 0;

						if (serializer.isReader())
						{
							serializer.Add(ref count);
							for (int i = 0; i < count; ++i)
							{
								DeserializeNew(serializer);
							}

							serializer.Add(ref count);
							for (int i = 0; i < count; ++i)
							{
								ID<IVisualObject> id = ID<IVisualObject>.Invalid;
								serializer.Add(ref id);
								SetRemoved(id);
							}

							serializer.Add(ref count);
							for (int i = 0; i < count; ++i)
							{
								DeserializeUpdate(serializer);
							}
						}
						else
						{
							count = (byte)ObjectToAddCount;
							serializer.Add(ref count);
							for (int i = 0; i < count; ++i)
							{
								Serialize(mNewObjects[i], serializer);
							}

							count = (byte)ObjectsToRemoveCount;
							serializer.Add(ref count);
							for (int i = 0; i < count; ++i)
							{
								var id = mObjectsToRemove[i];
								serializer.Add(ref id);
							}

							count = (byte)ObjectToUpdateCount;
							serializer.Add(ref count);
							for (int i = 0; i < count; ++i)
							{
								Serialize(mUpdateObjects[i], serializer);
							}
						}
						return true;
					}

					/// <summary>
					/// Writes the type byte first so DeserializeNew can choose the concrete data
					/// class before its fields are read.
					/// </summary>
					private void Serialize(VisualObjectData data, Shared.BinarySerializer.IBinarySerializer serializer)
					{
						byte type = (byte)data.ObjectType;
						serializer.Add(ref type);
						data.ReadWrite(serializer);
					}

					/// <summary>
					/// Only Fx and UI types build an object. Any other type leaves data null, which
					/// AddNew ignores.
					/// </summary>
					private void DeserializeNew(Shared.BinarySerializer.IBinarySerializer serializer)
					{
						byte type = (byte)VisualType.Unknown;
						VisualObjectData data = null;

						serializer.Add(ref type);

						VisualType objType = (VisualType)type;

						switch (objType)
						{
							case VisualType.Fx:
								data = FxObjectData.ConstructRaw(serializer);
								break;
							case VisualType.UI:
								data = UIObjectData.ConstructRaw(serializer);
								break;
						}

						AddNew(data);
					}

					private void Serialize(VisualObjectUpdateData data, Shared.BinarySerializer.IBinarySerializer serializer)
					{
						byte type = (byte)data.ObjectType;
						serializer.Add(ref type);
						data.ReadWrite(serializer);
					}

					/// <summary>
					/// UI updates are the only type that builds data; for Fx, or any other type,
					/// data stays null and SetUpdated skips it.
					/// </summary>
					private void DeserializeUpdate(Shared.BinarySerializer.IBinarySerializer serializer)
					{
						byte type = (byte)VisualType.Unknown;
						VisualObjectUpdateData data = null;

						serializer.Add(ref type);

						VisualType objType = (VisualType)type;

						switch (objType)
						{
							case VisualType.Fx:
								break;
							case VisualType.UI:
								data = UIUpdateData.ConstructRaw(serializer);
								break;
						}

						SetUpdated(data);
					}

					/// <summary>
					/// Returns false for null or for an object already queued (by List.Contains
					/// equality), so callers can tell a fresh add from a duplicate.
					/// </summary>
					public bool AddNew(VisualObjectData data)
					{
						if (data != null)
						{
							if (mNewObjects == null)
							{
								mNewObjects = new List<VisualObjectData>();
							}
							if (!mNewObjects.Contains(data))
							{
								mNewObjects.Add(data);
								return true;
							}
						}
						return false;
					}

					/// <summary>
					/// Invalid ids and ids already queued are rejected with false.
					/// </summary>
					public bool SetRemoved(ID<IVisualObject> id)
					{
						if (id.IsValid)
						{
							if (mObjectsToRemove == null)
							{
								mObjectsToRemove = new List<ID<IVisualObject>>();
							}
							if (!mObjectsToRemove.Contains(id))
							{
								mObjectsToRemove.Add(id);
								return true;
							}
						}
						return false;
					}

					/// <summary>
					/// Empties the lists but keeps them allocated for reuse.
					/// </summary>
					public void Clear()
					{
						ClearNew();
						ClearUpdate();
						ClearRemove();
					}

					public void ClearNew()
					{
						if (mNewObjects != null)
						{
							mNewObjects.Clear();
						}
					}

					public void ClearUpdate()
					{
						if (mUpdateObjects != null)
						{
							mUpdateObjects.Clear();
						}
					}

					private void ClearRemove()
					{
						if (mObjectsToRemove != null)
						{
							mObjectsToRemove.Clear();
						}
					}

					/// <summary>
					/// An update for an id already queued for removal is dropped, so an object is
					/// never updated after it is removed within one delta.
					/// </summary>
					public bool SetUpdated(VisualObjectUpdateData update)
					{
						if (update != null)
						{
							if (mObjectsToRemove != null && mObjectsToRemove.Contains(update.Id))
							{
								return false;
							}
							if (mUpdateObjects == null)
							{
								mUpdateObjects = new List<VisualObjectUpdateData>();
							}
							if (!mUpdateObjects.Contains(update))
							{
								mUpdateObjects.Add(update);
								return true;
							}
						}
						return false;
					}
				}

				/// <summary>
				/// Changes that are pending since the last clear; Add, Remove, Update and Clear
				/// record into it.
				/// </summary>
				private Delta mDelta;

				/// <summary>
				/// True only for instances built by the parameterless constructor; it relaxes the
				/// asserts in ReadWriteFull.
				/// </summary>
				private bool mIsDummyInstance;

				public VisualObjectSetComponent()
					: this(null)
				{
					mIsDummyInstance = true;
				}

				/// <summary>
				/// Current set of visual objects shown for this unit.
				/// </summary>
				private List<VisualObjectData> mVisualObjects = new List<VisualObjectData>();

				public VisualObjectSetComponent(IUnitData owner) : base(owner)
				{ }

				public int ActiveCount { get { return mVisualObjects.Count; } }

				public List<VisualObjectData> ActiveObjects { get { return mVisualObjects; } }

				public List<VisualObjectData> ObjectsToAdd { get { return mDelta.ObjectsToAdd; } }

				public List<ID<IVisualObject>> ObjectsToRemove { get { return mDelta.ObjectsToRemove; } }

				/// <summary>
				/// Matches objects by Id. An Id missing from the previous state counts as new; an
				/// Id present in both counts as an update when Differ reports a change. Removal
				/// uses List.Contains on the object itself.
				/// </summary>
				protected override Delta ProduceDelta(VisualObjectSetComponent prevState)
				{
					Delta delta = new Delta();

					for (int i = 0; i < mVisualObjects.Count; ++i)
					{
						VisualObjectData newObj = mVisualObjects[i];
						VisualObjectData oldObj = prevState.mVisualObjects.Find((itm) => itm.Id == newObj.Id);
						if (oldObj == null)
						{
							delta.AddNew(mVisualObjects[i]);
						}
						else if (oldObj.Differ(newObj))
						{
							delta.SetUpdated(newObj.CreateUpdateData());
						}
					}

					// Бежим по старому стейту и ищем элементы, которые ушли
					for (int i = 0; i < prevState.mVisualObjects.Count; ++i)
					{
						if (!mVisualObjects.Contains(prevState.mVisualObjects[i]))
						{
							delta.SetRemoved(prevState.mVisualObjects[i].Id);
						}
					}

					return delta;                   
				}

				/// <summary>
				/// Applies the pending adds, then removals, then updates to mVisualObjects.
				/// Additions skip objects already present, and updates whose Id is not found are
				/// ignored.
				/// </summary>
				private void DoApplyDelta()
				{
					// добавляем новые элементы
					int count = mDelta.ObjectToAddCount;

					for (int i = 0; i < count; ++i)
					{
						VisualObjectData data = mDelta.ObjectsToAdd[i];
						// Защита от дупликата одного и того же объекта
						if (!mVisualObjects.Contains(data))
						{
							mVisualObjects.Add(data);
						}
					}

					count = mDelta.ObjectsToRemoveCount;

					for (int i = 0; i < count; ++i)
					{
						DoRemove(mVisualObjects, mDelta.ObjectsToRemove[i]);
					}

					// обновляем объекты
					count = mDelta.ObjectToUpdateCount;
					for (int i = 0; i < count; ++i)
					{
						VisualObjectUpdateData update = mDelta.ObjectsToUpdate[i];
						VisualObjectData visual = mVisualObjects.Find((itm) => itm.Id == update.Id);
						if (visual != null)
						{
							visual.Update(update);
						}
					}
				}

				/// <summary>
				/// Moves the received lists into mDelta and then applies them.
				/// </summary>
				protected override void ApplyDelta(ref Delta delta)
				{
					mDelta.Consume(ref delta);
					DoApplyDelta();
				}

				/// <summary>
				/// A reader expects an empty set unless this is a dummy instance. It wipes any
				/// state, decodes the snapshot as additions into mDelta and applies them. A writer
				/// sends every current object as an addition.
				/// </summary>
				protected override void ReadWriteFull(Shared.BinarySerializer.IBinarySerializer serializer)
				{
					if (serializer.isReader())
					{
						DBG.Diagnostics.Assert(mIsDummyInstance || mVisualObjects.Count == 0, "VisualObjectSet has effects during full deserialization");
						DBG.Diagnostics.Assert(mIsDummyInstance || mDelta.ObjectsToRemoveCount == 0, "VisualObjectSet has pending effects to be removed. Possible effects Leak");
						DBG.Diagnostics.Assert(mIsDummyInstance || mDelta.ObjectToAddCount == 0, "VisualObjectSet has pending effects to be added");

						mDelta.Clear();
						mVisualObjects.Clear();
						mDelta.Serialize(serializer);
						DoApplyDelta();                     
					}
					else
					{
						Delta delta = new Delta();
						int count = mVisualObjects.Count;
						for (int i = 0; i < count; ++i)
						{
							delta.AddNew(mVisualObjects[i]);
						}
						delta.Serialize(serializer);
					}
				}

				/// <summary>
				/// Applying the already-applied local adds again is harmless, because DoApplyDelta
				/// skips objects already present; the pending delta is then emptied for the next
				/// cycle.
				/// </summary>
				protected override void OnClearChanges()
				{
					DoApplyDelta();
					mDelta.Clear();
				}

				/// <summary>
				/// An object is stored only if the delta accepted it as new, which keeps the list
				/// and the pending delta in step.
				/// </summary>
				public bool Add(VisualObjectData visualObject)
				{
					if (mDelta.AddNew(visualObject))
					{
						DBG.Diagnostics.Assert(!mVisualObjects.Contains(visualObject));
						mVisualObjects.Add(visualObject);
						SetChanged();
						return true;
					}

					return false;
				}

				/// <summary>
				/// Removal is recorded only once per id per cycle. Matching objects are removed by
				/// moving the last element into their slot, so list order is not kept.
				/// </summary>
				public bool Remove(ID<IVisualObject> visualObjectId)
				{
					if (mDelta.SetRemoved(visualObjectId))
					{
						int count = mVisualObjects.Count;
						for (int j = 0; j < count; ++j)
						{
							if (mVisualObjects[j].Id == visualObjectId)
							{
								mVisualObjects[j] = mVisualObjects[count - 1];
								mVisualObjects.RemoveAt(count - 1);
								count -= 1;
							}                            
						}
						SetChanged();
						return true;
					}
					return false;
				}

				/// <summary>
				/// Only the first object with a matching Id is updated. SetChanged is called only
				/// if the delta accepted the update; an object already queued for removal gives no
				/// change.
				/// </summary>
				public void Update(IVisualObjectUpdate update)
				{
					int count = mVisualObjects.Count;
					for (var j = 0; j < count; ++j)
					{
						VisualObjectData obj = mVisualObjects[j];
						if (obj.Id == update.Id)
						{
							obj.Update(update);
							if (mDelta.SetUpdated(obj.CreateUpdateData()))
							{
								SetChanged();                          
							}
							break;
						}
					}
				}

				/// <summary>
				/// Pending adds and updates are dropped because every object goes away; each
				/// current Id is queued for removal instead.
				/// </summary>
				public void Clear()
				{
					int count = mVisualObjects.Count;
					if (count > 0)
					{
						mDelta.ClearNew();
						mDelta.ClearUpdate();
						for (int j = 0; j < count; ++j)
						{
							mDelta.SetRemoved(mVisualObjects[j].Id);
						}
						mVisualObjects.Clear();
						SetChanged();
					}
				}

				/// <summary>
				/// Removes the first object with the given id by overwriting it with the last
				/// element and trimming the end. Returns false when the id is not found.
				/// </summary>
				static bool DoRemove(List<VisualObjectData> list, ID<IVisualObject> id)
				{
					int count = list.Count;
					for (var j = 0; j < count; ++j)
					{
						if (list[j].Id == id)
						{
							list[j] = list[count - 1];
							list.RemoveAt(count - 1);
							return true;
						}
					}

					return false;
				}
			}

			/// <summary>
			/// Базовый компонент юнита со стратегией
			/// </summary>
			protected class BaseStrategyComponent : BaseComponent<UnitData>, IBaseStrategyComponent
			{
				/// <summary>
				/// Unit handed to each strategy as it is attached.
				/// </summary>
				private readonly IUnit mOwner;

				private IStrategy mStrategy;

				protected BaseStrategyComponent(UnitData ownerData, IUnit owner) : base(ownerData)
				{
					mOwner = owner;
				}

				protected IStrategy Strategy
				{
					get { return mStrategy; }
					// The old strategy is detached with AttachTo(null) before the new one is
					// attached to the owner, so at most one strategy is attached at a time.
					set
					{
						if (mStrategy != null)
						{
							mStrategy.AttachTo(null);
						}
						mStrategy = value;
						if (mStrategy != null)
						{
							mStrategy.AttachTo(mOwner);
						}
					}
				}

				#region IBaseComponent member

				/// <summary>
				/// Forwarded only if a strategy is set; with none it does nothing.
				/// </summary>
				public void OnDie()
				{
					if (mStrategy != null)
					{
						mStrategy.OnDie();
					}
				}

				/// <summary>
				/// Forwarded only if a strategy is set; with none it does nothing.
				/// </summary>
				public void OnRevive()
				{
					if (mStrategy != null)
					{
						mStrategy.OnRevive();
					}
				}

				#endregion
			}

			/// <summary>
			/// Компонент роли юнита. Сообщает юниту к какой команде относится. Позволяет это узнать
			/// </summary>
			protected sealed class EntityRoleComponent : BaseComponent<EntityData>, IEntityRoleComponent
			{
				/// <summary>
				/// Team role set at creation; the public setter lets it be changed later.
				/// </summary>
				public EntityRoleComponent(EntityData owner, BattleTopology.PlayerRole role) : base(owner)
				{
					Role = role;
				}

				public BattleTopology.PlayerRole Role
				{
					get;
					set;
				}
			}

			/// <summary>
			/// Компонент объекта для работы с его локальным временем
			/// </summary>
			protected class EntityTimeComponent : BaseComponent<EntityData>, IEntityTimeComponent
			{
				// Время объекта в начале тика
				Time mChunkStartTime;
				// Текущее время объекта
				Time mTime;

				/// <summary>
				/// Source of the current tick's end time for MovePossibleTime.
				/// </summary>
				private readonly IWorld mWorld;

				public EntityTimeComponent(EntityData owner, Time time, IWorld world) : base(owner)
				{
					mWorld = world;

					mChunkStartTime = time;
					mTime = time;
				}

				public Time Time
				{
					get
					{
						return mTime;
					}
				}

				/// <summary>
				/// Moves the clock forward to an absolute time. An earlier time trips the assert
				/// and is then ignored, so the clock never runs backwards.
				/// </summary>
				public void Advance(Time time)
				{
					DBG.Diagnostics.Assert(mTime <= time);
					if (mTime > time)
					{
						return;
					}

					mTime = time;
				}

				/// <summary>
				/// Adds a non-negative step; a negative one is only asserted against and is still
				/// added.
				/// </summary>
				public void Advance(DeltaTime dTime)
				{
					DBG.Diagnostics.Assert(dTime >= DeltaTime.Zero);

					mTime += dTime;
				}

				public TimeSpan MovePossibleTime
				{
					get
					{
						// Time left for movement in this tick: from the entity's time to the
						// world's tick end, or Empty once the entity has reached it. Example: time
						// 3 with tick end 5 gives the span 3 to 5.
						return mTime < mWorld.TickEnd ? new TimeSpan(mTime, mWorld.TickEnd) : TimeSpan.Empty;
					}
				}

				public TimeSpan CurTimeChunk
				{
					get
					{
						// Span used since the last FinalizeChunk, from chunk start to the current
						// time.
						return new TimeSpan(mChunkStartTime, mTime);
					}
				}

				public void FinalizeChunk()
				{
					// Starts the next chunk at the current time, so CurTimeChunk is empty until
					// the clock advances.
					mChunkStartTime = mTime;
				}
			}
		}
	}
}
