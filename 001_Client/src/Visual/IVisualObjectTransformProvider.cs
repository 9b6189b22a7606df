/*
 * Contract exposing a position and rotation as Unity Vector3 and Quaternion values.
 */
using UnityEngine;

namespace Visual
{
		public interface IVisualObjectTransformProvider
		{
				Vector3 Position { get; }
				Quaternion Rotation { get; }
		}
}
