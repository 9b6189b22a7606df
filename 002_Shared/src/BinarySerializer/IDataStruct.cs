/*
 * A struct serializes itself by passing its fields to the given IBinarySerializer, and returns a
 * bool.
 */
namespace Shared.BinarySerializer
{
	public interface IDataStruct
	{
		bool Serialize(IBinarySerializer dst);
	}
}
