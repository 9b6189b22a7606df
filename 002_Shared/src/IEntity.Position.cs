namespace Shared.Battle
{
    public partial interface IEntity
    {
        EntityType EntityType { get; }
        Geom2d.Vector Position { get; }
        Geom2d.Vector Direction { get; }
        IInterpolatedPosition Interpolation { get; }
    }
}
