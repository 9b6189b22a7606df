// Stand-in for the Unity engine (not rebuilt): animation is not drawn. Animator keeps its parameters
// and the state that code sets, whose time goes on over its clip's length as the frames pass; Animation keeps
// its clips and which one plays. Controllers and clips come from assets, which are not rebuilt: an Animator
// made in code has none until code gives it one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
	public partial class Animator : Behaviour
	{
		readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();
		readonly Dictionary<int, AnimatorStateInfo> m_States = new Dictionary<int, AnimatorStateInfo>();

		// A prefab's animator holds its controller (a blank one where the prefab's plain form builds it).
		[SerializeField]
		RuntimeAnimatorController m_Controller;

		public RuntimeAnimatorController runtimeAnimatorController
		{
			get { return m_Controller; }
			set { m_Controller = value; }
		}

		public float speed { get; set; } = 1f;

		public bool isInitialized
		{
			get { return runtimeAnimatorController != null && gameObject.activeInHierarchy; }
		}

		public int layerCount
		{
			get { return runtimeAnimatorController != null ? runtimeAnimatorController.m_Layers.Length : 0; }
		}

		public AnimatorControllerParameter[] parameters
		{
			get { return runtimeAnimatorController != null ? runtimeAnimatorController.m_Parameters.ToArray() : new AnimatorControllerParameter[0]; }
		}

		public int GetLayerIndex(string layerName)
		{
			return runtimeAnimatorController != null ? Array.IndexOf(runtimeAnimatorController.m_Layers, layerName) : -1;
		}

		public T[] GetBehaviours<T>() where T : StateMachineBehaviour
		{
			return runtimeAnimatorController != null ? runtimeAnimatorController.m_Behaviours.OfType<T>().ToArray() : new T[0];
		}

		/// <summary>The engine's hash of a name: CRC-32 of its UTF-8 bytes (none for null, as for an empty name).</summary>
		public static int StringToHash(string name)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
			{
				crc ^= b;
				for (int k = 0; k < 8; k++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
			}
			return (int)~crc;
		}

		public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }
		public void SetBool(int id, bool value) { m_Values[id] = value; }
		public bool GetBool(string name) { return GetBool(StringToHash(name)); }

		public bool GetBool(int id)
		{
			object v;
			return m_Values.TryGetValue(id, out v) && v is bool && (bool)v;
		}

		string LayerName(int layer)
		{
			return runtimeAnimatorController != null && layer > 0 && layer < runtimeAnimatorController.m_Layers.Length ? runtimeAnimatorController.m_Layers[layer] : "Base Layer";
		}

		public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
		{
			SetState(layer, StringToHash(stateName), StringToHash(LayerName(layer) + "." + stateName), normalizedTime);
		}

		public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
		{
			SetState(layer, stateNameHash, stateNameHash, normalizedTime);
		}

		void SetState(int layer, int shortHash, int fullPathHash, float normalizedTime)
		{
			layer = Math.Max(layer, 0);
			AnimatorStateInfo info = GetCurrentAnimatorStateInfo(layer);
			// From -Infinity the state playing goes on where it is and another one starts from its beginning.
			if (!float.IsNegativeInfinity(normalizedTime))
				info.m_NormalizedTime = normalizedTime;
			else if (info.m_FullPath != fullPathHash && info.m_ShortNameHash != shortHash)
				info.m_NormalizedTime = 0f;
			info.m_ShortNameHash = shortHash;
			info.m_FullPath = fullPathHash;
			// A state plays the controller's clip of its name (by its short or full path hash); without one it stands.
			AnimationClip clip = runtimeAnimatorController == null ? null : runtimeAnimatorController.m_Clips
				.FirstOrDefault(c => c != null && (StringToHash(c.name) == shortHash || StringToHash(LayerName(layer) + "." + c.name) == fullPathHash));
			info.m_Length = clip != null ? clip.length : 0f;
			m_States[layer] = info;
		}

		/// <summary>A frame of the player loop: each layer's state goes on by deltaTime at the animator's speed, a clip length a unit.</summary>
		internal void Advance(float deltaTime)
		{
			foreach (int layer in m_States.Keys.ToArray())
			{
				AnimatorStateInfo info = m_States[layer];
				if (info.m_Length <= 0f)
					continue;
				info.m_NormalizedTime += deltaTime * speed / info.m_Length;
				m_States[layer] = info;
			}
		}

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			AnimatorStateInfo info;
			return m_States.TryGetValue(layerIndex, out info) ? info : new AnimatorStateInfo();
		}
	}

	public partial struct AnimatorStateInfo
	{
		internal int m_FullPath;
		internal int m_ShortNameHash;
		internal float m_NormalizedTime;
		internal float m_Length;
		internal bool m_Loop;

		public int fullPathHash { get { return m_FullPath; } }
		public int nameHash { get { return m_FullPath; } }
		public int shortNameHash { get { return m_ShortNameHash; } }
		public float normalizedTime { get { return m_NormalizedTime; } }
		public bool loop { get { return m_Loop; } }
	}

	[Serializable]
	public partial class AnimatorControllerParameter
	{
		public string name { get; set; } = "";
		public AnimatorControllerParameterType type { get; set; }

		public int nameHash
		{
			get { return Animator.StringToHash(name); }
		}
	}

	public enum AnimatorControllerParameterType
	{
		Float = 1,
		Int = 3,
		Bool = 4,
		Trigger = 9
	}

	/// <summary>A controller's layers, parameters, clips and state behaviours, as its asset would give them.</summary>
	public partial class RuntimeAnimatorController : Object
	{
		internal string[] m_Layers = { "Base Layer" };
		// A prefab's plain form may name its parameters (their count, names and types) and its clips (their count,
		// names and lengths).
		[SerializeField]
		internal List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
		internal List<StateMachineBehaviour> m_Behaviours = new List<StateMachineBehaviour>();
		[SerializeField]
		internal AnimationClip[] m_Clips = new AnimationClip[0];

		public AnimationClip[] animationClips
		{
			get { return (AnimationClip[])m_Clips.Clone(); }
		}
	}

	public abstract partial class StateMachineBehaviour : ScriptableObject
	{
		public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
		}

		public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
		}

		public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
		{
		}
	}

	public sealed partial class Animation : Behaviour, IEnumerable
	{
		[SerializeField]
		List<AnimationState> m_States = new List<AnimationState>();
		AnimationState m_Playing;

		public AnimationClip clip { get; set; }

		public bool isPlaying
		{
			get { return m_Playing != null; }
		}

		public AnimationState this[string name]
		{
			get { return m_States.FirstOrDefault(s => s.name == name); }
		}

		public bool Play()
		{
			return clip != null && Play(clip.name);
		}

		/// <summary>Marks the named clip as the one playing; false when the Animation has no such clip.</summary>
		public bool Play(string animation)
		{
			AnimationState state = this[animation];
			if (state == null && clip != null && clip.name == animation)
				m_States.Add(state = new AnimationState { name = animation, clip = clip });
			if (state == null)
				return false;
			m_Playing = state;
			return true;
		}

		public IEnumerator GetEnumerator()
		{
			return m_States.ToArray().GetEnumerator();
		}
	}

	public sealed partial class AnimationClip : Object
	{
		public float length { get; set; }
	}

	[Serializable]
	public sealed partial class AnimationState
	{
		public string name { get; set; }
		public AnimationClip clip { get; set; }
		public float speed { get; set; } = 1f;
		public float normalizedTime { get; set; }
	}
}
