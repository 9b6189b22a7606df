/*
 * Queues battle announcements and shows them one at a time. Kill, spawn and free-text messages are
 * built into pooled MessageData objects and enqueued; while the window is shown, a scheduled
 * Update hands them to the AnnounceWidgetView. Kill messages pick a localized format by whether
 * the slayer and the victim are heroes. Units are named through GetNameForUnit, which colors each
 * name blue or red by comparing its team with the current player's. UpdateCurrentPlayerUnit must
 * run before any kill message is built, because both methods read the current player unit's id and
 * team. The view returns each shown MessageData to the pool, so the queue owns a message only
 * until it is dequeued.
 */
using System;
using System.Collections.Generic;
using Shared;
using Shared.Battle;
using static Shared.Battle.Common;
using static Shared.Battle.BattleTopology;
using UISystem;
using UnityEngine;
using Shared.Pool;
using Client;
using Time = Shared.Time;

namespace MobaUI
{
    public class AnnounceWidgetController : BaseWindowController
    {
        /// <summary>
        /// Pending messages in arrival order. Update and ShowWindow dequeue from the front and pass
        /// each message to the view, which frees it back to the pool.
        /// </summary>
        private Queue<MessageData> _messagesQueue = new Queue<MessageData>();

        public IWorldView World;
        private IUnit _currentPlayerUnit;
        /// <summary>
        /// The hero the player controlled before the last UpdateCurrentPlayerUnit call. It is kept
        /// so that kills of that hero reported late still count as the player's death.
        /// </summary>
        private IUnit _prevPlayerUnit;
        private AnnounceWidgetView _announceWidgetPresenter;
        /// <summary>
        /// True while a message is on screen; _showTime then counts how long it has been shown, in
        /// the 0.5 steps that Update adds.
        /// </summary>
        private bool _isMessageShow;
        private float _showTime;
        private bool _gameWithBots;
        /// <summary>
        /// Time of the last hero change. TrySetKillMessage compares it with a kill's time to decide
        /// whether a kill of _prevPlayerUnit happened before the switch.
        /// </summary>
        private Time _changeHeroTime;

        private AnnounceWidgetView _announceWidgetView;

        /// <summary>
        /// Casts View on first access and caches the result; while the cast yields null, each
        /// access tries it again.
        /// </summary>
        private AnnounceWidgetView AnnounceWidgetView
        {
            get
            {
                if (_announceWidgetView == null)
                {
                    _announceWidgetView = this.View as AnnounceWidgetView;
                }

                return _announceWidgetView;
            }
        }

        /// <summary>
        /// Read only by GetNameForUnit to show a hero's player name; when it is null in a game
        /// without bots, the hero's display name is used instead.
        /// </summary>
        public PlayerDataSet PlayerHeroSet { private get; set; }

        public AnnounceWidgetController(UISystem.Constants.WindowType type, bool gameWithBots)
            : base(null, type)
        {
            _gameWithBots = gameWithBots;
        }

        /// <summary>
        /// Runs at the 0.5 interval set in ShowWindow and adds 0.5 to _showTime on each tick. A
        /// shown message is replaced by the next queued one once _showTime reaches 3, and is hidden
        /// if nothing is queued by 5. Example: for a message shown at 0, six ticks bring _showTime
        /// to 3.0; on the seventh tick a queued message replaces it, otherwise counting goes on to
        /// 5.0 and the eleventh tick hides it.
        /// </summary>
        private void Update()
        {
            if (_isMessageShow)
            {
                if (_messagesQueue.Count > 0 && _showTime >= 3f)
                {
                    AnnounceWidgetView.Hide();
                    AnnounceWidgetView.ShowMessage(_messagesQueue.Dequeue());
                    _showTime = 0;
                }
                else if (_showTime >= 5f)
                {
                    // This branch is reached only with an empty queue, so any message queued
                    // before this tick replaces the current one instead of letting it time out.
                    AnnounceWidgetView.Hide();
                    _isMessageShow = false;
                }
                else
                {
                    _showTime += 0.5f;
                }
            }
            else if (_messagesQueue.Count > 0)
            {
                // The widget is idle, so the next message is shown at once and its timer starts
                // from zero.
                AnnounceWidgetView.ShowMessage(_messagesQueue.Dequeue());
                _showTime = 0;
                _isMessageShow = true;
            }
        }

