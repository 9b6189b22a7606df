/*
 * Geometry types used by the AI: a circle sector and an oriented rectangle with exact and
 * size-padded point tests, a segment's nearest point, a 2D vector with rotations and products, and
 * the navigation mesh pieces. Angles are passed as unit vectors (cos, sin) and applied with Rotate
 * and RotateBack. A mesh node is a polygon bounded by borders. Each border refers to a shared edge
 * plus a reverse flag, so the two nodes on either side of one edge see it in opposite directions
 * and agree on which side is outside.
 */
using System;

namespace Shared.Battle
{
  public abstract partial class Common
  {
    protected partial class Ai
    {
      /// <summary>
      /// A sector around direction with half-angle given as a unit vector (cos, sin): right is
      /// direction turned counterclockwise by that angle, left is turned clockwise. A negative
      /// cosine means a half-angle over 90 degrees, so the sector covers more than a half circle.
      /// </summary>
      protected class CircleSector
      {
        private readonly Vector2D center;
        private readonly float radius;
        private readonly Vector2D left;
        private readonly Vector2D right;
        private readonly bool inverted;

        public CircleSector(Vector2D center, Vector2D angle, float radius, Vector2D direction)
        {
          this.center = center;
          this.radius = radius;
          this.right = direction;
          this.right.Rotate(angle);
          this.left = direction;
          this.left.RotateBack(angle);
          this.inverted = angle.x < 0;
        }

        /// <summary>
        /// Example: direction (1, 0) and angle (0.707, 0.707) give right (0.707, 0.707) and left
        /// (0.707, -0.707). Point (1, 0) gives crosses 0.707 and -0.707 and is inside; point (0, 1)
        /// gives a right cross of 0.707 &gt; 0 and is outside. An inverted sector accepts a point
        /// on the inner side of either edge instead of both.
        /// </summary>
        public bool IsIntersect(Vector2D point)
        {
          point -= center;
          float sqm = point.Magnitude2();
          if (sqm > radius * radius) return false;
          if (inverted)
          {
            return Vector2D.Cross(left, point) > 0 || Vector2D.Cross(right, point) < 0;
          }
          return Vector2D.Cross(left, point) >= 0 && Vector2D.Cross(right, point) <= 0;
        }

        /// <summary>
        /// Pads the radius and both edge tests by size; with a unit direction the crosses are
        /// signed distances to the edge lines. The extra dot with the bisector rejects points more
        /// than size behind the center, which the two edge tests alone would accept.
        /// </summary>
        public bool IsRoughlyIntersect(Vector2D point, float size)
        {
          point -= center;
          float sqm = point.Magnitude2();
          float checkR = radius + size;
          if (sqm > checkR * checkR) return false;
          if (inverted)
          {
            return Vector2D.Cross(left, point) > -size || Vector2D.Cross(right, point) < size;
          }
          return Vector2D.Cross(left, point) >= -size && Vector2D.Cross(right, point) <= size && Vector2D.Dot((left + right).Normalize(), point) >= -size;
        }
      }

      protected struct LineSegment
      {
        private readonly Vector2D start;
        private readonly Vector2D end;

        public LineSegment(Vector2D start, Vector2D end)
        {
          this.start = start;
          this.end = end;
        }

        /// <summary>
        /// Projects the point onto the segment and clamps to the ends. Example: start (0, 0), end
        /// (10, 0), point (4, 3) gives dot 40 and sqm 100, so the result is (4, 0); point (-2, 1)
        /// has dot -20 and returns start.
        /// </summary>
        public Vector2D GetNearestPoint(Vector2D point)
        {
          // A segment shorter than EPS returns start, which also avoids dividing by a near-zero
          // sqm below.
          if (Vector2D.NearEquals(start, end, EPS)) return start;
          Vector2D direction = end - start;
          Vector2D startDirection = point - start;
          float dot = Vector2D.Dot(direction, startDirection);
          if (dot < 0) return start;
          float sqm = direction.Magnitude2();
          if (dot > sqm) return end;

          return start + direction * (dot / sqm);
        }
      }

      protected class NavMeshEdge
      {
        public readonly Vertice start;
        public readonly Vertice end;
        public readonly int index;

        public NavMeshEdge(Vertice start, Vertice end, int index)
        {
          this.start = start;
          this.end = end;
          this.index = index;
        }
      }

      protected class NavMeshNode
      {
        public readonly NavMeshNodeBorder[] edges;
        public readonly Vector2D center;
        public readonly int index;

        public NavMeshNode(NavMeshNodeBorder[] edges, Vector2D center, int index)
        {
          this.edges = edges;
          this.index = index;
          this.center = center;
        }

