namespace Shared.Battle
{
	/// <summary>
	/// A queue kept in a ring buffer that doubles when full. Index 0 is the oldest entry.
	/// </summary>
	public class CycleQueue<T>
	{
		private T[] mItems;
		private int mHead;
		private int mCount;

		public CycleQueue() : this(4)
		{
		}

		public CycleQueue(int capacity)
		{
			mItems = new T[capacity > 0 ? capacity : 1];
		}

		public int Count { get { return mCount; } }

		public T this[int index]
		{
			get { return mItems[(mHead + index) % mItems.Length]; }
		}

		public void Enqueue(T item)
		{
			if (mCount == mItems.Length)
			{
				T[] items = new T[mItems.Length * 2];
				for (int i = 0; i < mCount; i++)
					items[i] = this[i];
				mItems = items;
				mHead = 0;
			}
			mItems[(mHead + mCount) % mItems.Length] = item;
			mCount++;
		}

		public T Dequeue()
		{
			T item = mItems[mHead];
			mItems[mHead] = default(T);
			mHead = (mHead + 1) % mItems.Length;
			mCount--;
			return item;
		}
	}
}
