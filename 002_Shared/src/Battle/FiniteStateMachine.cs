using System.Collections.Generic;

/// <summary>
/// A state of a FiniteStateMachine, known to the machine by its id.
/// </summary>
public interface IFiniteState<TStateId>
{
    FiniteStateMachine<TStateId> StateMachine { get; set; }
}

/// <summary>
/// A state that works on a context shared by the states of one machine.
/// </summary>
public abstract class BaseState<TContext, TStateId> : IFiniteState<TStateId>
{
    protected readonly TContext _context;

    protected BaseState(TContext context)
    {
        _context = context;
    }

    public FiniteStateMachine<TStateId> StateMachine { get; set; }
}

/// <summary>
/// Holds states by id. A switch asked by a state takes effect on the next Execute.
/// </summary>
public class FiniteStateMachine<TStateId>
{
    private readonly Dictionary<TStateId, IFiniteState<TStateId>> mStates = new Dictionary<TStateId, IFiniteState<TStateId>>();
    private bool mSwitchPending;
    private TStateId mNextStateId;

    public IFiniteState<TStateId> CurrentState { get; private set; }

    public void AddState(TStateId id, IFiniteState<TStateId> state)
    {
        state.StateMachine = this;
        mStates[id] = state;
    }

    public void SetStartState(TStateId id)
    {
        CurrentState = mStates[id];
        mSwitchPending = false;
    }

    public void SwitchState(TStateId id)
    {
        mNextStateId = id;
        mSwitchPending = true;
    }

    public void Execute(float deltaTime)
    {
        IFiniteState<TStateId> next;
        if (mSwitchPending && mStates.TryGetValue(mNextStateId, out next))
        {
            CurrentState = next;
        }
        mSwitchPending = false;
    }
}
