/*
 * Shared movement and attack helpers for strategies that tie a unit to its controller. Distances
 * run from the controlled unit's centre to the controller's edge, or to its centre when
 * ignoreUnitSize is set. Each move goes through doStepToDirectionInternal, which caps the step at
 * what the unit can cover in its current idle period, passes it through local avoidance and pushes
 * one MoveTo command.
 */
using System;
using System.Collections.Generic;
using static Shared.Battle.BattleTopology;
using Geom2d;
using FMath = System.Math;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected abstract class ControllerSlaveStrategy : BehaviourStrategy
		{
			protected readonly float mDistance;
			protected readonly bool mIgnoreUnitSize;
			/// <summary>
			/// Target selectors built from ability resource data, created on first use and cached
			/// per ActiveItemId.
			/// </summary>
			private Dictionary<int, TargetSelector> _targetSelectors;

			public ControllerSlaveStrategy(PlayerRole owner, IUnit controller, float distance, bool ignoreUnitSize)
				: base(owner, controller)
			{
				mDistance = FMath.Abs(distance);
				mIgnoreUnitSize = ignoreUnitSize;
			}

			/// <summary>
			/// Tries to cast active slot 0 at the controller and returns true once a cast command
			/// is pushed. needCloser is set only when no cast happened and the unit is beyond its
			/// reach, which is the larger of the ability range and the controller's size. Example:
			/// size 1, range 3 and distance 4 give needCloser true; distance 2 without a ready
			/// ability gives false.
			/// </summary>
			protected bool Attack(IWorld world, ICommandSet commandSet, out bool needCloser)
			{
				needCloser = false;
				IAbilitySlotInfo ai = mControlledUnit.AbilitySet.GetSlotInfo(AbilitySlotType.Active, 0);
				float distToTarget = DistanceToTarget();
				float attackRange = mController.Size; // radius of the mController. will be overrided if attack ability found.
				if (ai != null && ai.TargetSelector != null)
				{
					float range = ai.TargetSelector.GeomData.AttackRange;
					attackRange = FMath.Max(range, attackRange);

					if (!mControlledUnit.UnitParams.NoAttack && !mControlledUnit.UnitParams.Casting &&
						ai.CanCast(world.TickStart) && distToTarget <= range)
					{
						if(_targetSelectors == null)
						{
							_targetSelectors = new Dictionary<int, TargetSelector>();
						}

						TargetSelector targetSelector = null;
						if(!_targetSelectors.TryGetValue(ai.ActiveItemId, out targetSelector))
						{
							targetSelector = TargetSelector.FromTargetSelectorResData(ai.TargetSelector);
							_targetSelectors.Add(ai.ActiveItemId, targetSelector);
						}

						targetSelector.AimToUnit(world, mControlledUnit, mController);
						UniversalTarget target = targetSelector.GetTarget();

						if (target.IsValid)
						{
							UntrustedSideCommands.TryCastAbility command = new UntrustedSideCommands.TryCastAbility(
								mControlledUnit.Id,
								world.TickStart,
								ai.SlotType,
								ai.SlotTypeId,
								target,
								ai.AbilityId);
							commandSet.Push(command);
							return true;
						}
					}
				}

				needCloser = (distToTarget > attackRange + 0.00001f);
				return false;
			}

			protected void MoveToTarget(IWorld world, ICommandSet commandSet)
			{
				Vector d = mController.Position - mControlledUnit.Position;
				if (d == Vector.Zero)
				{
					return; // same position
				}

				d = d.Normalized();
				// Stops mDistance short of the target and never steps backwards. Example:
				// DistanceToTarget 4 with mDistance 1.5 gives a 2.5 step.
				float dist = DistanceToTarget() - mDistance;
				dist = FMath.Max(dist, 0.0f);
				this.DoStepToDirection(world, commandSet, d, dist);
			}

			protected void MoveFromTarget(IWorld world, ICommandSet commandSet)
			{
				// Distance 0 has no end: the unit flees as far as its step takes it.
				float dist = mDistance > 0.0f ? mDistance - DistanceToTarget() : mControlledUnit.Speed * (float)mControlledUnit.CurrentIdlePeriod.Length.Seconds;
				dist = FMath.Max(dist, 0.0f);
				Vector d = (mControlledUnit.Position - mController.Position).Normalized();
				this.DoStepToDirection(world, commandSet, d, dist);
			}

			/// <summary>
			/// Centre-to-centre distance minus the controller's size unless mIgnoreUnitSize is set.
			/// Distance 5 with size 1 gives 4; the result goes negative when the units overlap.
			/// </summary>
			private float DistanceToTarget()
			{
				return (mControlledUnit.Position - mController.Position).Magnitude() -
					(mIgnoreUnitSize ? 0.0f : mController.Size);
			}

			private void DoStepToDirection(IWorld world, ICommandSet commandSet, Vector direction, float distance)
			{
				TimeSpan idlePeriod = mControlledUnit.CurrentIdlePeriod;
				doStepToDirectionInternal(mControlledUnit, commandSet, world.Movement, idlePeriod, direction, distance);
			}

			private static void doStepToDirectionInternal(IUnit unit, ICommandSet commandSet, IMovement movement, TimeSpan runTime, Vector direction, float distance)
			{
				if (distance < 0.00001f || runTime.IsEmpty)
				{
					return; // nowhere to go
				}

				// Example: speed 2, distance 3 and a 1 s idle period need 1.5 s, so the unit moves
				// only 2 units this step; a distance of 1 would be covered in full.
				DeltaTime neededRunTime = DeltaTime.FromSeconds((double)distance / unit.Speed);
				Vector offset = Vector.Zero;
				if (neededRunTime < runTime.Length)
				{
					offset = direction * distance;
				}
				else
				{
					offset = direction * unit.Speed * (float)runTime.Length.Seconds;
				}

				// Local avoidance corrects the requested position, and the command carries the
				// corrected offset over the whole idle period.
				Vector realPosition = movement.LocalAvoidance(unit.CollisionCacheId, FMath.Min(0.00001f, distance), unit.Position + offset);
				Vector realOffset = realPosition - unit.Position;

				commandSet.Push(new UntrustedSideCommands.MoveTo(unit.Id, runTime, realOffset));
			}
		}
	}
}
