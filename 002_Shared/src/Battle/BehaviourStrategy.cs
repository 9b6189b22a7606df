/*
 * Base for strategies in which another unit, the controller, drives the controlled unit. Attaching
 * stops the strategy at once when either unit is missing or when both are the same unit, and
 * ProcessInternal stops it when the controller is no longer alive. Subclasses call the base
 * ProcessInternal first and act only when it returns true.
 */
using static Shared.Battle.BattleTopology;
using Geom2d;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected abstract class BehaviourStrategy : IStrategy
		{
			protected IUnit mController;
			protected bool mStop;

			public BehaviourStrategy(PlayerRole owner, IUnit controller)
				: base(owner)
			{
				mController = controller;
			}

			public bool IsStopped { get { return mStop; } protected set { mStop = value; } }

			protected bool IsControllerAlive { get { return mController != null && mController.IsAlive; } }

			protected bool IsControllerVisible { get { return mController != null && mController.UnitParams.IsVisible(mOwner); } }

			protected bool IsControllerTargetable { 
				get {	return mController != null && !mController.UnitParams.Untargetable;	}
			}

			protected override void Attaching(IUnit unit)
			{
				base.Attaching(unit);

				if (mControlledUnit == null || mController == null || mControlledUnit.Id == mController.Id)
				{
					IsStopped = true;
				}
			}

			public override void ProcessStep(IWorld world, ICommandSet commandSet)
			{
				ProcessInternal(world, commandSet);
			}

			//true: continude  false: stopped
			protected virtual bool ProcessInternal(IWorld world, ICommandSet commandSet)
			{
				// A stopped strategy returns false at once, before the controller is checked.
				if (IsStopped)
				{
					return false;
				}

				if (!IsControllerAlive)
				{
					IsStopped = true;
					return false;
				}

				return true;
			}
		}
	}
}