        public override void ShowWindow(int priority)
        {
            base.ShowWindow(priority);
            // Update runs only between ShowWindow and HideWindow; messages queued while the window
            // is hidden wait in the queue.
            MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(this.Update, 0.5f);
            // Shows a waiting message at once instead of waiting for the first scheduled tick.
            if (!_isMessageShow && _messagesQueue.Count > 0)
            {
                AnnounceWidgetView view = this.View as AnnounceWidgetView;
                view.ShowMessage(_messagesQueue.Dequeue());
                _showTime = 0;
                _isMessageShow = true;
            }
        }

        public override void HideWindow()
        {
            base.HideWindow();
            // Unscheduling is skipped when no Director instance exists.
            if (MonoSingleton<Director>.Exists)
            {
                MonoSingleton<Director>.Instance.Scheduler.Unschedule(this.Update, false);
            }
        }

        public void SetMessageMinionsStartSpawned()
        {
            // The localized blue color entry is the only argument passed to the minions-spawned
            // format.
            string message = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/minions_spawned_format"),
                I2.Loc.ScriptLocalization.Get("battle/announce/blue_color"));
            MessageData newMessageData = ObjectPool<MessageData>.Allocate();
            newMessageData.TextMessage = message;
            _messagesQueue.Enqueue(newMessageData);
        }

        public void SetMessage(string message)
        {
            // A text-only entry; it is shown after everything already queued.
            MessageData newMessageData = ObjectPool<MessageData>.Allocate();
            newMessageData.TextMessage = message;
            _messagesQueue.Enqueue(newMessageData);
        }

