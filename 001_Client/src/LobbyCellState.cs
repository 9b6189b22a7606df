/// <summary>
/// State of a hero cell in the lobby list; None means not yet decided.
/// </summary>
public enum LobbyCellState
{
    None,
    Enable,
    Disable,
    Selected,
    Locked
}
