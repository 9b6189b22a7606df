/*
 * Debug overlay element that fills child Text components by transform path. In AutoDestroy mode it
 * destroys its own object once Duration seconds of game time have passed since Start, and reports
 * this through OnAutoDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Visual
{
	public class DebugGUIBehaviour : MonoBehaviour
	{
		public class DebugGUIBehaviourEvent : UnityEvent<DebugGUIBehaviour>
		{
		}

		public enum LifecycleMode
		{
			AutoDestroy,
			Infinite
		}

		public float Duration;
		public LifecycleMode Mode;

		public DebugGUIBehaviourEvent OnAutoDestroy = new DebugGUIBehaviourEvent();

		private float startTime;

		private Dictionary<string, Text> cachedTexts;

		private void Start()
		{
			startTime = Time.time;
		}

		public void SetText(string path, string text)
		{
			if (cachedTexts == null)
			{
				cachedTexts = new Dictionary<string, Text>();	
			}

			Text textComponentRef;
			// Lookups by path are cached after the first hit; a path with no matching child is
			// ignored and searched again on the next call.
			if (cachedTexts.TryGetValue(path, out textComponentRef))
			{
				textComponentRef.text = text;
			}
			else
			{
				var foundTransform = transform.Find(path);
				if (foundTransform != null)
				{
					var text0Component = foundTransform.GetComponent<Text>();
					cachedTexts[path] = text0Component;
					text0Component.text = text;		
				}
			}				
		}

		private void Update()
		{
			if (Mode == LifecycleMode.AutoDestroy)
			{

				if (Time.time > startTime + Duration)
				{
					destroyMe();
				}
			}
		}

		private void destroyMe()
		{
			Destroy(gameObject);
			// Listeners run in the same frame, because Destroy takes effect only at the end of the
			// frame.
			OnAutoDestroy.Invoke(this);
		}
	}
}
