/*
 * Provides a plain three-float vector for visual data, with per-component Min and Max, arithmetic
 * and exact comparison. Serialize writes or reads x, y, z in that order through ref arguments, so
 * that order is the stored format. Equality compares the floats exactly, with no tolerance.
 */
using System;
using Shared.BinarySerializer;

namespace Geom3d
{
	/// <summary>
	/// A point, rotation or scale of the visual data (fx and dispatch offsets); it serializes as
	/// x, y, z.
	/// </summary>
	public struct Vector3 : IDataStruct
	{
		public static readonly Vector3 zero = new Vector3(0, 0, 0);
		public static readonly Vector3 one = new Vector3(1, 1, 1);

		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public bool Serialize(IBinarySerializer dst)
		{
			dst.Add(ref x);
			dst.Add(ref y);
			dst.Add(ref z);
			return true;
		}

		public static Vector3 Max(Vector3 a, Vector3 b)
		{
			return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
		}

		/// <summary>
		/// Min and Max together give a bounding box of points, with each axis chosen separately.
		/// </summary>
		public static Vector3 Min(Vector3 a, Vector3 b)
		{
			return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
		/// <summary>
		/// Multiplies per component rather than taking a dot or cross product: (1,2,3)*(2,2,0)
		/// gives (2,4,0).
		/// </summary>
		public static Vector3 operator *(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
		public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
		public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }

		public override bool Equals(object obj)
		{
			return obj is Vector3 && this == (Vector3)obj;
		}

		public override int GetHashCode()
		{
			// The shifts make the hash depend on which component holds a value, not only on the
			// set of values.
			return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
		}

		public override string ToString()
		{
			return string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z);
		}
	}
}
