// Stand-in for the PigeonCoopToolkit trail effects (PigeonCoopToolkit.Effects.Trails): trails that hold the
// emit state and force that code sets; they keep no trail points and draw nothing.
using UnityEngine;

namespace PigeonCoopToolkit.Effects.Trails
{
	public abstract class TrailRenderer_Base : MonoBehaviour
	{
		public bool Emit = true;

		/// <summary>Moves the trail's points by t; there are none.</summary>
		public void Translate(Vector3 t)
		{
		}

		/// <summary>Drops the trail's points (there are none) and sets Emit to emitState.</summary>
		public void ClearSystem(bool emitState)
		{
			Emit = emitState;
		}
	}

	public class Trail : TrailRenderer_Base
	{
	}

	public class SmokePlume : TrailRenderer_Base
	{
		public Vector3 ConstantForce;
	}
}
