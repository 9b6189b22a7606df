/*
 * Carries scene name, battle type, selected heroes and battle id into the battle state.
 */
using Shared;
using Shared.Meta;
using Network.Client;
using Client.Utils;

namespace Client.CoreLoop
{
	public class BattleContext
    {
		public string SceneName;
		public BattleType Type;
		public Shared.Battle.PlayerData SelectedHeroes;
		public long BattleId;
	}
}
