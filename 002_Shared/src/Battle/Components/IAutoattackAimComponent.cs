/*
 * Exposes the entity that a unit's automatic attack is aimed at.
 */
namespace Shared.Battle.Components
{
    public interface IAutoattackAimComponent
    {
        ID<IEntity> AutoTarget { get; }
    }
}
