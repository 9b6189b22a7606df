// Stand-in for DOTween Pro's DOTweenAnimation component (DG.Tweening): its tween is set up in the inspector on a
// prefab, and prefabs are not written, so it holds none and DORestart has nothing to replay.
using UnityEngine;

namespace DG.Tweening
{
	public class DOTweenAnimation : MonoBehaviour
	{
		public void DORestart(bool fromHere)
		{
		}
	}
}