        /// <summary>
        /// Builds a kill announcement and enqueues it, returning false when no message applies.
        /// World must be set and UpdateCurrentPlayerUnit must have been called, since the
        /// descriptions come from World and both id checks read _currentPlayerUnit. Description ids
        /// are narrowed to short for the lookup.
        /// </summary>
        public bool TrySetKillMessage(PlayerRole slayer, int slayerDescriptionId, ID<IEntity> slayerUnitId, ID<IEntity> kiledUnitId, PlayerRole killed
          , int killedDescriptionId, string KilledTag, Time killingTime)
        {
            UnitDescription killedDescription = World.Descriptions.GetUnitDescription((short)killedDescriptionId);
            UnitDescription slayerDescription = World.Descriptions.GetUnitDescription((short)slayerDescriptionId);

            Sprite slayerIconSprite = null;
            Sprite killedIconSprite = null;
            // Portraits are loaded only for heroes. Non-hero units, and heroes with no 64x64 icon
            // path, keep a null sprite, and a missing path is logged as a warning.
            if (slayerDescription.ClassType == UnitClassType.Hero)
            {
                if (!string.IsNullOrEmpty(slayerDescription.GetSkinData(UnitSkinDataKind.Icon64x64, 0)))
                {
                    slayerIconSprite = ResourceSystem.Instance.LoadAsset<Sprite>(slayerDescription.GetSkinData(UnitSkinDataKind.Icon64x64, 0));
                }
                else
                {
                    Log.w("AnnounceWidgetController.TrySetMessage: slayerDescription.IconPath is null or empty for description Id {0}", slayerDescription.DescriptionId);
                }
            }
            if (killedDescription.ClassType == UnitClassType.Hero)
            {
                if (!string.IsNullOrEmpty(killedDescription.GetSkinData(UnitSkinDataKind.Icon64x64, 0)))
                {
                    killedIconSprite = ResourceSystem.Instance.LoadAsset<Sprite>(killedDescription.GetSkinData(UnitSkinDataKind.Icon64x64, 0));
                }
                else
                {
                    Log.w("AnnounceWidgetController.TrySetMessage: killedDescription.IconPath is null or empty for description Id {0}", killedDescription.DescriptionId);
                }
            }

           
            MessageData messageData = null;
            // The player counts as the victim if the killed unit is their current hero, or their
            // previous hero when the kill time is earlier than the hero change. Example: the
            // player switches heroes at time 100 and a kill of the old hero stamped 98 arrives
            // afterwards; 100 > 98, so the player-death wording is used.
            bool isCurrentPlayerDied = kiledUnitId == _currentPlayerUnit.Id || (_prevPlayerUnit != null && _prevPlayerUnit.Id == kiledUnitId && _changeHeroTime > killingTime);
            bool isKillerPlayer = slayerUnitId == _currentPlayerUnit.Id;

            // These flags make GetNameForUnit use the player pronoun instead of a name.
            string killedName = GetNameForUnit(killedDescription, killed, isCurrentPlayerDied);
            string slayerName = GetNameForUnit(slayerDescription, slayer, isKillerPlayer);

            // The four branches cover every hero/non-hero pairing of slayer and victim. Inside
            // them, only the neutral case without the tag leaves messageData null.
            if (slayerDescription.ClassType == UnitClassType.Hero && killedDescription.ClassType == UnitClassType.Hero)
            {
                string message = string.Empty;
                // The player-as-victim format takes the victim first, while the general hero-kill
                // format takes the slayer first.
                if (isCurrentPlayerDied)
                {
                    message = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/have_been_slain_by_format"), killedName, slayerName);
                }
                else
                {
                    message = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/hero_slayed_hero_format"), slayerName, killedName);
                }
                messageData = ObjectPool<MessageData>.Allocate();
                messageData.TextMessage = message;
                messageData.LeftSprite = slayerIconSprite;
                messageData.RightSprite = killedIconSprite;
            }
            else if ((slayerDescription.ClassType == UnitClassType.Hero) && (killedDescription.ClassType != UnitClassType.Hero))
            {
                // A neutral kill with no "Roshan" in the tag leaves messageData null, so this
                // method returns false.
                if (killedDescription.ClassType == UnitClassType.Neutral)
                {
                    if (KilledTag.Contains("Roshan"))
                    {
                        string notice = string.Empty;
                        // The team wording and its color depend on the slayer's team compared with
                        // the current player's team, not on who the slayer is.
                        if (slayer.TeamId == _currentPlayerUnit.Role.TeamId)
                        {
                            notice = I2.Loc.ScriptLocalization.Get("battle/announce/your_team");
                            notice = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/blue_color_format"), notice);
                        }
                        else
                        {
                            notice = I2.Loc.ScriptLocalization.Get("battle/announce/enemy_team");
                            notice = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/red_color_format"), notice);
                        }
                        notice = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/has_slain_dragon_format"), notice);
                        messageData = ObjectPool<MessageData>.Allocate();
                        messageData.TextMessage = notice;
                        messageData.LeftSprite = null;
                        messageData.RightSprite = null;
                    }
                }
                else
                {
                    // A hero destroying a non-neutral, non-hero unit. killedIconSprite is always
                    // null here because the victim is not a hero.
                    string message = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/has_been_destroyed_format"), killedName);
                    messageData = ObjectPool<MessageData>.Allocate();
                    messageData.TextMessage = message;
                    messageData.LeftSprite = slayerIconSprite;
                    messageData.RightSprite = killedIconSprite;
                }
            }
            else if ((slayerDescription.ClassType != UnitClassType.Hero) && killedDescription.ClassType == UnitClassType.Hero)
            {
                string message = string.Empty;
                // The wording depends on whether the victim is on the player's team, so a
                // teammate's death uses the same wording as the player's own.
                if (killed.TeamId == _currentPlayerUnit.Role.TeamId)
                {
                    message = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/have_been_executed_format"), killedName);
                }
                else
                {
                    message = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/hero_executed_format"), killedName);
                }
                messageData = ObjectPool<MessageData>.Allocate();
                messageData.TextMessage = message;
                messageData.LeftSprite = slayerIconSprite;
                messageData.RightSprite = killedIconSprite;               
            }
            else if ((slayerDescription.ClassType != UnitClassType.Hero) && (killedDescription.ClassType != UnitClassType.Hero))
            {
                // Both sprites are null here, since neither unit is a hero.
                string message = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/has_been_destroyed_format"), killedName);
                messageData = ObjectPool<MessageData>.Allocate();
                messageData.TextMessage = message;
                messageData.LeftSprite = slayerIconSprite;
                messageData.RightSprite = killedIconSprite;
            }

            // Reached only through the neutral branch without the tag; that case logs this error
            // and enqueues nothing.
            if (messageData == null)
            {
                Log.e("AnnounceWidgetController.TrySetMessage: Unhandled case SlayerType is {0}  killedType is {1} slayerTeam is {2}  killedTeam is {3} slayer",
                  slayerDescription.ClassType, killedDescription.ClassType, slayer.TeamId, killed.TeamId);
                return false;
            }
            _messagesQueue.Enqueue(messageData);

            return true;

        }

