// Stand-in for DOTween (DG.Tweening): a tween moves its target's value from where it is to the end value over its
// duration, one step per frame of the engine stand-in's player loop (a hidden DOTween object's Update), sets the
// end value last and then calls OnComplete. A tween whose target is destroyed is dropped.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
	public delegate void TweenCallback();

	public enum Ease
	{
		OutQuad,
		OutElastic
	}

	public abstract class Tween
	{
		internal UnityEngine.Object m_Target;
		internal float m_Duration;
		internal float m_Elapsed;
		internal Ease m_Ease;
		internal TweenCallback m_OnComplete;

		protected abstract void Apply(float t);

		/// <summary>Advances by deltaTime; true when the tween has ended.</summary>
		internal bool Step(float deltaTime)
		{
			if (m_Target == null)
				return true;
			m_Elapsed += deltaTime;
			if (m_Elapsed < m_Duration)
			{
				Apply(Evaluate(m_Ease, m_Elapsed / m_Duration));
				return false;
			}
			Apply(1f);
			if (m_OnComplete != null)
				m_OnComplete();
			return true;
		}

		static float Evaluate(Ease ease, float t)
		{
			switch (ease)
			{
				case Ease.OutElastic:
					return (float)(Math.Pow(2, -10 * t) * Math.Sin((t * 10 - 0.75) * (2 * Math.PI / 3)) + 1);
				default:
					return 1f - (1f - t) * (1f - t);
			}
		}
	}

	public class Tweener : Tween
	{
		readonly Action<float> m_Apply;

		internal Tweener(UnityEngine.Object target, float duration, Action<float> apply)
		{
			m_Target = target;
			m_Duration = duration;
			m_Apply = apply;
			DOTweenComponent.Add(this);
		}

		protected override void Apply(float t)
		{
			m_Apply(t);
		}
	}

	public static class TweenSettingsExtensions
	{
		public static T SetEase<T>(this T t, Ease ease) where T : Tween
		{
			t.m_Ease = ease;
			return t;
		}

		public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
		{
			t.m_OnComplete = action;
			return t;
		}
	}

	/// <summary>The hidden object whose Update runs the tweens.</summary>
	class DOTweenComponent : MonoBehaviour
	{
		static DOTweenComponent s_Instance;
		readonly List<Tween> m_Tweens = new List<Tween>();

		internal static void Add(Tween tween)
		{
			if (s_Instance == null)
			{
				GameObject go = new GameObject("[DOTween]");
				DontDestroyOnLoad(go);
				s_Instance = go.AddComponent<DOTweenComponent>();
			}
			s_Instance.m_Tweens.Add(tween);
		}

		void Update()
		{
			foreach (Tween tween in m_Tweens.ToArray())
				if (tween.Step(Time.deltaTime))
					m_Tweens.Remove(tween);
		}
	}
}
