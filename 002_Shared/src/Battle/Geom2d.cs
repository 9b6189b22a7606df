using System;
using System.Collections.Generic;

namespace Geom2d
{
	/// <summary>
	/// A point or direction on the battle plane; angles are in radians counter-clockwise from the
	/// abscissa.
	/// </summary>
	public struct Vector
	{
		public static readonly Vector Zero = new Vector(0, 0);
		public static readonly Vector Abscissa = new Vector(1, 0);

		public float x;
		public float y;

		public Vector(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector FromAngle(float radians)
		{
			return new Vector((float)Math.Cos(radians), (float)Math.Sin(radians));
		}

		public float Magnitude()
		{
			return (float)Math.Sqrt(Magnitude2());
		}

		public float Magnitude2()
		{
			return x * x + y * y;
		}

		/// <summary>
		/// A zero vector stays zero.
		/// </summary>
		public Vector Normalized()
		{
			float m = Magnitude();
			return m > 0 ? new Vector(x / m, y / m) : this;
		}

		public bool NearZero()
		{
			return Magnitude2() < 1e-12f;
		}

		public static bool NearEquals(Vector a, Vector b, float eps)
		{
			return Math.Abs(a.x - b.x) <= eps && Math.Abs(a.y - b.y) <= eps;
		}

		public Vector RotateRadians(float radians)
		{
			float c = (float)Math.Cos(radians);
			float s = (float)Math.Sin(radians);
			return new Vector(c * x - s * y, s * x + c * y);
		}

		public Vector RotateDegrees(float degrees)
		{
			return RotateRadians(degrees * (float)Math.PI / 180f);
		}

		public float ToRadiansAngle
		{
			get { return (float)Math.Atan2(y, x); }
		}

		public float ToDegreesAngle
		{
			get { return ToRadiansAngle * 180f / (float)Math.PI; }
		}

		public static float Distance(Vector a, Vector b)
		{
			return (a - b).Magnitude();
		}

		public static float Distance2(Vector a, Vector b)
		{
			return (a - b).Magnitude2();
		}

		public static float Dot(Vector a, Vector b)
		{
			return a.x * b.x + a.y * b.y;
		}

		/// <summary>
		/// Positive when b lies counter-clockwise of a.
		/// </summary>
		public static float Cross(Vector a, Vector b)
		{
			return a.x * b.y - a.y * b.x;
		}

		public static Vector Lerp(Vector a, Vector b, float t)
		{
			return new Vector(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
		}

		public static Vector operator +(Vector a, Vector b) { return new Vector(a.x + b.x, a.y + b.y); }
		public static Vector operator -(Vector a, Vector b) { return new Vector(a.x - b.x, a.y - b.y); }
		public static Vector operator -(Vector a) { return new Vector(-a.x, -a.y); }
		public static Vector operator *(Vector a, float f) { return new Vector(a.x * f, a.y * f); }
		public static Vector operator *(float f, Vector a) { return new Vector(a.x * f, a.y * f); }
		public static Vector operator /(Vector a, float f) { return new Vector(a.x / f, a.y / f); }
		public static bool operator ==(Vector a, Vector b) { return a.x == b.x && a.y == b.y; }
		public static bool operator !=(Vector a, Vector b) { return !(a == b); }
		// The client's view: the plane's x and y are the world's x and z, at ground height.
		public static implicit operator UnityEngine.Vector3(Vector v) { return new UnityEngine.Vector3(v.x, 0f, v.y); }
		public static explicit operator Vector(UnityEngine.Vector3 v) { return new Vector(v.x, v.z); }
		// On screen and minimap, x and y as they are.
		public static implicit operator UnityEngine.Vector2(Vector v) { return new UnityEngine.Vector2(v.x, v.y); }

		public override bool Equals(object obj)
		{
			return obj is Vector && this == (Vector)obj;
		}

		public override int GetHashCode()
		{
			return x.GetHashCode() ^ (y.GetHashCode() << 2);
		}

		public override string ToString()
		{
			return string.Format("({0:F2}, {1:F2})", x, y);
		}
	}

	/// <summary>
	/// A facing on the plane, kept as an angle in radians.
	/// </summary>
	public struct Rotation
	{
		public static readonly Rotation Identity = new Rotation(0f);

		private float mRadians;

		public Rotation(float radians)
		{
			mRadians = radians;
		}

		/// <summary>
		/// The facing along a direction; a zero direction faces the abscissa.
		/// </summary>
		public Rotation(Vector direction)
		{
			mRadians = direction.NearZero() ? 0f : direction.ToRadiansAngle;
		}

		public float Angle
		{
			get { return mRadians; }
		}

		public Vector Direction
		{
			get { return Vector.FromAngle(mRadians); }
		}

		/// <summary>
		/// Turns along the shorter arc: from 170 to -170 degrees passes through 180.
		/// </summary>
		public static Rotation Lerp(Rotation a, Rotation b, float t)
		{
			double delta = Math.IEEERemainder(b.mRadians - a.mRadians, 2 * Math.PI);
			return new Rotation((float)(a.mRadians + delta * t));
		}

		public override string ToString()
		{
			return string.Format("{0:F1}deg", mRadians * 180f / Math.PI);
		}
	}

	/// <summary>
	/// An axis-aligned rectangle given by its left (x), top (y, the larger ordinate), width and
	/// height.
	/// </summary>
	public struct Rect
	{
		public float X;
		public float Y;
		public float Width;
		public float Height;

		public Rect(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public Rect(Vector min, Vector max)
			: this(min.x, max.y, max.x - min.x, max.y - min.y)
		{
		}

		public Vector Min
		{
			get { return new Vector(X, Y - Height); }
		}

		public Vector Max
		{
			get { return new Vector(X + Width, Y); }
		}

		public void Set(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public Vector Center
		{
			get { return new Vector(X + Width / 2, Y - Height / 2); }
		}
	}

	public struct Circle
	{
		public Vector Position;
		public float Radius;

		public Circle(Vector position, float radius)
		{
			Position = position;
			Radius = radius;
		}

		public bool Intersect(Vector point)
		{
			return Vector.Distance2(Position, point) <= Radius * Radius;
		}

		/// <summary>
		/// Touching circles intersect.
		/// </summary>
		public bool Intersect(Circle other)
		{
			float r = Radius + other.Radius;
			return Vector.Distance2(Position, other.Position) <= r * r;
		}
	}

	/// <summary>
	/// A pie slice with its apex at Position, opening Angle radians wide around Direction.
	/// </summary>
	public struct CircleSector
	{
		public Vector Position;
		public float Radius;
		public Vector Direction;
		public float Angle;

		public CircleSector(Vector position, float radius, Vector direction, float angle)
		{
			Position = position;
			Radius = radius;
			Direction = direction.Normalized();
			Angle = angle;
		}

		public float AngleDegrees
		{
			get { return Angle * 180f / (float)Math.PI; }
		}

		/// <summary>
		/// True when the circle reaches into the slice: its centre lies inside, or it touches one
		/// of the two radii or the apex.
		/// </summary>
		public bool Intersect(Circle circle)
		{
			if (!new Circle(Position, Radius).Intersect(circle))
				return false;
			Vector d = circle.Position - Position;
			if (d.NearZero() || Angle >= 2 * Math.PI)
				return true;
			float half = Angle / 2;
			float delta = (float)Math.Abs(Math.IEEERemainder(d.ToRadiansAngle - Direction.ToRadiansAngle, 2 * Math.PI));
			if (delta <= half)
				return true;
			Vector end1 = Position + Direction.RotateRadians(half) * Radius;
			Vector end2 = Position + Direction.RotateRadians(-half) * Radius;
			return Segments.Distance2(circle.Position, Position, end1) <= circle.Radius * circle.Radius
				|| Segments.Distance2(circle.Position, Position, end2) <= circle.Radius * circle.Radius;
		}
	}

	/// <summary>
	/// A convex quadrilateral, its corners P0..P3 in order around it.
	/// </summary>
	public struct Quad
	{
		public Vector P0;
		public Vector P1;
		public Vector P2;
		public Vector P3;

		public Quad(Vector p0, Vector p1, Vector p2, Vector p3)
		{
			P0 = p0;
			P1 = p1;
			P2 = p2;
			P3 = p3;
		}

		/// <summary>
		/// A rectangle that starts at position (moved by offset, given in the frame of direction)
		/// and runs width along direction, height across it, centred on the direction line.
		/// P0..P1 is the far-to-near side along the direction.
		/// </summary>
		public static Quad RectWithOffset(Vector position, float width, float height, Vector direction, Vector offset)
		{
			Vector d = direction.Normalized();
			Vector n = new Vector(-d.y, d.x);
			if (!offset.NearZero())
				offset = offset.RotateRadians(d.ToRadiansAngle);
			Vector start = position + offset;
			Vector far = start + d * width;
			Vector side = n * (height / 2);
			return new Quad(far - side, start - side, start + side, far + side);
		}

		public Rect BBox
		{
			get
			{
				float minX = Math.Min(Math.Min(P0.x, P1.x), Math.Min(P2.x, P3.x));
				float maxX = Math.Max(Math.Max(P0.x, P1.x), Math.Max(P2.x, P3.x));
				float minY = Math.Min(Math.Min(P0.y, P1.y), Math.Min(P2.y, P3.y));
				float maxY = Math.Max(Math.Max(P0.y, P1.y), Math.Max(P2.y, P3.y));
				return new Rect(minX, maxY, maxX - minX, maxY - minY);
			}
		}

		public bool Contains(Vector point)
		{
			float c0 = Vector.Cross(P1 - P0, point - P0);
			float c1 = Vector.Cross(P2 - P1, point - P1);
			float c2 = Vector.Cross(P3 - P2, point - P2);
			float c3 = Vector.Cross(P0 - P3, point - P3);
			return (c0 >= 0 && c1 >= 0 && c2 >= 0 && c3 >= 0) || (c0 <= 0 && c1 <= 0 && c2 <= 0 && c3 <= 0);
		}

		public bool Intersect(Circle circle)
		{
			if (Contains(circle.Position))
				return true;
			float r2 = circle.Radius * circle.Radius;
			return Segments.Distance2(circle.Position, P0, P1) <= r2
				|| Segments.Distance2(circle.Position, P1, P2) <= r2
				|| Segments.Distance2(circle.Position, P2, P3) <= r2
				|| Segments.Distance2(circle.Position, P3, P0) <= r2;
		}
	}

	internal static class Segments
	{
		/// <summary>
		/// Squared distance from point to the segment a-b.
		/// </summary>
		public static float Distance2(Vector point, Vector a, Vector b)
		{
			Vector ab = b - a;
			float len2 = ab.Magnitude2();
			float t = len2 > 0 ? Vector.Dot(point - a, ab) / len2 : 0;
			t = Math.Max(0, Math.Min(1, t));
			return Vector.Distance2(point, a + ab * t);
		}
	}

	/// <summary>
	/// A body of a set: a circle of fixed size that belongs to Owner and moves with Position.
	/// </summary>
	public sealed class CircleObject<T>
	{
		private readonly BaseCircleObjectSet<T> mSet;

		internal CircleObject(BaseCircleObjectSet<T> set, float size, T owner)
		{
			mSet = set;
			Size = size;
			Owner = owner;
		}

		public T Owner { get; private set; }
		public float Size { get; set; }
		public Vector Position { get; set; }

		public void Destroy()
		{
			mSet.Remove(this);
		}
	}

	/// <summary>
	/// The bodies of a world, for the owners whose centre lies in a region.
	/// </summary>
	public abstract class BaseCircleObjectSet<T>
	{
		public abstract CircleObject<T> CreateObject(float size, T owner);

		public abstract IEnumerable<T> Select(Circle region);

		public abstract float MaxUnitSize { get; }

		internal abstract void Remove(CircleObject<T> obj);
	}

	/// <summary>
	/// Keeps the bodies sorted by abscissa when selecting, so a region only scans the bodies of
	/// its own x span.
	/// </summary>
	public class CircleObjectSortedSet<T> : BaseCircleObjectSet<T>
	{
		private readonly List<CircleObject<T>> mObjects = new List<CircleObject<T>>();
		private static readonly Comparison<CircleObject<T>> ByX = (a, b) => a.Position.x.CompareTo(b.Position.x);

		public override CircleObject<T> CreateObject(float size, T owner)
		{
			var obj = new CircleObject<T>(this, size, owner);
			mObjects.Add(obj);
			return obj;
		}

		internal override void Remove(CircleObject<T> obj)
		{
			mObjects.Remove(obj);
		}

		public override float MaxUnitSize
		{
			get
			{
				float max = 0;
				foreach (var obj in mObjects)
					max = Math.Max(max, obj.Size);
				return max;
			}
		}

		public override IEnumerable<T> Select(Circle region)
		{
			mObjects.Sort(ByX);
			var found = new List<T>();
			float minX = region.Position.x - region.Radius;
			int lo = 0, hi = mObjects.Count;
			while (lo < hi)
			{
				int mid = (lo + hi) / 2;
				if (mObjects[mid].Position.x < minX) lo = mid + 1; else hi = mid;
			}
			for (int i = lo; i < mObjects.Count && mObjects[i].Position.x <= region.Position.x + region.Radius; i++)
			{
				if (region.Intersect(mObjects[i].Position))
					found.Add(mObjects[i].Owner);
			}
			return found;
		}
	}
}
