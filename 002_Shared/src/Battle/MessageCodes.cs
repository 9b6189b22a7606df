/*
 * Numbers every message model by family, one enum per family in its own block: battle 1–36,
 * ability 100–102, damage 150, common values 200–209, debug 300–305, chat 400–460, player context
 * 600–616 and match maker 700–709. Every value is written out, so moving or inserting a member
 * shifts no other code. Renumbering a member changes the key its model is bound under.
 */
namespace Shared.Battle
{
	// The model codes Common.RegistrateProtoModels binds to the protocol models. All the enums
	// share the one key space of ModelFactory, so each takes its own range and no code repeats.

	public enum MessageCode
	{
		/// <summary>
		/// No member of any enum here is 0, the value an enum field holds before it is set, so a
		/// zero code names no model.
		/// </summary>
		Wrapper = 1,
		BattleDescription = 2,
		TrustedLogicTickData = 3,
		UntrustedLogicTickData = 4,
		MoveToCommand = 5,
		SetActiveHeroCommand = 6,
		TryCastAbilityCommand = 7,
		TryCancelAbilityCommand = 8,
		PingCommand = 9,
		BattleLoadingProgress = 10,
		BattleTopology = 11,
		Statistics = 12,
		SummaryTeamStatistics = 13,
		SummaryHeroStatistics = 14,
		EntityUpdate = 15,
		SyncTime = 16,
		AddStatistics = 17,
		UnitCreate = 18,
		UnitOnCreate = 19,
		DispatchCreate = 20,
		DispatchOnCreate = 21,
		RefreshAIPolicy = 22,
		ChangeControllableUnitSetMessage = 23,
		UnitRespawnTimes = 24,
		CheatResponse = 25,
		Disconnect = 26,
		KillUnit = 27,
		/// <summary>
		/// Battle codes can grow through 99 before they meet AbilitySet at 100.
		/// </summary>
		TowerPing = 28,
		StartSpawnMinions = 29,
		Cheats = 30,
		MoveCameraToPoint = 31,
		ReturnCameraToPlayer = 32,
		TryCastAbilityResult = 33,
		EndBattle = 34,
		PlayerPing = 35,
		PositionPing = 36,
	}

	public enum AbilityMessageCode
	{
		AbilitySet = 100,
		AbilitySlot = 101,
		/// <summary>
		/// Ability codes have room through 149, below HPChange at 150.
		/// </summary>
		AbilitySlotItem = 102,
	}

	public enum DamageMessageCode
	{
		/// <summary>
		/// Damage codes have room through 199.
		/// </summary>
		HPChange = 150,
	}

	public enum CommonMessageCode
	{
		JalverixProto_ObjectValueChar = 200,
		JalverixProto_ObjectValueFloat = 201,
		JalverixProto_ObjectValueDouble = 202,
		JalverixProto_ObjectValueShort = 203,
		JalverixProto_ObjectValueByte = 204,
		JalverixProto_ObjectValueLong = 205,
		JalverixProto_ObjectValueBoolean = 206,
		JalverixProto_ObjectValueInt = 207,
		JalverixProto_ObjectValueString = 208,
		/// <summary>
		/// Common codes reach 209 and may grow through 299.
		/// </summary>
		JalverixProto_UnitRespawnTimes = 209,
	}

	public enum DebugMessageCode
	{
		InstantiateGraphicPrefab = 300,
		DestroyGraphicInstance = 301,
		SetTextMessage = 302,
		SetEntityProperty = 303,
		RemoveEntityProperty = 304,
		/// <summary>
		/// Debug codes may grow through 399.
		/// </summary>
		InternalBlueprintDebug = 305,
	}

	public enum ChatMessageCode
	{
		MetaMessageRequest = 400,
		MetaMessageResponse = 401,
		JoinBattleRequest = 402,
		JoinBattleResponse = 403,
		AcceptBattleResponse = 404,
		AcceptBattleRequest = 405,
		ForceStartBattleRequest = 406,
		SetHeroRequest = 407,
		CreateTeamInfo = 408,
		JoinBattleState = 409,
		SelectHeroData = 410,
		SelectRunesData = 411,
		UpdateRuneSetRequest = 412,
		BattleTeam = 413,
		/// <summary>
		/// ChatMessageCode.Player and PlayerContextMessageCode.Player share a name but not a
		/// number; names are scoped to their enum, and only the numbers share one space.
		/// </summary>
		Player = 414,
		OnlineStatisticsResponse = 415,
		SetRunesRequest = 416,
		PlayerNameRequest = 417,
		Ban = 418,
		BanResponse = 419,
		FriendListPartRequest = 420,
		FriendListPartResponce = 421,
		FriendStatisticResponce = 422,
		FriendInfo = 423,
		GetHeroRunesRequest = 424,
		Box = 425,
		Item = 426,
		ItemParam = 427,
		Price = 428,
		AllBoxes = 429,
		PlayerPurchaseRequest = 430,
		SlotInfo = 431,
		GetSlotsInfoResponse = 432,
		CheckSlotsRequest = 433,
		CheckSlotsResponse = 434,
		QuestSlotsInfo = 435,
		RewardInfo = 436,
		RewardsResponse = 437,
		ResourcesInfo = 438,
		Reward = 439,
		GeoPingResponse = 440,
		GeoPingResponseEntry = 441,
		FriendGroupLeaveResponce = 442,
		FriendsGroupInfo = 443,
		CheatInfo = 444,
		GetPlayerInfoRequest = 445,
		GroupInvite = 446,
		OnlineStatusResponse = 447,
		SaveAsyncBattleResultRequest = 448,
		BattlePlayerResult = 449,
		BattleTeamResult = 450,
		BattleResult = 451,
		SaveAsyncBattleResultResponse = 452,
		StatisticIdRequest = 453,
		SetFacebookAccountRequest = 454,
		SetSummonersPowerRequest = 455,
		ActivatePromoCodeRequest = 456,
		ActivatePromoCodeResponse = 457,
		ClientInfoRequest = 458,
		SelectSummonersPowerRequest = 459,
		/// <summary>
		/// Chat ends at 460, leaving 461 through 599 unused before the player context block.
		/// </summary>
		PveMissionResult = 460,
	}

	public enum PlayerContextMessageCode
	{
		Common = 600,
		Rune = 601,
		Runes = 602,
		Hero = 603,
		ActiveRunes = 604,
		Heroes = 605,
		RuneSet = 606,
		RuneSets = 607,
		StartupData = 608,
		LatestRuneSet = 609,
		Quests = 610,
		Spell = 611,
		Spells = 612,
		Player = 613,
		LevelData = 614,
		PveMission = 615,
		/// <summary>
		/// Player context codes may grow through 699.
		/// </summary>
		PveMissions = 616,
	}

	public enum MatchMakerMessageCode
	{
		MatchMakerMessage = 700,
		JoinRequest = 701,
		LeaveNotify = 702,
		PrivateNodeMessage = 703,
		JoinAnswer = 704,
		AliveBattle = 705,
		GroupJoinRequest = 706,
		BattleCreateData = 707,
		MatchmakerStatData = 708,
		/// <summary>
		/// Match maker is the highest block, with nothing above 709.
		/// </summary>
		Data = 709,
	}
}
