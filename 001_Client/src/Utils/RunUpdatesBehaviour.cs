/*
 * Holds a scene-surviving singleton that, in its own Update, calls Update on each registered
 * INeedsUpdate in registration order.
 */
using System.Collections.Generic;

namespace Utils
{
  /*
   * Common behaviour to execute action each time [Update] happens
   * */

  public class RunUpdatesBehaviour : MonoSingleton<RunUpdatesBehaviour>
  {
    private readonly List<INeedsUpdate> runners = new List<INeedsUpdate>();

    public override void Init()
    {
      DontDestroyOnLoad(gameObject);
    }

    public void Add(INeedsUpdate handler)
    {
      runners.Add(handler);
    }

    private void Update()
    {
      // Count is re-read each pass, so a handler added during this loop also runs this frame.
      for (var i = 0; i < runners.Count; ++i)
      {
        runners[i].Update();
      }
    }
  }
}
