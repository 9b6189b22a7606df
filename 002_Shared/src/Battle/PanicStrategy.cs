/*
 * Moves the controlled unit in a random walk inside a circle of radius mMovingZoneRadius around
 * mOrigin while its controller is alive, targetable and visible. The strategy stops once the unit
 * is found outside the circle, whether at attach time or on any step. Each leg heads in a random
 * direction for stepDistance / speed seconds. A move that local avoidance would push out of the
 * circle is dropped, and the leg ends.
 */
using System;
using static Shared.Battle.BattleTopology;
using Geom2d;
using FMath = System.Math;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected class PanicStrategy : BehaviourStrategy
		{

			private Geom2d.Vector mOrigin;
			private float mMovingZoneRadius;
			private float mStepDistance;

			private Vector mDirection = Vector.Zero;
			private double mTurnTime;
			/// <summary>
			/// Starts at a negative time, so the first BrownianMove call that gets past the idle
			/// check picks a direction.
			/// </summary>
			private Time mLastTurn = Time.FromSeconds(-100);

			public PanicStrategy(PlayerRole owner, IUnit controller, Vector origin, float movingZoneRadius, float stepDistance)
				: base(owner, controller)
			{
				mOrigin = origin;
				mMovingZoneRadius = FMath.Abs(movingZoneRadius);
				mStepDistance = FMath.Abs(stepDistance);
			}

			protected override void Attaching(IUnit unit)
			{
				base.Attaching(unit);

				if (!IsInPanicArea())
				{
					IsStopped = true;
				}
			}

			protected bool IsInPanicArea()
			{
				return IsInPanicArea(mControlledUnit.Position);
			}

			protected bool IsInPanicArea(Vector pos)
			{
				Vector dif = mOrigin - pos;
				return (dif == Vector.Zero || dif.Magnitude() <= mMovingZoneRadius);
			}

			protected override bool ProcessInternal(IWorld world, ICommandSet commandSet)
			{
				if (!base.ProcessInternal(world, commandSet))
				{
					return false;
				}

				if (!IsInPanicArea())
				{
					IsStopped = true;
					return false;
				}

				if (IsControllerTargetable && IsControllerVisible)
				{
					BrownianMove(world, commandSet, mStepDistance);
				}

				return true;
			}

			protected void BrownianMove(IWorld world, ICommandSet commandSet, float stepDistance)
			{
				TimeSpan idlePeriod = mControlledUnit.CurrentIdlePeriod;
				if (idlePeriod.IsEmpty)
				{
					return;
				}

				float speed = mControlledUnit.Speed;
				double turnDelta = DeltaTime.Delta(world.TickStart, mLastTurn).Seconds;
				// A new leg starts once the current one has run out, and turnDelta is reset to 0
				// for it. Example: step 3 and speed 2 give a 1.5 s leg.
				if (mLastTurn.Seconds < 0 || turnDelta > mTurnTime)
				{
					mLastTurn = world.TickStart;
					turnDelta = DeltaTime.Delta(world.TickStart, mLastTurn).Seconds;
					mTurnTime = stepDistance / speed;

					double angle = world.Random.NextDouble() * 2.0 * FMath.PI;
					mDirection = new Vector((float)FMath.Cos(angle), (float)FMath.Sin(angle));
				}

				Vector offset = Vector.Zero;
				// Moves for the rest of the leg or for the idle period, whichever is shorter.
				double runTime = mTurnTime - turnDelta;
				if (runTime < idlePeriod.Length.Seconds)
				{
					offset = mDirection * speed * (float)runTime;
				}
				else
				{
					offset = mDirection * speed * (float)idlePeriod.Length.Seconds;
				}

				Vector realPosition = world.Movement.LocalAvoidance(mControlledUnit.CollisionCacheId, FMath.Min(0.00001f, stepDistance), mControlledUnit.Position + offset);

				if (IsInPanicArea(realPosition))
				{
					Vector realOffset = realPosition - mControlledUnit.Position;
					commandSet.Push(new UntrustedSideCommands.MoveTo(mControlledUnit.Id, idlePeriod, realOffset));
				}
				else
				{
					// Zeroing the leg time makes the next call pick a new direction once any time
					// has passed.
					mTurnTime = 0;
				}
			}
		}
	}
}
