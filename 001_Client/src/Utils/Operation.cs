/*
 * Base for asynchronous work a coroutine can yield on: MoveNext keeps the coroutine waiting until
 * the operation is cancelled or the subclass reports IsDone. Cancel only sets a flag, Update is
 * left to callers to drive, and Reset throws.
 */
using System;
using System.Collections;

namespace Utils
{
  public abstract class Operation : IEnumerator
  {
    private bool _cancel;
    public abstract bool IsDone { get; }
    public bool IsCancelled
    {
      get
      {
        return _cancel;
      }
      private set
      {
        _cancel = value;
      }
    }

    public abstract bool Update();

    public object Current
    {
      get
      {
        return null;
      }
    }

    public bool MoveNext()
    {
      return !IsCancelled && !IsDone;
    }

    public void Cancel()
    {
      IsCancelled = true;
    }

    public void Reset()
    {
      throw new Exception("Operation.Reset is not supported");
    }
  }
}
