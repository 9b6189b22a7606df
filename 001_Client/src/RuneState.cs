/// <summary>
/// How a rune slot is drawn in the hero info screens.
/// </summary>
public enum RuneState
{
	Locked,
	Disabled,
	Enabled,
	Equiped
}
