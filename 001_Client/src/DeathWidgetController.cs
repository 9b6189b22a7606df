/*
 * Shows a respawn countdown while the controlled unit is dead and forwards single-finger drags to
 * a listener. ShowWindow caches the view, schedules Update at WIDGET_UPDATE_FREQUENCY and hooks
 * the pan events, and HideWindow undoes all three. Update reads the unit's respawn time from World
 * and rebuilds the label text only when the whole-second value changes.
 */
using UnityEngine;
using Client.Battle;
using Client;
using Client.UI;
using Shared.Battle;
using Client.Control;

public interface IDeathWidgetControllerTouchListener {
    void OnDragUpdated(Vector2 offset);
}

public class GUIDeathWidgetController : UISystem.BaseWindowController
{
    public const float WIDGET_UPDATE_FREQUENCY = 30f;

    private IDeathWidgetControllerTouchListener touchListener;

    /// <summary>
    /// Holds the last seconds value written, so the label string is rebuilt only when that value
    /// changes.
    /// </summary>
    private int _lastSeconds = -1;
    public IWorldView World;
    public Shared.ID<IEntity> ControlledUnitID;

    private GUIDeathWidgetView _localView;

    private Vector2 lastDragScreenPos;

    public GUIDeathWidgetController(UISystem.Constants.WindowType type, IDeathWidgetControllerTouchListener touchListener)
        : base(null, type)
    {
        this.touchListener = touchListener;
    }

    public override void ShowWindow(int priority)
    {
        base.ShowWindow(priority);

        _localView = _view as GUIDeathWidgetView;

        // The interval passed is 1/30 of a second.
        MonoSingleton<Director>.Instance.Scheduler.ScheduleUpdate(Update, 1f / WIDGET_UPDATE_FREQUENCY);

        _localView.Gesture.OnPanBegan.AddListener(onPanBegan);
        _localView.Gesture.OnPanUpdated.AddListener(onPanUpdate);
    }

    public override void HideWindow()
    {
        base.HideWindow();

        if (_localView != null) {
            _localView.Gesture.ClearListeners();
            _localView = null;
        }

        // Skips unscheduling when the Director singleton no longer exists, so hiding does not
        // reach for it.
        if (MonoSingleton<Director>.Exists) {
            MonoSingleton<Director>.Instance.Scheduler.Unschedule(Update, false);
        }
    }

    void Update()
    {
        Shared.Time respawnTime;
        if (World != null && _localView != null) {
            if (World.RespawnTimes.RespawnTimeForUnit(ControlledUnitID, out respawnTime)) {
                Shared.DeltaTime delta = respawnTime - World.TickEnd;
                // Rounded up: 2.3 s left shows as "03 s", and it stays 03 until the delta reaches
                // 2.0.
                int seconds = Mathf.CeilToInt((float)delta.Seconds);
                if (_lastSeconds != seconds) {
                    _localView.LblCountdown.SetText(string.Format("{0:D2} s", seconds));
                    _lastSeconds = seconds;
                }
                _localView.LblTimeUntilRespawn.enabled = _localView.LblCountdown.enabled = true;
            } else {
                _localView.LblTimeUntilRespawn.enabled = _localView.LblCountdown.enabled = false;
            }
        }
    }

    private void onPanUpdate(Vector2 screenPos, SingleFingerGestureRecognizer recognizer) {
        if(touchListener != null) {
            // Sends the movement since the previous event, not since the pan began: a pan that
            // begins at (100,200) and then updates at (110,195) gives an offset of (10,-5).
            touchListener.OnDragUpdated(screenPos - lastDragScreenPos);
            lastDragScreenPos = screenPos;
        }
    }

    private void onPanBegan(Vector2 screenPos, SingleFingerGestureRecognizer recognizer) {
        if(touchListener != null) {
            lastDragScreenPos = screenPos;
        }
    }
}
