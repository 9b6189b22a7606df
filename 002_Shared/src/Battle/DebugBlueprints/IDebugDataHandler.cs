/*
 * Debug payloads are IDataStructs, so each one serializes itself and names its DebugBlueprintType.
 */
namespace Shared.Battle.DebugBlueprints
{
    public interface IDebugDataHandler: Shared.BinarySerializer.IDataStruct
    {
        DebugBlueprintType Type { get; }    
    }
}
