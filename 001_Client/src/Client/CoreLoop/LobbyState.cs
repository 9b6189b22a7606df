/*
 * Runs the hero-selection lobby before a battle. Enter loads the "__Lobby" scene and asks the
 * server for a battle id. When that scene reports loaded, OnLevelWasLoaded builds the selection
 * window and wires its events. Hero picks and removals update _selectedHeroes, which keeps a freed
 * slot as INVALID_HERO_ID so that slot positions survive. When the player is ready,
 * CreatePlayerData turns the picked slots into a PlayerData. StartBattle then passes it with the
 * scene, type and battle id to BattleLoading. Begin and end lobby statistics share a time-tracking
 * key so the end event can carry the lobby duration.
 */
using Common;
using Common.MetaGame;
using I2.Loc;
using Network;
using Services.Statistic;
using Shared.Battle;
using static Shared.Battle.Common;
using Shared.Meta;
using Shared.Protocol;
using System;
using System.Collections.Generic;
using UISystem;
using static UISystem.Constants;
using UnityEngine;

namespace Client.CoreLoop
{
	/// <summary>
	/// Parameters handed to the lobby; SelectedHeroes and BattleId are filled in by the lobby
	/// itself and passed on to battle loading.
	/// </summary>
	public class LobbyContext
	{
		public string SceneName;

		public BattleType Type;

		public Shared.Battle.PlayerData SelectedHeroes;

		public long BattleId;

		public JoinBattleState BattleState;
	}

	public class LobbyState : BaseState<CoreLoopStateMachine, CoreLoopState>, ICoreLoopState, Network.Client.INetworkResponseListener, IParametrizedState<LobbyContext>
	{
		/// <summary>
		/// Marks a slot whose hero was removed; the slot stays in the list so a later pick can
		/// refill it.
		/// </summary>
		protected const short INVALID_HERO_ID = -100;

		protected const int _heroCount = 3;

		protected GUISelectHeroScreenController _guiSelectHeroScreenController;

		private float _timeToStart;

		protected bool _start;

		protected HeroRuneSetsData[] _runeSetsData;

		/// <summary>
		/// Hero ids in slot order, possibly with INVALID_HERO_ID gaps; its length grows to at most
		/// 3 through HeroClicked.
		/// </summary>
		protected List<short> _selectedHeroes = new List<short>();

		protected Descriptions _heroDescriptions;

		protected LobbyContext _stateContext;

		public LobbyState(CoreLoopStateMachine context) : base(context)
		{
		}

		void IParametrizedState<LobbyContext>.SetParameters(LobbyContext parameters)
		{
			_stateContext = parameters;
			// Subclasses react to new parameters through this hook, which runs right after they
			// are stored.
			OnParametersChanged();
		}

		public override void Enter()
		{
			CoreLoopStateMachine coreLoopStateMachine = (CoreLoopStateMachine)StateMachine;
			// The window is built only when the level-loaded event arrives, so the subscription
			// must come before the load call.
			coreLoopStateMachine.OnLevelWasLoadedEvent += OnLevelWasLoaded;
			ResourceSystem.Instance.LoadLevel("__Lobby", false);
			_selectedHeroes.Clear();
			// SelectedHeroes gets a default PlayerData so it is never null before a hero is
			// picked.
			_stateContext.SelectedHeroes = new Shared.Battle.PlayerData(1, 1, 3, 0, null, "<PlayerName>", 0, null, 1, string.Empty, string.Empty, 0, 0, 0, 0);
			if (MonoSingleton<NetworkLayer>.Instance.IsMetaConnected)
			{
				MonoSingleton<NetworkLayer>.Instance.MetaNetwork.SendQuery(MetaCommand.Game, 19, null, this, false, 0.0).ResponseHandler(delegate(ClientMessage response)
				{
					// The battle id and the begin-lobby statistic depend on this reply; with no
					// meta connection neither is set or sent here.
					if (response.IsOk)
					{
						ObjectValueLong objectValueLong = response.ResponseData as ObjectValueLong;
						if (objectValueLong != null)
						{
							_stateContext.BattleId = objectValueLong.value;
							SendBeginBattleLobbyStatistic(_stateContext.Type, 0L, _stateContext.BattleId);
						}
					}
				});
			}
		}

