// Stand-in for DOTween (DG.Tweening): the shortcuts that start a tween on an engine object.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
	public static class ShortcutExtensions
	{
		public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
		{
			// The start scale is read at this call, whereas DOTween reads it only when the tween
			// starts.
			Vector3 from = target.localScale;
			return new Tweener(target, duration, t => target.localScale = from + (endValue - from) * t);
		}

		public static Tweener DOScale(this Transform target, float endValue, float duration)
		{
			return target.DOScale(new Vector3(endValue, endValue, endValue), duration);
		}

		public static Tweener DOFade(this Image target, float endValue, float duration)
		{
			float from = target.color.a;
			return new Tweener(target, duration, t =>
			{
				Color c = target.color;
				c.a = from + (endValue - from) * t;
				target.color = c;
			});
		}
	}
}
