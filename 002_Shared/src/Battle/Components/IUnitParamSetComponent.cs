namespace Shared.Battle.Components
{
    /// <summary>
    /// A unit's parameters (visibility, stats) as the viewer is told of them when they change.
    /// </summary>
    public interface IUnitParamSetComponent : IUnitParams
    {
    }
}