		/// <summary>
		/// Locks the ready button and the cells before building the team, so the player cannot
		/// change the selection during the switch to loading.
		/// </summary>
		public virtual void AcceptLobby()
		{
			_guiSelectHeroScreenController.SetReadyButtonInteractable(false);
			_stateContext.SelectedHeroes = CreatePlayerData(false);
			_guiSelectHeroScreenController.LockCellsOnPlayerReady();
			SendEndBattleLobbyStatistic(_stateContext.Type, _stateContext.BattleId);
			StartBattle();
		}

		public virtual void StartBattle()
		{
			// Rebuilds the team with sendPowers set, which also sends each hero's summoner power
			// to the server. This happens only when the selected cell has a nonzero description
			// id; otherwise the data built by AcceptLobby is used.
			if (_guiSelectHeroScreenController.SelectedCellInfo().DescriptionId != 0)
			{
				_stateContext.SelectedHeroes = CreatePlayerData(true);
			}
			_context.HandleBattleStart();
			BattleLoadingContext parameters = new BattleLoadingContext
			{
				BattleId = _stateContext.BattleId,
				SceneName = _stateContext.SceneName,
				SelectedHeroes = _stateContext.SelectedHeroes,
				Type = _stateContext.Type
			};
			StateMachine.SwitchStateWithParameters(CoreLoopState.BattleLoading, parameters, false);
		}

		public override void Exit()
		{
			// Every handler attached in OnLevelWasLoaded and SubscribeToPlayerData is removed
			// here. Without this, a later lobby would get calls from this window.
			UnsubscribeFromPlayerData();
			CoreLoopStateMachine coreLoopStateMachine = (CoreLoopStateMachine)StateMachine;
			coreLoopStateMachine.OnLevelWasLoadedEvent -= OnLevelWasLoaded;
			if (_guiSelectHeroScreenController != null)
			{
				_guiSelectHeroScreenController.OnStartBattleClicked -= AcceptLobby;
				_guiSelectHeroScreenController.ReturnButtonClicked -= ReturnToMainMenu;
				_guiSelectHeroScreenController.HeroClicked -= HeroClicked;
				_guiSelectHeroScreenController.TeammateClicked -= TeammateClicked;
				_guiSelectHeroScreenController.RuneChanged -= RuneChanged;
				_guiSelectHeroScreenController.SummonerPowerChanged -= SummonerPowerChanged;
				_guiSelectHeroScreenController.SummonerPowerBeginChange -= SummonerPowerBeginChange;
			}
			_guiSelectHeroScreenController = null;
			_selectedHeroes.Clear();
		}

		public virtual void Update(float deltaTime)
		{
		}

		public void FixedUpdate(float time)
		{
		}

		/// <summary>
		/// The first valid slot creates the PlayerData with that hero, and each later valid slot
		/// adds a PlayerHero to its Heroes list. For slots [5, -100, 7], hero 5 builds the object
		/// and hero 7 is appended. If every slot is invalid or the list is empty, null is returned.
		/// </summary>
		protected Shared.Battle.PlayerData CreatePlayerData(bool sendPowers)
		{
			Shared.Battle.PlayerData playerData = null;
			short heroId = 0;
			string playerName = _context.PlayerData.CommonData.Get().PlayerName;
			for (int i = 0; i < _selectedHeroes.Count; i++)
			{
				heroId = _selectedHeroes[i];
				if (heroId != INVALID_HERO_ID)
				{
					short summonerPowerID = _guiSelectHeroScreenController.GetSummonerPowerID(heroId);
					if (playerData == null)
					{
						CommonData commonData = _context.PlayerData.CommonData.Get();
						playerData = new Shared.Battle.PlayerData(commonData.PlayerLevel, GetPlayerHeroLevel(heroId), heroId, 0, _guiSelectHeroScreenController.GetSelectedRunes(heroId), playerName, summonerPowerID, null, 0, _context.PlayerData.CommonData.Get().FacebookID, string.Empty, 0, 0, 0, 0);
					}
					else
					{
						PlayerHero item = new PlayerHero(heroId, 0, GetPlayerHeroLevel(heroId), _guiSelectHeroScreenController.GetSelectedRunes(heroId), summonerPowerID, null);
						playerData.Heroes.Add(item);
					}
					if (sendPowers)
					{
						SummonersPowerChanged(heroId, summonerPowerID);
					}
				}
			}
			return playerData;
		}

