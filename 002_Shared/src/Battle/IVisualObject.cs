/*
 * Visual objects for display. Each has an Id and a VisualType, and the full object adds an owner,
 * a resource, a changed flag that callers set and clear, and CreateUpdateData, Differ and Update
 * to build, compare and apply updates.
 */
using Geom2d;
using Shared.BinarySerializer;

namespace Shared.Battle
{
    public interface IVisualObject : IVisualObjectBase, IVisualObjectUpdate
    {
        ID<IEntity> Owner { get; }
        Common.ResourceID ResourceId { get; }
        bool IsChanged { get; }
        void SetChanged();
        void ClearChanged();

        Common.VisualObjectUpdateData CreateUpdateData();
        bool Differ(IVisualObjectUpdate newObj);
        void Update(IVisualObjectUpdate update);
    }

    /// <summary>
    /// Adds no members of its own; it marks the types that can serve as an update.
    /// </summary>
    public interface IVisualObjectUpdate : IVisualObjectBase
    {
    }

    public interface IVisualObjectBase
    {
        ID<IVisualObject> Id { get; }
        Common.VisualType ObjectType { get; }
    }

}
