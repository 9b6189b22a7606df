using System.Collections.Generic;

namespace Shared.Pool
{
    /// <summary>
    /// Pool of T per thread: Allocate takes a collected object back into use (Restore) or makes a
    /// new one (Initialize), Free collects it and keeps it for this thread's next Allocate. A
    /// released Collectable goes back to the pool that made it.
    /// </summary>
    public sealed class ObjectPool<T> : IObjectPool, IPool where T : class, ICollectable, new()
    {
        [System.ThreadStatic]
        static ObjectPool<T> sPool;

        readonly Stack<T> mFree = new Stack<T>();

        static ObjectPool<T> Current
        {
            get
            {
                if (sPool == null)
                {
                    sPool = new ObjectPool<T>();
                    PoolManager.Register(sPool);
                }
                return sPool;
            }
        }

        public static T Allocate()
        {
            var pool = Current;
            T obj = null;
            lock (pool.mFree)
            {
                if (pool.mFree.Count > 0)
                    obj = pool.mFree.Pop();
            }
            if (obj == null)
            {
                obj = new T();
                obj.Initialize(pool);
            }
            else
            {
                obj.Restore();
            }
            return obj;
        }

        public static void Free(ref T obj)
        {
            if (obj != null)
            {
                Current.Free(obj);
                obj = null;
            }
        }

        public bool Free(ICollectable obj)
        {
            var item = obj as T;
            if (item == null)
                return false;
            item.Collect();
            lock (mFree)
            {
                mFree.Push(item);
            }
            return true;
        }

        public void Registrate() { }
        public void Unregistrate() { }

        public void Clear()
        {
            lock (mFree)
            {
                mFree.Clear();
            }
        }

        public int Usage(out bool isInBytes)
        {
            isInBytes = false;
            return mFree.Count;
        }

        public override string ToString()
        {
            return "ObjectPool<" + typeof(T).Name + ">";
        }
    }
}
