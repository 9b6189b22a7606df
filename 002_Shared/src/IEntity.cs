namespace Shared.Battle
{
    /// <summary>
    /// Anything of the battle world that has an entity id: a unit or a dispatch, and where it is.
    /// </summary>
    public interface IEntity
    {
        ID<IEntity> Id { get; }
        EntityType EntityType { get; }
        Geom2d.Vector Position { get; }
        Geom2d.Vector Direction { get; }
        IInterpolatedPosition Interpolation { get; }
    }
}
