using System;
using System.Collections.Generic;
using Geom2d;

namespace Pathfinding
{
	public enum NodeType
	{
		Normal,
		Bush,
	}

	/// <summary>
	/// A ray from Origin along Direction.
	/// </summary>
	public struct Ray
	{
		public readonly Vector Origin;
		public readonly Vector Direction;

		public Ray(Vector origin, Vector direction, bool normalize)
		{
			Origin = origin;
			Direction = normalize ? direction.Normalized() : direction;
		}

		/// <summary>
		/// How far along the ray it meets the line through point with the given normal: negative
		/// behind the origin, infinite or NaN when the ray runs along the line.
		/// </summary>
		public float Cast(Vector point, Vector normal)
		{
			return Vector.Dot(point - Origin, normal) / Vector.Dot(Direction, normal);
		}
	}

	/// <summary>
	/// One side of a polygon, as seen from Node: its Normal points into Node, OtherNode is the
	/// neighbour across it (null on the border of the mesh).
	/// </summary>
	public class ConvexPolygonEdge
	{
		public readonly Vector Start;
		public readonly Vector End;
		public readonly Vector Normal;
		public readonly float Magnitude;
		public readonly ConvexPolygonNode Node;
		public ConvexPolygonNode OtherNode { get; internal set; }

		internal ConvexPolygonEdge(ConvexPolygonNode node, Vector start, Vector end)
		{
			Node = node;
			Start = start;
			End = end;
			Magnitude = (end - start).Magnitude();
			var direction = (end - start) / Magnitude;
			// The vertices go counterclockwise, so the inside is on the left.
			Normal = new Vector(-direction.y, direction.x);
		}

		/// <summary>
		/// A unit of the team can't cross it: the mesh ends here, or the neighbour is closed to it.
		/// </summary>
		public bool IsBoundary(int teamID)
		{
			return OtherNode == null || !OtherNode.Passable(teamID);
		}

		/// <summary>Positive on the Node's side of the edge's line.</summary>
		public float SignedLineDistance(Vector point)
		{
			return Vector.Dot(point - Start, Normal);
		}

		/// <summary>The point dropped onto the edge's line.</summary>
		public Vector Project(Vector point)
		{
			var direction = (End - Start) / Magnitude;
			return Start + Vector.Dot(point - Start, direction) * direction;
		}

		internal Vector ClosestPoint(Vector point)
		{
			var direction = (End - Start) / Magnitude;
			var t = Math.Max(0f, Math.Min(Magnitude, Vector.Dot(point - Start, direction)));
			return Start + t * direction;
		}
	}

	/// <summary>
	/// A convex polygon of a navigation mesh. Passability is a mask with a bit for each team
	/// (1 &lt;&lt; teamID); AreaID names the area the scenario opens or closes and the bush a
	/// unit hides in.
	/// </summary>
	public class ConvexPolygonNode
	{
		private readonly Vector[] mVertices;
		private readonly ConvexPolygonEdge[] mEdges;
		private int mPassability;

		public int AreaID { get; private set; }
		public NodeType AreaType { get; private set; }

		public ConvexPolygonNode(Vector[] vertices, int areaID, NodeType areaType, int passability)
		{
			mVertices = (Vector[])vertices.Clone();
			float area2 = 0;
			for (int i = 0; i < mVertices.Length; i++)
				area2 += Vector.Cross(mVertices[i], mVertices[(i + 1) % mVertices.Length]);
			if (area2 < 0)
				Array.Reverse(mVertices);

			mEdges = new ConvexPolygonEdge[mVertices.Length];
			for (int i = 0; i < mVertices.Length; i++)
				mEdges[i] = new ConvexPolygonEdge(this, mVertices[i], mVertices[(i + 1) % mVertices.Length]);
			AreaID = areaID;
			AreaType = areaType;
			mPassability = passability;
		}

		public int EdgesCount { get { return mEdges.Length; } }

		public ConvexPolygonEdge Edge(int index)
		{
			return mEdges[index];
		}

		public Vector Center()
		{
			var sum = Vector.Zero;
			foreach (var v in mVertices)
				sum += v;
			return sum / mVertices.Length;
		}

		public bool Passable(int teamID)
		{
			return (mPassability & (1 << teamID)) != 0;
		}

		public void SetPassability(int teamID, bool value)
		{
			SetPassabilityMask(value ? -1 : 0, 1 << teamID);
		}

		/// <summary>The bits of mask take those of value; the others stay.</summary>
		public void SetPassabilityMask(int value, int mask)
		{
			mPassability = (mPassability & ~mask) | (value & mask);
		}

		/// <summary>
		/// The team can walk from this node to the other one through nodes open to it.
		/// </summary>
		public bool PassableTo(int teamID, ConvexPolygonNode other)
		{
			if (!other.Passable(teamID))
				return false;
			var visited = new HashSet<ConvexPolygonNode> { this };
			var queue = new Queue<ConvexPolygonNode>(visited);
			while (queue.Count > 0)
			{
				var node = queue.Dequeue();
				if (node == other)
					return true;
				foreach (var edge in node.mEdges)
				{
					if (!edge.IsBoundary(teamID) && visited.Add(edge.OtherNode))
						queue.Enqueue(edge.OtherNode);
				}
			}
			return false;
		}

		public bool Contains(Vector point)
		{
			foreach (var edge in mEdges)
			{
				if (edge.SignedLineDistance(point) < -NavMeshGraph.EPSILON)
					return false;
			}
			return true;
		}

		/// <summary>
		/// The point itself when it lies in the polygon, else the nearest point of its border;
		/// found is false only for a polygon without vertices.
		/// </summary>
		public Vector ClosestInsidePoint(Vector point, out bool found)
		{
			found = mEdges.Length > 0;
			if (!found || Contains(point))
				return point;
			var best = point;
			float bestDistance = float.MaxValue;
			foreach (var edge in mEdges)
			{
				var candidate = edge.ClosestPoint(point);
				var distance = Vector.Distance2(candidate, point);
				if (distance < bestDistance)
				{
					bestDistance = distance;
					best = candidate;
				}
			}
			return best;
		}
	}
}
