/*
 * Persistent singleton that owns the game's Scheduler and GameConfig: Init creates them and keeps
 * the object across scene loads, Update advances the scheduler once per frame, quitting clears
 * every scheduled action, and focus changes are raised again as OnApplicationFocusChanged.
 */
using UnityEngine;

public class Director : MonoSingleton<Director>
{
    public delegate void OnApplicationFocusEvent(bool focusStatus);

    public event OnApplicationFocusEvent OnApplicationFocusChanged;

    public Scheduler Scheduler
    {
        get;
        private set;
    }

    public GameConfig GameConfig
    {
        get;
        private set;
    }

    public override void Init()
    {
        base.Init();

        DontDestroyOnLoad(gameObject);

        Scheduler = new Scheduler();
        GameConfig = GameConfig.GetInstance();
    }

    private void Update()
    {
        Scheduler.Update();
    }

    protected override void OnApplicationQuit()
    {
        base.OnApplicationQuit();

        Scheduler.UnscheduleAll();
    }

    private void OnApplicationFocus(bool focusStatus)
    {
        if (OnApplicationFocusChanged != null)
            OnApplicationFocusChanged(focusStatus);
    }
}
