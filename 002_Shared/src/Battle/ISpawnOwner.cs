/*
 * Gives a spawned object's owner entity and its DeltaTime lifetime.
 */
namespace Shared.Battle
{
    public interface ISpawnOwner
    {
        ID<IEntity> OwnerId { get; }
        DeltaTime TimeToLife { get; } 
    }
}