        /// <summary>
        /// Builds a colored display name. For the current player it uses the pronoun; for a hero,
        /// the bot-format name, the player name or the display name; for a turret or base, a
        /// localized "your" or "enemy" label. Any other unit keeps an empty name. The chosen text
        /// is then wrapped in the blue format for the current player's team, or the red format
        /// otherwise, so the pronoun and an empty name are colored too.
        /// </summary>
        private string GetNameForUnit(UnitDescription unitDescription, PlayerRole role, bool isCurrentPlayer)
        {
            string unitName = string.Empty;
            if (isCurrentPlayer)
            {
                unitName = I2.Loc.ScriptLocalization.Get("battle/announce/player_pronoun");
            }
            else if (unitDescription.ClassType == UnitClassType.Hero)
            {
                // In bot games heroes are named from their description, and PlayerHeroSet is not
                // consulted.
                if (_gameWithBots)
                {
                    unitName = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/bot_name_format"), unitDescription.DisplayName);
                }
                else if (PlayerHeroSet != null)
                {
                    // When no player maps to the role, an error is logged and the name stays
                    // empty.
                    PlayerData playerData = this.PlayerHeroSet.GetPlayerRoleHeroes(role);
                    if (playerData != null)
                    {
                        unitName = playerData.Name;
                    }
                    else
                    {
                        Log.e("Cant Find player by role " + role);
                    }                    
                }
                else
                {
                    unitName = unitDescription.DisplayName;
                }
            }
            else if (unitDescription.Name.Contains("TURRET"))
            {
                // Both checks are case-sensitive substring matches on the description name; a name
                // containing both words gets the turret label, because that test runs first.
                if (role.TeamId == _currentPlayerUnit.Role.TeamId)
                {
                    unitName = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/your_pronoun_format"), "TURRET");
                }
                else
                {
                    unitName = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/enemy_name_format"), "TURRET");
                }
            }
            else if (unitDescription.Name.Contains("Base"))
            {
                if (role.TeamId == _currentPlayerUnit.Role.TeamId)
                {
                    unitName = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/your_pronoun_format"), "BASE");
                }
                else
                {
                    unitName = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/enemy_name_format"), "BASE");
                }
            }
            if (role.TeamId == _currentPlayerUnit.Role.TeamId)
            {
                unitName = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/blue_color_format"), unitName);
            }
            else
            {
                unitName = string.Format(I2.Loc.ScriptLocalization.Get("battle/announce/red_color_format"), unitName);
            }
            return unitName;
        }

        /// <summary>
        /// Call on every hero change with the time it happened. Only one previous unit is kept, so
        /// after two changes in a row, kills of the first hero no longer match the player.
        /// </summary>
        public void UpdateCurrentPlayerUnit(IUnit playerUnit, Time time)
        {
            _changeHeroTime = time;
            _prevPlayerUnit = _currentPlayerUnit;
            _currentPlayerUnit = playerUnit;            
        }
    }
}
