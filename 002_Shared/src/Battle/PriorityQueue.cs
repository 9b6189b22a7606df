using System;
using System.Collections.Generic;

namespace Shared.Battle
{
	/// <summary>
	/// A binary min-heap of data ordered by key: the entry with the smallest key is on top. Data can
	/// be found by value and have its key changed in place.
	/// </summary>
	public class PriorityQueue<TKey, TData> where TKey : IComparable<TKey>
	{
		private readonly List<KeyValuePair<TKey, TData>> mHeap = new List<KeyValuePair<TKey, TData>>();

		public int Count { get { return mHeap.Count; } }

		public void Enqueue(TKey key, TData data)
		{
			mHeap.Add(new KeyValuePair<TKey, TData>(key, data));
			Up(mHeap.Count - 1);
		}

		public TKey TopKey()
		{
			return mHeap[0].Key;
		}

		public TData Dequeue()
		{
			TData top = mHeap[0].Value;
			int last = mHeap.Count - 1;
			mHeap[0] = mHeap[last];
			mHeap.RemoveAt(last);
			if (mHeap.Count > 0)
				Down(0);
			return top;
		}

		/// <summary>
		/// The heap index of the data, or -1 when it is not queued.
		/// </summary>
		public int FindData(TData data)
		{
			EqualityComparer<TData> comparer = EqualityComparer<TData>.Default;
			for (int i = 0; i < mHeap.Count; i++)
				if (comparer.Equals(mHeap[i].Value, data))
					return i;
			return -1;
		}

		public bool UpdateKeyAtIndex(int index, TKey key)
		{
			if (index < 0 || index >= mHeap.Count)
				return false;
			mHeap[index] = new KeyValuePair<TKey, TData>(key, mHeap[index].Value);
			Up(index);
			Down(index);
			return true;
		}

		private void Up(int index)
		{
			while (index > 0)
			{
				int parent = (index - 1) / 2;
				if (mHeap[index].Key.CompareTo(mHeap[parent].Key) >= 0)
					break;
				Swap(index, parent);
				index = parent;
			}
		}

		private void Down(int index)
		{
			while (true)
			{
				int smallest = index;
				int left = index * 2 + 1;
				int right = left + 1;
				if (left < mHeap.Count && mHeap[left].Key.CompareTo(mHeap[smallest].Key) < 0)
					smallest = left;
				if (right < mHeap.Count && mHeap[right].Key.CompareTo(mHeap[smallest].Key) < 0)
					smallest = right;
				if (smallest == index)
					break;
				Swap(index, smallest);
				index = smallest;
			}
		}

		private void Swap(int a, int b)
		{
			KeyValuePair<TKey, TData> tmp = mHeap[a];
			mHeap[a] = mHeap[b];
			mHeap[b] = tmp;
		}
	}
}
