using Shared.BinarySerializer;
using Shared.Pool;

namespace Shared.Battle
{
	/// <summary>
	/// A message of the battle logic, sent from the trusted side to the clients each tick; taken
	/// from the object pool and released by its receiver.
	/// </summary>
	public abstract class LogicMessage : Collectable, IDataStruct
	{
		public abstract bool Serialize(IBinarySerializer saver);

		protected override void Collect()
		{
		}

		protected override void Restore()
		{
		}
	}

	/// <summary>
	/// The kind of a logic tick's id (ID&lt;LogicTick&gt;).
	/// </summary>
	public sealed class LogicTick
	{
	}
}
