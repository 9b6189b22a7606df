using System;

namespace Shared.Meta
{
	/// <summary>
	/// Flags, so several battle types can be combined in one mask.
	/// The callers name the same type in several ways; each spelling is an alias of the one value:
	/// a synchronous PvP battle on a battle server (matchmade solo, in a party or team vs team), an
	/// asynchronous PvP battle against bots run on the client (the battle HUD's AVA, versus AI), a
	/// PvE mission run on the client. HEROES_BOSS is a mode of its own that nothing starts yet.
	/// </summary>
	[Flags]
	public enum BattleType : byte
	{
		SyncPVP = 1,
		SYNC_PVP = SyncPVP,
		Sync = SyncPVP,
		PvP = SyncPVP,
		Pvp = SyncPVP,
		Quick = SyncPVP,
		SYNC_1x1 = SyncPVP,
		GVG = SyncPVP,
		MetaMultiPvp = SyncPVP,
		BATTLE_TYPE_COOP_ONLINE = SyncPVP,

		AsyncPVP = 2,
		ASYNC_PVP = AsyncPVP,
		Async = AsyncPVP,
		PVP = AsyncPVP,
		SINGLE_PVP = AsyncPVP,
		PvPWithClient = AsyncPVP,
		Tutorial = AsyncPVP,
		tutorial = AsyncPVP,
		AVA = AsyncPVP,

		AsyncPVE = 4,
		PVE = AsyncPVE,
		Pve = AsyncPVE,
		PvE = AsyncPVE,
		PVE_SCENARIO = AsyncPVE,
		CAMPAIGN = AsyncPVE,
		Story = AsyncPVE,
		Co_Op_PvE = AsyncPVE,
		SimpleTraining = AsyncPVE,

		HEROES_BOSS = 16,
	}
}
