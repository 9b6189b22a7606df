namespace Shared.Battle
{
    /// <summary>
    /// Anything of the battle world that has an entity id.
    /// </summary>
    public interface IEntity
    {
        ID<IEntity> Id { get; }
    }
}
