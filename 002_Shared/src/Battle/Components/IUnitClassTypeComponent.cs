/*
 * Exposes one value, the unit's class, as a UnitClassValue.
 */
namespace Shared.Battle.Components
{
    public interface IUnitClassTypeComponent
    {
        UnitClassValue ClassType { get; }
    }
}
