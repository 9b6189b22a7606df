/// <summary>
/// Common type of the delegates that the hero info panels are given; each panel casts it to its own.
/// </summary>
public interface IHeroInfoPanelDelegate
{
}
