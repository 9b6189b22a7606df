/*
 * Exposes a unit's current and maximum health as integers.
 */
namespace Shared.Battle.Components
{
    public interface IUnitHealthComponent
    {
        int MaxHealth { get; }
        int Health { get; }
    }
}
