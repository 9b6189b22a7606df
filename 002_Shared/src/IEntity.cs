namespace Shared.Battle
{
    /// <summary>
    /// Anything of the battle world that has an entity id. Its place in the world is declared in
    /// IEntity.Position.cs.
    /// </summary>
    public partial interface IEntity
    {
        ID<IEntity> Id { get; }
    }
}
