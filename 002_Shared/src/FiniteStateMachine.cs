using System;
using System.Collections.Generic;

/// <summary>
/// A state held by a FiniteStateMachine: entered and left on switches, ticked by Execute.
/// </summary>
public interface IState<T>
{
	FiniteStateMachine<T> StateMachine { get; set; }
	void ReInit();
	void Enter();
	void Exit();
	void Execute(float deltaTime);
}

/// <summary>
/// A state that takes parameters from SwitchStateWithParameters; they are set after ReInit and
/// before Enter.
/// </summary>
public interface IParametrizedState<P>
{
	void SetParameters(P parameters);
}

/// <summary>
/// A state working on a context object: the machine's owner, or whatever the states share.
/// </summary>
public class BaseState<TContext, TState> : IState<TState>
{
	protected TContext _context;

	public BaseState(TContext context)
	{
		_context = context;
	}

	public FiniteStateMachine<TState> StateMachine { get; set; }

	/// <summary>
	/// Runs before every Enter: a state sets its defaults here, which parameters then override.
	/// </summary>
	public virtual void ReInit()
	{
	}

	public virtual void Enter()
	{
	}

	public virtual void Exit()
	{
	}

	public virtual void Execute(float deltaTime)
	{
	}
}

/// <summary>
/// States keyed by T. A switch leaves the current state, re-initialises the next one, sets its
/// parameters if any, makes it current and enters it; so a switch made inside Enter wins.
/// Switching to the current state leaves and enters it again.
/// </summary>
public class FiniteStateMachine<T>
{
	private readonly Dictionary<T, IState<T>> _states = new Dictionary<T, IState<T>>();
	private Action<IState<T>> _setParameters;

	protected IState<T> _currentState;
	protected T _currentStateType;

	public bool LogEnabled { get; set; }

	public IState<T> CurrentState
	{
		get { return _currentState; }
	}

	public T CurrentStateType
	{
		get { return _currentStateType; }
	}

	public void AddState(T stateType, IState<T> state)
	{
		state.StateMachine = this;
		_states[stateType] = state;
	}

	public void SetStartState(T stateType)
	{
		SwitchState(stateType);
	}

	public virtual void SwitchState(T nextStateType, bool force = false)
	{
		IState<T> nextState = _states[nextStateType];
		Action<IState<T>> setParameters = _setParameters;
		_setParameters = null;

		if (_currentState != null)
		{
			_currentState.Exit();
		}
		if (LogEnabled)
		{
			Log.i("{0}: {1} -> {2}", GetType().Name, _currentState != null ? _currentStateType.ToString() : "none", nextStateType);
		}
		nextState.ReInit();
		if (setParameters != null)
		{
			setParameters(nextState);
		}
		_currentStateType = nextStateType;
		_currentState = nextState;
		nextState.Enter();
	}

	public void SwitchStateWithParameters<P>(T nextStateType, P parameters, bool force = false)
	{
		_setParameters = state => ((IParametrizedState<P>)state).SetParameters(parameters);
		SwitchState(nextStateType, force);
	}

	public void Execute(float deltaTime)
	{
		if (_currentState != null)
		{
			_currentState.Execute(deltaTime);
		}
	}
}