        /// <summary>
        /// Uses only each border's start vertex; in a closed chain of borders every corner is some
        /// border's start. leftTop holds the minimum x and y, and rightBottom holds the maximum.
        /// With no borders, min stays at MaxValue and max at MinValue.
        /// </summary>
        public Rectangle GetBounds()
        {
          Vector2D min = new Vector2D(float.MaxValue, float.MaxValue);
          Vector2D max = new Vector2D(float.MinValue, float.MinValue);

          for (int i = 0; i < edges.Length; i++)
          {
            NavMeshNodeBorder border = edges[i];
            if (min.x > border.GetStart().position.x) min.x = border.GetStart().position.x;
            if (min.y > border.GetStart().position.y) min.y = border.GetStart().position.y;
            if (max.x < border.GetStart().position.x) max.x = border.GetStart().position.x;
            if (max.y < border.GetStart().position.y) max.y = border.GetStart().position.y;
          }
          return new Rectangle(min, max);
        }

        /// <summary>
        /// A point counts as inside unless some border reports it outside, so points lying on a
        /// border are inside, and a node with no borders contains every point.
        /// </summary>
        public bool IsIntersect(Vector2D pos)
        {
          for (int i = 0; i < edges.Length; i++)
          {
            if (edges[i].IsOutside(pos)) return false;
          }
          return true;
        }
      }

      protected struct NavMeshNodeBorder
      {
        private readonly NavMeshEdge edge;

        public readonly bool reverse;
        public readonly NavMeshNode neighbor;

        public NavMeshNodeBorder(NavMeshEdge edge, bool reverse, NavMeshNode neighbor)
        {
          this.edge = edge;
          this.reverse = reverse;
          this.neighbor = neighbor;
        }

        public int Index { get { return edge.index; } }

        public Vertice GetStart()
        {
          // The reverse flag swaps the ends so that start and end follow this node's winding
          // rather than the edge's stored order.
          return reverse ? edge.end : edge.start;
        }
        public Vertice GetEnd()
        {
          return reverse ? edge.start : edge.end;
        }
        public Vector2D GetMiddle()
        {
          return (edge.start.position + edge.end.position) * 0.5f;
        }

        /// <summary>
        /// The cross always uses the edge's stored direction. When not reversed, a negative cross
        /// (clockwise side) is outside; when reversed, a positive one is outside. The node on the
        /// other side of the same edge therefore rejects the opposite half-plane.
        /// </summary>
        public bool IsOutside(Vector2D point)
        {
          float cross = Vector2D.Cross(edge.end.position - edge.start.position, point - edge.start.position);
          return reverse ? cross > 0 : cross < 0;
        }
      }

      protected struct Rectangle
      {
        public readonly Vector2D leftTop;
        public readonly Vector2D rightBottom;

        public Rectangle(Vector2D leftTop, Vector2D rightBottom)
        {
          this.leftTop = leftTop;
          this.rightBottom = rightBottom;
        }
      }

      /// <summary>
      /// size holds half extents, since the tests compare against plus and minus size; angle is a
      /// unit vector (cos, sin) for the rotation.
      /// </summary>
      protected struct RectangleOriented
      {
        private readonly Vector2D center;
        private readonly Vector2D size;
        private readonly Vector2D angle;

        public RectangleOriented(Vector2D center, Vector2D size, Vector2D angle)
        {
          this.center = center;
          this.size = size;
          this.angle = angle;
        }

        public bool IsIntersect(Vector2D point)
        {
          // RotateBack moves the point into the rectangle's own frame, where the test is axis
          // aligned.
          point -= center;
          point.RotateBack(angle);
          return point.x >= -size.x && point.x <= size.x && point.y >= -size.y && point.y <= size.y;
        }

        public bool IsRoughlyIntersect(Vector2D point, float radius)
        {
          point -= center;
          point.RotateBack(angle);
          // Example: size (2, 1) and radius 1 give bounds of 2.85 and 1.85; corners stay square,
          // not rounded.
          radius *= 0.85f; // Approximation for better looking
          float x = size.x + radius;
          float y = size.y + radius;
          return point.x >= -x && point.x <= x && point.y >= -y && point.y <= y;
        }

        public override bool Equals(object _c)
        {
          if (_c is RectangleOriented)
            return this == (RectangleOriented)_c;
          return false;
        }

        public override int GetHashCode()
        {
          return center.GetHashCode() ^ size.GetHashCode() ^ angle.GetHashCode();
        }

        /// <summary>
        /// Exact float comparison of all three fields.
        /// </summary>
        public static bool operator ==(RectangleOriented _l, RectangleOriented _r)
        {
          return _l.center == _r.center && _l.size == _r.size && _l.angle == _r.angle;
        }

        public static bool operator !=(RectangleOriented _l, RectangleOriented _r)
        {
          return _l.center != _r.center || _l.size != _r.size || _l.angle != _r.angle;
        }
      }

