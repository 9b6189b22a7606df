/*
 * Base for queued tasks. Start receives the core-loop state machine and sets IsStarted, Update and
 * ForceDone are empty hooks, and subclasses set IsDone when they finish.
 */
using UnityEngine;

using Client.CoreLoop;

public abstract class SheduledTask
{
    protected SheduledTask()
    {
        IsDone = false;
        IsStarted = false;
    }

    public bool IsStarted{ get; protected set; }
    public bool IsDone{ get; protected set; }

    public virtual void Update()
    {
    }

    public virtual void Start(CoreLoopStateMachine sm)
    {
        IsStarted = true;
    }

    public virtual void ForceDone()
    {
    }
}
