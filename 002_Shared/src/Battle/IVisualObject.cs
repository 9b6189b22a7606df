using Geom2d;
using Shared.BinarySerializer;

namespace Shared.Battle
{
    public interface IVisualObject : IVisualObjectBase
    {
        ID<IEntity> Owner { get; }
    }

    /// <summary>
    /// Identity and kind shared by every visual object; IVisualObject adds the owning entity.
    /// </summary>
    public interface IVisualObjectBase
    {
        ID<IVisualObject> Id { get; }
        Common.VisualType ObjectType { get; }
    }

}
