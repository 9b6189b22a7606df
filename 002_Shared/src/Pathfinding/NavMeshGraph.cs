using System;
using System.Collections.Generic;
using Geom2d;

namespace Pathfinding
{
	/// <summary>
	/// A navigation mesh: convex polygons joined where two of them share a side (the same two
	/// vertices).
	/// </summary>
	public class NavMeshGraph
	{
		public const float EPSILON = 1e-3f;

		private readonly List<ConvexPolygonNode> mNodes;

		public NavMeshGraph(IEnumerable<ConvexPolygonNode> nodes)
		{
			mNodes = new List<ConvexPolygonNode>(nodes);
			var sides = new Dictionary<(Vector, Vector), ConvexPolygonEdge>();
			foreach (var node in mNodes)
			{
				for (int i = 0; i < node.EdgesCount; i++)
				{
					var edge = node.Edge(i);
					ConvexPolygonEdge twin;
					if (sides.TryGetValue((edge.End, edge.Start), out twin))
					{
						twin.OtherNode = node;
						edge.OtherNode = twin.Node;
					}
					else
						sides[(edge.Start, edge.End)] = edge;
				}
			}
		}

		/// <summary>Calls action for each node while it returns true.</summary>
		public void Loop(Func<ConvexPolygonNode, bool> action)
		{
			foreach (var node in mNodes)
			{
				if (!action(node))
					break;
			}
		}

		/// <summary>The node that holds the point, whoever may pass it; null off the mesh.</summary>
		public ConvexPolygonNode NodeForPoint(Vector point)
		{
			foreach (var node in mNodes)
			{
				if (node.Contains(point))
					return node;
			}
			return null;
		}

		/// <summary>
		/// The node open to the team that holds the point or, when there is none, the nearest
		/// one, and the point moved into it. Null only when no node is open to the team.
		/// </summary>
		public ConvexPolygonNode ClosestNodeForPointSafe(int teamID, ref Vector point)
		{
			var node = NodeForPoint(point);
			if (node != null && node.Passable(teamID))
				return node;

			ConvexPolygonNode best = null;
			var bestPoint = point;
			float bestDistance = float.MaxValue;
			foreach (var candidate in mNodes)
			{
				if (!candidate.Passable(teamID))
					continue;
				bool found;
				var inside = candidate.ClosestInsidePoint(point, out found);
				var distance = Vector.Distance2(inside, point);
				if (found && distance < bestDistance)
				{
					bestDistance = distance;
					bestPoint = inside;
					best = candidate;
				}
			}
			if (best != null)
				point = bestPoint;
			return best;
		}

		/// <summary>
		/// The point nearest to the given one that the team can reach from start without leaving
		/// the region; hit is the node it lies in, null when nothing in the region is reachable.
		/// </summary>
		public Vector ClosestPassablePointToPointInsideCircle(int teamID, Vector point, ConvexPolygonNode start, Circle region, out ConvexPolygonNode hit)
		{
			hit = null;
			var result = point;
			float bestDistance = float.MaxValue;
			var visited = new HashSet<ConvexPolygonNode> { start };
			var queue = new Queue<ConvexPolygonNode>(visited);
			while (queue.Count > 0)
			{
				var node = queue.Dequeue();
				bool found;
				var inside = node.ClosestInsidePoint(point, out found);
				var distance = Vector.Distance2(inside, point);
				if (found && node.Passable(teamID) && region.Intersect(inside) && distance < bestDistance)
				{
					bestDistance = distance;
					result = inside;
					hit = node;
				}
				for (int i = 0; i < node.EdgesCount; i++)
				{
					var edge = node.Edge(i);
					if (edge.IsBoundary(teamID) || !region.Intersect(edge.ClosestPoint(region.Position)))
						continue;
					if (visited.Add(edge.OtherNode))
						queue.Enqueue(edge.OtherNode);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// The navigation meshes of a map, one for each unit radius.
	/// </summary>
	public class NavMeshGraphSet
	{
		public readonly Dictionary<float, NavMeshGraph> Graphs = new Dictionary<float, NavMeshGraph>();

		/// <summary>
		/// Reads the map's navigation meshes: a folder for each graph with its Radius and a Nodes
		/// folder; each node a folder with AreaID (-1 for none), AreaType (NodeType), Passability
		/// (team mask, all teams when absent) and a Points folder of (X, Y) folders. Null when
		/// the map has none.
		/// </summary>
		public static NavMeshGraphSet Read(StorageFolder folder)
		{
			if (folder == null || folder.Items.Count == 0)
				return null;
			var set = new NavMeshGraphSet();
			foreach (var graphItem in folder.Items)
			{
				var graphFolder = (StorageFolder)graphItem;
				var nodes = new List<ConvexPolygonNode>();
				foreach (var nodeItem in graphFolder.GetFolder("Nodes").Items)
				{
					var nodeFolder = (StorageFolder)nodeItem;
					var points = new List<Vector>();
					foreach (var pointItem in nodeFolder.GetFolder("Points").Items)
					{
						var pointFolder = (StorageFolder)pointItem;
						points.Add(new Vector(pointFolder.GetItemAsFloat("X"), pointFolder.GetItemAsFloat("Y")));
					}
					nodes.Add(new ConvexPolygonNode(points.ToArray(), nodeFolder.GetItemAsInt("AreaID", -1),
						(NodeType)nodeFolder.GetItemAsInt("AreaType"), nodeFolder.GetItemAsInt("Passability", -1)));
				}
				set.Graphs[graphFolder.GetItemAsFloat("Radius")] = new NavMeshGraph(nodes);
			}
			return set;
		}
	}
}
