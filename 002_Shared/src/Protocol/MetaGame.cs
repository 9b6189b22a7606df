namespace Common.MetaGame
{
	/// <summary>
	/// Command group of a meta message (one byte on the wire). The callers spell some groups in
	/// several ways; each spelling is an alias of the one value. NO_COMMAND is never sent and
	/// stands for any command where handlers are removed.
	/// </summary>
	public enum MetaCommand : byte
	{
		NO_COMMAND = 0,
		NONE = NO_COMMAND,
		None = NO_COMMAND,
		UNDEFINED = NO_COMMAND,
		COMMAND = NO_COMMAND,

		COMMAND_CONFIG = 1,
		COMMAND_AUTHENTICATION = 2,

		PLAYER_OPERATION = 3,
		PLAYER = PLAYER_OPERATION,
		Player = PLAYER_OPERATION,
		USERS = PLAYER_OPERATION,
		group = PLAYER_OPERATION,

		GAME_OPERATION = 4,
		game = GAME_OPERATION,
		Game = GAME_OPERATION,
		COMMAND_BATTLE_STATUS = GAME_OPERATION,
		PlayerActive = GAME_OPERATION,
		ARENA = GAME_OPERATION,

		BATTLE = 5,
		TEAM = BATTLE,

		PLAYER_CONTEXT = 6,
		PlayerContext = PLAYER_CONTEXT,

		HEROES = 7,
		HeroInfo = HEROES,
		HeroStorage = HEROES,

		RUNES = 8,
		PlayerRuneSets = RUNES,

		QUESTS = 9,
		Quest = QUESTS,

		PURCHASES = 10,
		Purchases = PURCHASES,

		COMMON = 11,
		ADMIN = 12,

		CHEAT = 13,
		Cheat = CHEAT,

		PROMO_CODES = 14,
		ActivatePromoCode = PROMO_CODES,

		QUERY = 15,
		Service = 16,
		UpdateNetworkStat = 17,
		Meta = 18,
	}

	/// <summary>
	/// Result of a meta request (one byte on the wire). NoError is 0; MAX_ERROR stays last and
	/// marks a message with no answer yet.
	/// </summary>
	public enum Error : byte
	{
		NoError = 0,
		OK = NoError,
		Ok = NoError,
		ok = NoError,
		None = NoError,

		CRITICAL_ERROR,
		SERVER_ERROR,
		BAD_REQUEST,
		GameUpgradeRequired,

		PlayerAlreadyExists,
		PlayerIncorrectName,

		HeroNotFoundByHeroID,
		HeroNotExist = HeroNotFoundByHeroID,
		HERO_BUSY,
		HeroBusy = HERO_BUSY,

		HasPurchased,
		NotAvailableItems,

		InvalidPromocode,
		InvalidPromocodeActivationTime,
		PromocodeAlreadyActivated,

		battleFound,
		noBattle,
		not_ready,
		teamNotReady,
		teamAcceptTimeout,
		TeamOtherState,
		TEAM_NO_MINUIMUM_USERS,
		BATTLE_NOT_READY,
		BATTLEBUSY,

		GROUP_NOT_FOUND,
		GROUP_IS_FULL,
		GRUPP_DISSOLVED,
		FRIEND_GROUP_ALREADY_INVITED,
		FRIEND_GROUP_INFO_EMPTY_NO_GROUP,
		FRIEND_GROUP_INVITE_GROUP_IS_FULL,
		FRIEND_GROUP_INVITE_NOT_A_FRIEND,
		FRIEND_GROUP_INVITE_NOT_ONLINE,

		action_không_thành_công_friendship_alreay_sent,
		action_không_thành_công_no_request,
		action_không_thành_công_friend_cant_confirm,
		action_không_thành_công_user_not_found,
		action_không_thành_công_friendship_full,

		MAX_ERROR,
	}

	/// <summary>
	/// Sub-commands of BATTLE (TEAM). 0 is never sent.
	/// </summary>
	public enum BattleSubCommand : byte
	{
		JOIN = 1,
		ACCEPT_TEAM = 2,
		CHOOSE_HERO = 3,
		VIEW_HERO = 4,
		CHECK_HERO = 5,
		STATE = 6,
		DROP = 7,
		ACCEPTBATTLEREQ = 11,
		SET_RUNES = 12,
	}

	/// <summary>
	/// The bots' spelling of BATTLE (TEAM) sub-commands.
	/// </summary>
	public enum MetaQueries : byte
	{
		ACCEPT_TEAM = BattleSubCommand.ACCEPT_TEAM,
		CHECK_TEAM = 8,
		BATTLE_CHECK = 9,
		RUNE_SET_CHECK = 10,
		CREATE_TEAM = 13,
		ACCEPT_STATE_FAILED = 14,
	}

	/// <summary>
	/// Sub-commands of GAME_OPERATION (matchmaking). The callers also send 13 (summoners'
	/// power), 17 (battle status), 18 (async battle result) and 19 (battle id) as numbers.
	/// </summary>
	public enum GameSubCommand : byte
	{
		joinBattle = 1,
		joinBattleWithGroup = 2,
		leaveBattle = 3,
		createTeam = 4,
		acceptBattle = 5,
		acceptBattleStateFailed = 6,
		waitBattleState = 7,
		checkFinishBattleLobby = 8,
		FIND_GAME = 9,
	}

	/// <summary>
	/// The async battle results storage's spelling of GAME_OPERATION sub-commands.
	/// </summary>
	public enum ArenaMessages : byte
	{
		SAVE_ASYNC_BATTLE_RESULT = 18,
	}

	/// <summary>
	/// Sub-commands of Meta: account actions.
	/// </summary>
	public enum ServerAction : byte
	{
		FacebokSetAccount = 1,
	}

	/// <summary>
	/// Sub-commands of PLAYER_OPERATION: friends and friend groups.
	/// </summary>
	public enum PlayerSubCommand : byte
	{
		FRIENDS = 1,
		FRIENDSHIP_ADD = 2,
		FRIENDSHIP_CONFIRM = 3,
		FRIENDSHIP_REJECT = 4,
		FRIENDSHIP_CANCEL_OR_REMOVE = 5,
		FRIENDSHIP_GET_PART = 6,
		FRIEND_GET_INFO = 7,
		PLAYER_FIND_BY_NAME = 8,
		GET_BY_NAME = PLAYER_FIND_BY_NAME,
		FRIEND_GROUP_CREATE = 9,
		FRIEND_GROUP_INFO = 10,
		FRIEND_GROUP_INVITE = 11,
		FRIEND_GROUP_LEAVE = 12,
		FRIEND_GROUP_KICK = 13,
		FRIEND_GROUP_DISSOLVE = 14,
		FRIEND_GROUP_CONFIRM_INVITE = 15,
		FRIEND_GROUP_REJECT_INVITE = 16,
		GETALLPURCHASEBOXES = 17,
		FRIENDSSTATISTIC = 18,
		GROUPINVITEREQ = 19,
		GROUPDISSOLVEREQ = 20,
	}

	/// <summary>
	/// The party screen's spelling of PLAYER_OPERATION (group) sub-commands.
	/// </summary>
	public enum GroupSubCommand : byte
	{
		disolve = PlayerSubCommand.FRIEND_GROUP_DISSOLVE,
	}

	public enum CommonSubCommand : byte
	{
		STATISTICS = 1,
		GETTIME = 2,
	}

	/// <summary>
	/// Sub-commands of QUERY: the state the server keeps for the player.
	/// </summary>
	public enum QueryID : byte
	{
		QI_BATTLE_INFO = 1,
	}

	public enum AdminSubCommand : byte
	{
		BAN = 1,
	}

	public enum HeroesSubCommand : byte
	{
	}

	public enum RunesSubCommand : byte
	{
	}

	/// <summary>
	/// What the server pushes of the player's context after the acknowledge and on changes.
	/// </summary>
	public enum PlayerContextSubCommand : byte
	{
		COMMON = 1,
		HEROES = 2,
		HERORUNE = 3,
		HERORUNESETS = 4,
		STARTUPDATA = 5,
		HERORUNESDATA = 6,
		PLAYERQUESTS = 7,
		HEROSPELLS = 8,
		PVEMISSIONS = 9,
	}

	public enum QuestsSubCommand : byte
	{
	}

	public enum CheatSubCommand : byte
	{
	}

	public enum PromoCodesSubCommand : byte
	{
	}
}
