using System.Collections.Generic;

namespace Shared.Pool
{
    /// <summary>
    /// Reused lists: Free clears the list and keeps it for the next Allocate.
    /// </summary>
    public static class Lists<T>
    {
        [System.ThreadStatic]
        static Stack<List<T>> sFree;

        public static List<T> Allocate()
        {
            return sFree != null && sFree.Count > 0 ? sFree.Pop() : new List<T>();
        }

        public static void Free(ref List<T> list)
        {
            if (list != null)
            {
                list.Clear();
                (sFree ?? (sFree = new Stack<List<T>>())).Push(list);
                list = null;
            }
        }
    }

    /// <summary>
    /// Reused queues, like Lists.
    /// </summary>
    public static class Queues<T>
    {
        [System.ThreadStatic]
        static Stack<Queue<T>> sFree;

        public static Queue<T> Allocate()
        {
            return sFree != null && sFree.Count > 0 ? sFree.Pop() : new Queue<T>();
        }

        public static void Free(ref Queue<T> queue)
        {
            if (queue != null)
            {
                queue.Clear();
                (sFree ?? (sFree = new Stack<Queue<T>>())).Push(queue);
                queue = null;
            }
        }
    }

    /// <summary>
    /// Byte buffers: AllocateNoLess gives a buffer of at least the asked size (a power of two),
    /// so its length is not the data length.
    /// </summary>
    public static class BytesPool
    {
        [System.ThreadStatic]
        static Dictionary<int, Stack<byte[]>> sFree;

        public static byte[] AllocateNoLess(int size)
        {
            int length = 16;
            while (length < size)
                length <<= 1;
            Stack<byte[]> stack;
            if (sFree != null && sFree.TryGetValue(length, out stack) && stack.Count > 0)
                return stack.Pop();
            return new byte[length];
        }

        public static void Free(ref byte[] data)
        {
            if (data != null)
            {
                if (sFree == null)
                    sFree = new Dictionary<int, Stack<byte[]>>();
                Stack<byte[]> stack;
                if (!sFree.TryGetValue(data.Length, out stack))
                    sFree[data.Length] = stack = new Stack<byte[]>();
                stack.Push(data);
                data = null;
            }
        }
    }
}
