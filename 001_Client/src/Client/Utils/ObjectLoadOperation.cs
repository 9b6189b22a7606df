/*
 * Declares an abstract yieldable loading handle that exposes the loaded object, a completion flag
 * and progress.
 */
using UnityEngine;

namespace Client.Utils
{
  public abstract class ObjectLoadOperation<T> : CustomYieldInstruction where T : Object
  {
    public abstract T Object { get; }
    public abstract bool isDone { get; }
    public abstract float progress { get; }
  }
}
