/*
 * In-battle scoreboard that adds dead-hero tracking and respawn countdowns to the base controller.
 * RefreshUnitClassType records heroes entering and leaving the dead state. While the window is
 * shown, a scheduled Update every 0.5 s rewrites the remaining seconds for each dead hero that has
 * a board. The release button's handler is attached in ShowWindow, detached in HideWindow, and
 * closes the window when clicked.
 */
using System.Collections.Generic;
using UnityEngine;
using UISystem;
using static UISystem.Constants;
using Shared;
using Shared.Battle;

public class GUIIngameScoreboardScreenController : GUIBaseScoreBoardController
{
    private GUIIngameScoreboardScreenView _ingameScoreboardScreenView;
    /// <summary>
    /// Contains checks keep each hero in the list at most once. The list is kept while the window
    /// is hidden, so rows get the right dead state on the next show.
    /// </summary>
    private List<ID<IEntity>> _deadHero = new List<ID<IEntity>>();

    public GUIIngameScoreboardScreenController(WindowType type, bool gameWithBots): base(null, type, gameWithBots)
    {
    }

	private GUIIngameScoreboardScreenView IngameScoreboardScreenView
    {
        get
        {
            if (_ingameScoreboardScreenView == null)
            {
                _ingameScoreboardScreenView = View as GUIIngameScoreboardScreenView;
            }
            return _ingameScoreboardScreenView;
        }
    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);

        IngameScoreboardScreenView.BtnRelease.Command.Clicked += OnClickBtnReturn;
    }

    public override void HideWindow()
    {
        base.HideWindow();

        IngameScoreboardScreenView.BtnRelease.Command.Clicked -= OnClickBtnReturn;
    }

    private void OnClickBtnReturn(View button)
    {
        HideWindow();
    }

    /// <summary>
    /// A class matching DeadHero adds the hero and shows its timer. A plain Hero class removes the
    /// hero if it was dead. Any other class leaves the list as it is.
    /// </summary>
    public void RefreshUnitClassType(ID<IEntity> id, UnitClassValue classType)
    {
        if (classType.Matches(UnitClassMask.DeadHero, true))
        {
            if (!_deadHero.Contains(id))
            {
                _deadHero.Add(id);

                UIUserScoreControlView board;

                // The hero is recorded even if no board is bound yet, so OnWindowWillShow can
                // apply the dead state later.
                if (_boards.TryGetValue(id, out board))
                {
                    board.SetUserDead(true);
                    UpdateRespawnTime(id);
                }
            }
        }
        else if ((classType.Value == UnitClassType.Hero) && _deadHero.Contains(id))
        {
            _deadHero.Remove(id);

            UIUserScoreControlView board;

            if (_boards.TryGetValue(id, out board))
            {
                _boards[id].SetUserDead(false);
            }
        }
    }

    public override void OnWindowWillShow()
    {
        // DeadColor is pushed into every slot before the loop below calls SetUserDead, which tints
        // icons with it.
        IngameScoreboardScreenView.UpdateDeathColor();
        base.OnWindowWillShow();

        // The Update is scheduled on each show and removed on each hide, so countdowns tick only
        // while the scoreboard is visible.
        MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(Update, 0.5f);
        foreach (KeyValuePair<ID<IEntity>, UIUserScoreControlView> entry in _boards)
        {
            bool isUserDead = _deadHero.Contains(entry.Key);

            entry.Value.SetUserDead(isUserDead);

            if (isUserDead)
            {
                UpdateRespawnTime(entry.Key);
            }
        }
    }

    public override void OnWindowWillHide()
    {
        base.OnWindowWillHide();

        // The Director may already be gone during teardown, so Unschedule runs only if it still
        // exists.
        if (MonoSingleton<Director>.Exists)
            MonoSingleton<Director>.Instance.Scheduler.Unschedule(Update, false);
    }

    private void Update()
    {
        if (_deadHero.Count > 0)
        {
            for (int i = 0; i < _deadHero.Count; ++i)
            {
                if (_boards.ContainsKey(_deadHero[i]))
                    UpdateRespawnTime(_deadHero[i]);
            }
        }
    }

    /// <summary>
    /// Remaining time is the unit's respawn time minus World.TickEnd, rounded up to whole seconds,
    /// so 3.2 s shows 4. The id must have a board, because _boards is indexed directly.
    /// </summary>
    private void UpdateRespawnTime(ID<IEntity> id)
    {
        Shared.Time time = new Shared.Time();

        if (World != null)
        {
            World.RespawnTimes.RespawnTimeForUnit(id, out time);
            _boards[id].SetRevieveTime(Mathf.CeilToInt((float)(time - World.TickEnd).Seconds));
        }
    }
}
