// Stand-in for the Unity engine (not rebuilt): Transform, the parent/child hierarchy of GameObjects.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public partial class Transform : Component, IEnumerable
	{
		[NonCopied]
		internal readonly List<Transform> m_Children = new List<Transform>();
		[NonCopied]
		Transform m_Parent;

		public Transform parent
		{
			get { return m_Parent; }
			set { SetParent(value); }
		}

		public void SetParent(Transform newParent)
		{
			SetParent(newParent, true);
		}

		/// <summary>
		/// Unlike Unity, which refuses to parent a transform under itself or its own descendant,
		/// this stub makes no such check.
		/// </summary>
		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			if (ReferenceEquals(m_Parent, newParent))
				return;
			bool wasActive = gameObject.activeInHierarchy;
			OnParentChanging(newParent, worldPositionStays);
			if (!ReferenceEquals(m_Parent, null))
				m_Parent.m_Children.Remove(this);
			m_Parent = newParent;
			if (!ReferenceEquals(newParent, null))
				newParent.m_Children.Add(this);
			if (wasActive != gameObject.activeInHierarchy)
				EngineLoop.HierarchyActiveChanged(gameObject, !wasActive);
		}

		partial void OnParentChanging(Transform newParent, bool worldPositionStays);

		internal void TakeLinksOf(Transform old)
		{
			m_Parent = old.m_Parent;
			if (!ReferenceEquals(m_Parent, null))
				m_Parent.m_Children[m_Parent.m_Children.IndexOf(old)] = this;
			m_Children.AddRange(old.m_Children);
			foreach (Transform child in m_Children)
				child.m_Parent = this;
			m_LocalPosition = old.m_LocalPosition;
			m_LocalRotation = old.m_LocalRotation;
			m_LocalScale = old.m_LocalScale;
		}

		public Transform root
		{
			get
			{
				Transform t = this;
				while (t.m_Parent != null)
					t = t.m_Parent;
				return t;
			}
		}

		public int childCount
		{
			get { return m_Children.Count; }
		}

		public Transform GetChild(int index)
		{
			return m_Children[index];
		}

		public Transform Find(string n)
		{
			Transform current = this;
			foreach (string part in n.Split('/'))
			{
				Transform next = null;
				foreach (Transform child in current.m_Children)
					if (child.name == part)
					{
						next = child;
						break;
					}
				if (next == null)
					return null;
				current = next;
			}
			return current;
		}

		public Transform FindChild(string n)
		{
			return Find(n);
		}

		public bool IsChildOf(Transform parent)
		{
			for (Transform t = this; t != null; t = t.m_Parent)
				if (t == parent)
					return true;
			return false;
		}

		public void DetachChildren()
		{
			foreach (Transform child in m_Children.ToArray())
				child.SetParent(null);
		}

		public int GetSiblingIndex()
		{
			// For a root transform, Unity gives its index among the scene's root objects and
			// SetSiblingIndex reorders them, but here a root always reports 0 and cannot be moved.
			return m_Parent == null ? 0 : m_Parent.m_Children.IndexOf(this);
		}

		public void SetSiblingIndex(int index)
		{
			if (m_Parent == null)
				return;
			List<Transform> siblings = m_Parent.m_Children;
			siblings.Remove(this);
			siblings.Insert(System.Math.Clamp(index, 0, siblings.Count), this);
		}

		public void SetAsFirstSibling()
		{
			SetSiblingIndex(0);
		}

		public void SetAsLastSibling()
		{
			SetSiblingIndex(int.MaxValue);
		}

		public IEnumerator GetEnumerator()
		{
			return m_Children.ToArray().GetEnumerator();
		}
	}
}