		/// <summary>
		/// Returns 0 when the player has no hero data at all, and -1 when the data exists but lacks
		/// this hero.
		/// </summary>
		protected short GetPlayerHeroLevel(short heroId)
		{
			HeroData[] array = _context.PlayerData.HeroData.Get();
			if (array == null)
			{
				return 0;
			}
			for (int i = 0; i < array.Length; i++)
			{
				if (array[i].ID == heroId)
				{
					return array[i].Level;
				}
			}
			return -1;
		}

		protected virtual void OnLevelWasLoaded(string levelName)
		{
			// The window is set up only for the lobby scene, but player-data subscription below
			// runs for whichever level loaded.
			if (levelName.CompareTo("__Lobby") == 0)
			{
				HeroData[] data = _context.PlayerData.HeroData.Get();
				_heroDescriptions = ResourceSystem.LoadUnitsDescriptions("Assets/LogicResources/Runtime/Logic/Blobs/Descriptions/Units/HeroDescriptions.bytes");
				CreateLobbyWindow();
				_guiSelectHeroScreenController.OnStartBattleClicked += AcceptLobby;
				_guiSelectHeroScreenController.ReturnButtonClicked += ReturnToMainMenu;
				_guiSelectHeroScreenController.HeroClicked += HeroClicked;
				_guiSelectHeroScreenController.TeammateClicked += TeammateClicked;
				_guiSelectHeroScreenController.RuneChanged += RuneChanged;
				_guiSelectHeroScreenController.SummonerPowerChanged += SummonerPowerChanged;
				_guiSelectHeroScreenController.SummonerPowerBeginChange += SummonerPowerBeginChange;
				// The ready button starts locked; HeroClicked unlocks it once three heroes are
				// held.
				_guiSelectHeroScreenController.SetReadyButtonInteractable(false);
				_guiSelectHeroScreenController.Descriptions = _heroDescriptions;
				_guiSelectHeroScreenController.SummonersPowerDescription = _context.SummonersPower;
				_guiSelectHeroScreenController.BattleType = _stateContext.Type;
				_guiSelectHeroScreenController.HeroesPowers = _context.PlayerData.HeroesPowersSet.Get();
				_timeToStart = 30f;
				MonoSingleton<WindowsPool>.Instance.ShowWindow(_guiSelectHeroScreenController);
			}
			SubscribeToPlayerData();
		}

		protected virtual void CreateLobbyWindow()
		{
			string message = ScriptLocalization.Get("lobby/invitation_async_text");
			_guiSelectHeroScreenController = new GUISelectHeroScreenController(WindowType.GUI_3_4_beforebattle_screen, 3, _context.PlayerData.HeroData.Get(), true, message);
			// Without all bundles available the player cannot leave the lobby through the return
			// button.
			if (!ResourceSystem.Instance.AreAllBundlesAvailable())
			{
				_guiSelectHeroScreenController.DisableReturnButton();
			}
			_guiSelectHeroScreenController.DisableTimer();
		}

		protected virtual void RuneChanged(short heroId, short runeSetID)
		{
		}

		protected virtual void SummonerPowerChanged(short heroId, short summonerPowerID)
		{
			_guiSelectHeroScreenController.UpdateSelectedSummonerPower(summonerPowerID);
			// Reports the UI-side change as not confirmed (false); SummonersPowerChanged reports
			// true after the server accepts it.
			_context.StatisticProv.SummonersPower.EndSpChange(_stateContext.Type, _stateContext.BattleId, heroId, false, _context.SummonersPower.GetSummonersPower(summonerPowerID));
		}

		protected virtual void SummonerPowerBeginChange(short heroId)
		{
			_context.StatisticProv.SummonersPower.BeginSpChange(_stateContext.Type, _stateContext.BattleId, heroId);
		}

