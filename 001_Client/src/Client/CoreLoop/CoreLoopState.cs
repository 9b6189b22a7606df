/*
 * Top-level application states the core loop can be in, from loading external config through to
 * quit.
 */
namespace Client.CoreLoop
{
	public enum CoreLoopState
	{
		LoadExternalConfig,
		Init,
		Loading,
		MainMenu,
		BattleLoading,
		PVEMenuState,
		Lobby,
		SyncLobby,
		Battle,
		Polygon,
		Authorization,
		MetaServerConnect,
		BattleRewards,
		ApplicationQuit
	}
}
