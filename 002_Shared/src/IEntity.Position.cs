namespace Shared.Battle
{
    public partial interface IEntity
    {
        Geom2d.Vector Position { get; }
        Geom2d.Vector Direction { get; }
    }
}
