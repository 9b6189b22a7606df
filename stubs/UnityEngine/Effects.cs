// Stand-in for the Unity engine (not rebuilt): particles and audio are not played; ParticleSystem and
// AudioSource hold the values the scripts set and read back.
namespace UnityEngine
{
	public sealed partial class ParticleSystem : Component
	{
		bool m_EmissionEnabled = true;

		public Color startColor { get; set; } = Color.white;

		/// <summary>A view on the system's emission settings, as the engine gives it: setting through a copy sets the system.</summary>
		public struct EmissionModule
		{
			readonly ParticleSystem m_System;

			internal EmissionModule(ParticleSystem system)
			{
				m_System = system;
			}

			public bool enabled
			{
				get { return m_System.m_EmissionEnabled; }
				set { m_System.m_EmissionEnabled = value; }
			}
		}

		public EmissionModule emission
		{
			get { return new EmissionModule(this); }
		}

		public void Play()
		{
		}

		public void Clear()
		{
		}
	}

	public sealed partial class AudioSource : Behaviour
	{
		public float pitch { get; set; } = 1f;
	}
}