		/// <summary>
		/// A pick first fills the earliest removed slot, otherwise it appends while fewer than 3
		/// are held. A duplicate id is neither appended nor put in a removed slot. At 3 heroes
		/// the ready button unlocks.
		/// </summary>
		protected virtual void HeroClicked(int id)
		{
			bool flag = false;
			for (int i = 0; i < _selectedHeroes.Count; i++)
			{
				// Refilling a freed slot keeps the hero in its earlier position, so the order used
				// by CreatePlayerData stays stable.
				if (_selectedHeroes[i] == INVALID_HERO_ID && !_selectedHeroes.Contains((short)id))
				{
					_guiSelectHeroScreenController.SetNotPlayerHeroForTeammateSlots();
					_guiSelectHeroScreenController.SelectedHeroChanged(id, -1, false, false);
					_selectedHeroes[i] = (short)id;
					SendSetHeroStatistic(id, true, GetSelectedHeroesCount(), _stateContext.Type, _stateContext.BattleId);
					_guiSelectHeroScreenController.UpdateSelectedHeroes(GetSelectedHeroesID());
					flag = true;
					break;
				}
			}
			if (!flag && _selectedHeroes.Count < 3)
			{
				_guiSelectHeroScreenController.SetNotPlayerHeroForTeammateSlots();
				_guiSelectHeroScreenController.SelectedHeroChanged(id, -1, false, false);
				// A duplicate click still refreshes the selection UI but adds nothing and sends no
				// statistic.
				if (!_selectedHeroes.Contains((short)id))
				{
					_selectedHeroes.Add((short)id);
					SendSetHeroStatistic(id, true, GetSelectedHeroesCount(), _stateContext.Type, _stateContext.BattleId);
				}
				_guiSelectHeroScreenController.UpdateSelectedHeroes(GetSelectedHeroesID());
			}
			if (GetSelectedHeroesCount() == 3)
			{
				_guiSelectHeroScreenController.SetReadyButtonInteractable(true);
				_guiSelectHeroScreenController.LockCellsOnPlayerReady();
			}
		}

		protected virtual void TeammateClicked(int id, int index)
		{
			// Any removal drops below three heroes, so the ready button is locked again.
			_guiSelectHeroScreenController.SetReadyButtonInteractable(false);
			_guiSelectHeroScreenController.SetNotPlayerHeroForTeammateSlots();
			if (_selectedHeroes.Contains((short)id))
			{
				int index2 = _selectedHeroes.IndexOf((short)id);
				// The slot is marked invalid rather than removed, so the list length and other
				// slot positions stay unchanged. An id that is not selected only clears the UI.
				_selectedHeroes[index2] = INVALID_HERO_ID;
				SendSetHeroStatistic(id, false, GetSelectedHeroesCount(), _stateContext.Type, _stateContext.BattleId);
			}
			_guiSelectHeroScreenController.ClearTeammateInfo(index);
			_guiSelectHeroScreenController.ClearSelection((short)id);
			_guiSelectHeroScreenController.UpdateSelectedHeroes(GetSelectedHeroesID());
		}

		protected virtual void ReturnToMainMenu()
		{
			_context.SwitchToMainMenu();
		}

