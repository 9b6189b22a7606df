/*
 * Tells a player which heroes they may control and which one is controlled now. Constuct takes an
 * instance from the object pool and sets both fields, and Serialize moves the int and then the id
 * array in that fixed order.
 */
namespace Shared.Battle.LogicMessages
{
    /// <summary>
    /// The heroes a player may control and the index of the one controlled now.
    /// </summary>
    public sealed class ChangeControllableUnitSetMessage : LogicMessage
    {
        private int mControlledUnitId;
        private ID<IEntity>[] mControllableUnits;

        public static ChangeControllableUnitSetMessage Constuct(int controlledUnitId, ID<IEntity>[] controllableUnits)
        {
            ChangeControllableUnitSetMessage msg = Pool.ObjectPool<ChangeControllableUnitSetMessage>.Allocate();
            msg.mControlledUnitId = controlledUnitId;
            // The array reference is stored as given, not copied, so the caller must not change it
            // afterwards.
            msg.mControllableUnits = controllableUnits;
            return msg;
        }

        public override bool Serialize(BinarySerializer.IBinarySerializer saver)
        {
            saver.Add(ref mControlledUnitId);
            saver.Add(ref mControllableUnits);
            return true;
        }

        public int ControlledUnitId { get { return mControlledUnitId; } }
        public ID<IEntity>[] ControllableUnits { get { return mControllableUnits; } }
    }
}
