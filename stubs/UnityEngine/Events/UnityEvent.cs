// Stand-in for the Unity engine (not rebuilt): UnityEvent and UnityAction. Listeners added from code are
// called in the order they were added; a copy made by Instantiate starts with none (the scenes' persistent
// listeners are not rebuilt).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	[Serializable]
	public abstract class UnityEventBase
	{
		[NonSerialized, NonCopied]
		internal List<Delegate> m_Calls = new List<Delegate>();

		internal void Add(Delegate call)
		{
			m_Calls.Add(call);
		}

		internal void Remove(Delegate call)
		{
			int i = m_Calls.LastIndexOf(call);
			if (i >= 0)
				m_Calls.RemoveAt(i);
		}

		public void RemoveAllListeners()
		{
			m_Calls.Clear();
		}

		internal Delegate[] Calls()
		{
			return m_Calls.ToArray();
		}
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { Add(call); }
		public void RemoveListener(UnityAction call) { Remove(call); }

		public void Invoke()
		{
			foreach (Delegate d in Calls())
				((UnityAction)d)();
		}
	}

	[Serializable]
	public abstract class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) { Add(call); }
		public void RemoveListener(UnityAction<T0> call) { Remove(call); }

		public void Invoke(T0 arg0)
		{
			foreach (Delegate d in Calls())
				((UnityAction<T0>)d)(arg0);
		}
	}

	[Serializable]
	public abstract class UnityEvent<T0, T1> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1> call) { Add(call); }
		public void RemoveListener(UnityAction<T0, T1> call) { Remove(call); }

		public void Invoke(T0 arg0, T1 arg1)
		{
			foreach (Delegate d in Calls())
				((UnityAction<T0, T1>)d)(arg0, arg1);
		}
	}
}
