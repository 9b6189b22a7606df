namespace Shared.Battle.Components
{
    /// <summary>
    /// A unit's ability set as the viewer is told of it when it changes.
    /// </summary>
    public interface IAbilitySetComponent : IAbilitySet
    {
    }
}
