// Stand-in for the Unity engine (not rebuilt): physics is not simulated; colliders hold their values and
// a ray meets the enabled colliders' world bounds (boxes) and nothing else.
namespace UnityEngine
{
	public partial class Collider : Component
	{
		public bool enabled { get; set; } = true;

		internal virtual Bounds WorldBounds
		{
			get { return new Bounds(transform.position, Vector3.zero); }
		}
	}

	public partial class BoxCollider : Collider
	{
		public Vector3 center { get; set; } = Vector3.zero;
		public Vector3 size { get; set; } = Vector3.one;

		internal override Bounds WorldBounds
		{
			get { return new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale)); }
		}
	}

	public static partial class Physics
	{
		/// <summary>The nearest hit of the ray on an enabled collider's world bounds.</summary>
		public static bool Raycast(Ray ray, out RaycastHit hitInfo)
		{
			hitInfo = new RaycastHit();
			float best = float.PositiveInfinity;
			foreach (Collider c in Object.FindObjectsOfType<Collider>())
			{
				float d;
				if (c.enabled && IntersectRay(c.WorldBounds, ray, out d) && d < best)
				{
					best = d;
					hitInfo = new RaycastHit { collider = c, distance = d, point = ray.GetPoint(d) };
				}
			}
			return hitInfo.collider != null;
		}

		static bool IntersectRay(Bounds b, Ray ray, out float distance)
		{
			float tMin = 0f, tMax = float.PositiveInfinity;
			Vector3 lo = b.min, hi = b.max;
			for (int i = 0; i < 3; i++)
			{
				float o = ray.origin[i], d = ray.direction[i], min = lo[i], max = hi[i];
				if (Mathf.Abs(d) < 1E-09f)
				{
					if (o < min || o > max)
					{
						distance = 0f;
						return false;
					}
					continue;
				}
				float t1 = (min - o) / d, t2 = (max - o) / d;
				tMin = Mathf.Max(tMin, Mathf.Min(t1, t2));
				tMax = Mathf.Min(tMax, Mathf.Max(t1, t2));
			}
			distance = tMin;
			return tMin <= tMax;
		}
	}
}