		/// <summary>
		/// Counts only real heroes; for [5, -100, 7] the result is 2, although the list holds 3
		/// entries.
		/// </summary>
		protected int GetSelectedHeroesCount()
		{
			int count = 0;
			for (int i = 0; i < _selectedHeroes.Count; i++)
			{
				if (_selectedHeroes[i] != INVALID_HERO_ID)
				{
					count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Compacts the slots by dropping INVALID_HERO_ID; [5, -100, 7] gives [5, 7].
		/// </summary>
		protected short[] GetSelectedHeroesID()
		{
			short[] heroIds = new short[GetSelectedHeroesCount()];
			int next = 0;
			for (int i = 0; i < _selectedHeroes.Count; i++)
			{
				if (_selectedHeroes[i] != INVALID_HERO_ID)
				{
					heroIds[next] = _selectedHeroes[i];
					next++;
				}
			}
			return heroIds;
		}

		private void SubscribeToPlayerData()
		{
			// Detaching first means a second level load does not leave a second binding on the
			// same data.
			UnsubscribeFromPlayerData();
			_context.PlayerData.HeroRuneSetsData.Bind(OnRuneSetsDataUpdate, true);
			_context.PlayerData.CommonData.Bind(OnCommonDataUpdate, true);
		}

		private void UnsubscribeFromPlayerData()
		{
			_context.PlayerData.HeroRuneSetsData.Detach(OnRuneSetsDataUpdate);
			_context.PlayerData.CommonData.Detach(OnCommonDataUpdate);
		}

		private void OnRuneSetsDataUpdate(HeroRuneSetsData[] data)
		{
			_guiSelectHeroScreenController.UpdateRuneSetsData(data);
		}

		private void OnCommonDataUpdate(CommonData data)
		{
			_guiSelectHeroScreenController.UpdateCommonData(data);
		}

		/// <summary>
		/// Sends only when the network layer exists and is meta-connected. The local
		/// HeroesPowersSet is updated only on a successful reply, and the ids are read back from
		/// the echoed request data.
		/// </summary>
		protected void SummonersPowerChanged(short heroId, short descId)
		{
			if (!MonoSingleton<NetworkLayer>.Exists || !MonoSingleton<NetworkLayer>.Instance.IsMetaConnected)
			{
				return;
			}
			SetSummonersPowerRequest setSummonersPowerRequest = new SetSummonersPowerRequest();
			setSummonersPowerRequest.battleType = _stateContext.Type;
			setSummonersPowerRequest.heroDescriptionId = heroId;
			setSummonersPowerRequest.powerDescriptionId = descId;
			SetSummonersPowerRequest setSPReq = setSummonersPowerRequest;
			MonoSingleton<NetworkLayer>.Instance.MetaNetwork.SendQuery(MetaCommand.Game, 13, setSPReq, this, false, 0.0).ResponseHandler(delegate(ClientMessage msg)
			{
				if (msg.IsOk)
				{
					SetSummonersPowerRequest setSummonersPowerRequest2 = msg.RequestData as SetSummonersPowerRequest;
					_context.PlayerData.HeroesPowersSet.Get().SetHeroSpell(setSummonersPowerRequest2.heroDescriptionId, setSummonersPowerRequest2.battleType, setSummonersPowerRequest2.powerDescriptionId);
					_context.StatisticProv.SummonersPower.EndSpChange(setSPReq.battleType, _stateContext.BattleId, setSPReq.heroDescriptionId, true, _context.SummonersPower.GetSummonersPower(setSPReq.powerDescriptionId));
				}
			});
		}

		protected void SendSetHeroStatistic(int heroId, bool bAdded, int totalCount, BattleType battleType, long battleId)
		{
			StatisticExtraDataFlags statFlags = StatisticExtraDataFlags.PlayerId | StatisticExtraDataFlags.PlayerName | StatisticExtraDataFlags.SessionOrderId;
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("battleType", battleType.ToString());
			dictionary.Add("battleId", battleId);
			dictionary.Add("heroId", heroId);
			dictionary.Add("status", bAdded);
			dictionary.Add("count", totalCount);
			_context.StatisticProv.CommonStatistic.SendEvent("selectLobbyHero", dictionary, statFlags);
		}

		protected void SendBeginBattleLobbyStatistic(BattleType type, long durationPrevStep, long battleId)
		{
			string text = type.ToString();
			// Starts a timer under "endBattleLobby" plus the type name;
			// SendEndBattleLobbyStatistic pops the same key to fill durationMs.
			_context.StatisticProv.CommonStatistic.PushTimeTracking("endBattleLobby" + text);
			StatisticExtraDataFlags statFlags = StatisticExtraDataFlags.PlayerId | StatisticExtraDataFlags.PlayerName | StatisticExtraDataFlags.SessionOrderId;
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("battleType", text);
			dictionary.Add("durationMs", 0);
			dictionary.Add("battleId", battleId);
			_context.StatisticProv.CommonStatistic.SendEvent("beginBattleLobby", dictionary, statFlags);
		}

		protected void SendEndBattleLobbyStatistic(BattleType type, long battleId)
		{
			BattleType battleType = type;
			StatisticExtraDataFlags statFlags = StatisticExtraDataFlags.PlayerId | StatisticExtraDataFlags.PlayerName | StatisticExtraDataFlags.SessionOrderId;
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("battleType", battleType);
			// The key is built by string concatenation of the enum, giving the same text as
			// type.ToString() used when the timer was pushed.
			dictionary.Add("durationMs", _context.StatisticProv.CommonStatistic.PopTimeTracking("endBattleLobby" + battleType));
			dictionary.Add("battleId", battleId);
			_context.StatisticProv.CommonStatistic.SendEvent("endBattleLobby", dictionary, statFlags);
		}

		protected virtual void OnParametersChanged()
		{
		}
	}
}
