/*
 * Invokes the inspector-configured UnityEvent when Call runs, if one is set.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Visual.Tweens
{
  public class CallUnityAction : MonoBehaviour
  {
    public UnityEvent Action;
    public void Call()
    {
      if (Action != null)
      {
        Action.Invoke();
      }
    }
  }
}