      /// <summary>
      /// A mutable struct: operators and static helpers change their by-value parameters, so the
      /// caller's operands are unchanged. Angles are unit vectors built with the double
      /// constructor.
      /// </summary>
      protected struct Vector2D
      {
        public static readonly Vector2D Right = new Vector2D(1, 0);
        public static readonly Vector2D Left = new Vector2D(-1, 0);
        public static readonly Vector2D Top = new Vector2D(0, 1);
        public static readonly Vector2D Bottom = new Vector2D(0, -1);

        public float x;
        public float y;

        public Vector2D(float x, float y)
        {
          this.x = x;
          this.y = y;
        }

        public Vector2D(double angle)
        {
          this.x = (float)Math.Cos(angle);
          this.y = (float)Math.Sin(angle);
        }

        /// <summary>
        /// Complex multiplication by (angle.x, angle.y), which is a pure rotation only for a unit
        /// angle. Example: (1, 0) rotated by (0, 1) becomes (0, 1), a quarter turn
        /// counterclockwise.
        /// </summary>
        public void Rotate(Vector2D angle)
        {
          double vx = angle.x * x - angle.y * y;
          double vy = angle.y * x + angle.x * y;
          x = (float)vx;
          y = (float)vy;
        }

        /// <summary>
        /// Multiplies by the conjugate, undoing Rotate for a unit angle. Example: (0, 1) rotated
        /// back by (0, 1) becomes (1, 0).
        /// </summary>
        public void RotateBack(Vector2D angle)
        {
          double vx = angle.x * x + angle.y * y;
          double vy = angle.x * y - angle.y * x;
          x = (float)vx;
          y = (float)vy;
        }

        public float Magnitude()
        {
          return (float)Math.Sqrt((double)Magnitude2());
        }

        /// <summary>
        /// Squared length, compared against squared radii elsewhere to skip the square root.
        /// </summary>
        public float Magnitude2()
        {
          return x * x + y * y;
        }

        /// <summary>
        /// Scales this vector in place and returns a copy; a zero vector is left unchanged instead
        /// of dividing by zero.
        /// </summary>
        public Vector2D Normalize()
        {
          float m = Magnitude();
          if (m > 0)
          {
            x /= m;
            y /= m;
          }
          return this;
        }

        public static Vector2D Rotate(Vector2D vec, Vector2D angle)
        {
          vec.Rotate(angle);
          return vec;
        }

        public static Vector2D RotateBack(Vector2D vec, Vector2D angle)
        {
          vec.RotateBack(angle);
          return vec;
        }

        /// <summary>
        /// Checks each component within eps, so the tolerance region is a square, not a circle.
        /// </summary>
        public static bool NearEquals(Vector2D v1, Vector2D v2, float eps)
        {
          v1 -= v2;
          return v1.x >= -eps && v1.x <= eps && v1.y >= -eps && v1.y <= eps;
        }

        public static float Dot(Vector2D _v0, Vector2D _v1)
        {
          return (float)((_v0.x * _v1.x) + (_v0.y * _v1.y));
        }

        /// <summary>
        /// Positive when _v1 lies counterclockwise of _v0, negative when clockwise, zero when they
        /// are parallel.
        /// </summary>
        public static float Cross(Vector2D _v0, Vector2D _v1)
        {
          return (float)((_v0.x * _v1.y) - (_v0.y * _v1.x));
        }

        public override bool Equals(object _c)
        {
          if (_c is Vector2D)
            return this == (Vector2D)_c;
          return false;
        }

        public override int GetHashCode()
        {
          return x.GetHashCode() ^ y.GetHashCode();
        }

        public static Vector2D operator +(Vector2D lhs, Vector2D rhs)
        {
          lhs.x += rhs.x;
          lhs.y += rhs.y;
          return lhs;
        }

        public static Vector2D operator -(Vector2D lhs, Vector2D rhs)
        {
          lhs.x -= rhs.x;
          lhs.y -= rhs.y;
          return lhs;
        }

        public static Vector2D operator -(Vector2D vector)
        {
          vector.x = -vector.x;
          vector.y = -vector.y;
          return vector;
        }

        public static Vector2D operator *(Vector2D vector, float factor)
        {
          vector.x *= factor;
          vector.y *= factor;
          return vector;
        }

        public static Vector2D operator *(float factor, Vector2D vector)
        {
          vector.x *= factor;
          vector.y *= factor;
          return vector;
        }

        public static bool operator ==(Vector2D _l, Vector2D _r)
        {
          return _l.x == _r.x && _l.y == _r.y;
        }

        public static bool operator !=(Vector2D _l, Vector2D _r)
        {
          return _l.x != _r.x || _l.y != _r.y;
        }
      }

      protected class Vertice
      {
        /// <summary>
        /// Map compares Vertice objects by reference when it walks shared corners, so each corner
        /// must be a single shared instance.
        /// </summary>
        public readonly Vector2D position;
        public readonly int index;

        public Vertice(Vector2D position, int index)
        {
          this.position = position;
          this.index = index;
        }
      }
    }
  }
}
