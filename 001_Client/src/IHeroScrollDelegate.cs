/// <summary>
/// Decides the state of each visible hero cell of a LobbyHeroScrollView.
/// </summary>
public interface IHeroScrollDelegate
{
	LobbyCellState UpdateStateForCellAtIndex(int index, LobbyCellState currentState);
	void CellStatesUpdated();
}
