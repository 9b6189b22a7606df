/*
 * Locates points on a navigation mesh and finds paths across it. NodeForPoint binary-searches x
 * slabs and then y slabs of node bounds, and tests only the nodes overlapping that cell. FindPath
 * handles a start and finish in the same node directly. Otherwise it runs findAStar over edge
 * midpoints, walks back through prevNode to gather the left and right corners of each crossed
 * edge, and funnels them into corner points. The path, points, closed and open buffers are fields
 * reused by every call, so one FindPath must finish before another starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Battle
{
  public abstract partial class Common
  {
    protected partial class Ai
    {
      protected partial class Map
      {
        public readonly float radius;
        public readonly Vertice[] vertices;
        public readonly NavMeshEdge[] edges;
        public readonly NavMeshNode[] navMesh;
        private readonly Rectangle[] navMeshBorders;
        /// <summary>
        /// For each x slab: its start x and its y slabs; each y slab pairs a start y with the
        /// indices of nodes whose bounds overlap it.
        /// </summary>
        private Pair<float, Pair<float, int[]>[]>[] nodesSorted;

        private readonly ListGrowable<Vector2D> path = new ListGrowable<Vector2D>();
        private readonly ListGrowable<VInfo> points = new ListGrowable<VInfo>();
        /// <summary>
        /// One search node per edge index, left null for edges with no node on either side.
        /// </summary>
        private readonly EdgeNode[] closed;
        private readonly MinHeap open;

        /// <summary>
        /// Builds the lookup tables over the mesh: node bounds sorted into x slabs and, inside
        /// each, y slabs for NodeForPoint; and one search node per edge that has a node on either
        /// side, linked to the edges of those nodes, for findAStar.
        /// </summary>
        public Map(float radius, Vertice[] vertices, NavMeshEdge[] edges, NavMeshNode[] navMesh)
        {
          this.radius = radius;
          this.vertices = vertices;
          this.edges = edges;
          this.navMesh = navMesh;

          navMeshBorders = new Rectangle[navMesh.Length];
          List<NodeSide> xSides = new List<NodeSide>(navMesh.Length * 2);
          for (int i = 0; i < navMesh.Length; i++)
          {
            navMeshBorders[i] = navMesh[i].GetBounds();
            xSides.Add(new NodeSide(i, navMeshBorders[i].leftTop.x, false));
            xSides.Add(new NodeSide(i, navMeshBorders[i].rightBottom.x, true));
          }
          // Each entry pairs a side coordinate with the nodes whose bounds are still open just
          // after it.
          List<Pair<float, int[]>> xAxis = GetNodexAxisSorted(xSides);
          // The far side closes the last slab, so the search has an upper bound to stop at.
          if (xAxis.Count > 0) xAxis.Add(new Pair<float, int[]>(xSides.Max(side => side.coordinate), new int[0]));
          nodesSorted = new Pair<float, Pair<float, int[]>[]>[xAxis.Count];
          for (int i = 0; i < xAxis.Count; i++)
          {
            int[] slab = xAxis[i].second;
            List<NodeSide> ySides = new List<NodeSide>(slab.Length * 2);
            foreach (int nodeIndex in slab)
            {
              ySides.Add(new NodeSide(nodeIndex, navMeshBorders[nodeIndex].leftTop.y, false));
              ySides.Add(new NodeSide(nodeIndex, navMeshBorders[nodeIndex].rightBottom.y, true));
            }
            List<Pair<float, int[]>> yAxis = GetNodexAxisSorted(ySides);
            if (yAxis.Count > 0) yAxis.Add(new Pair<float, int[]>(ySides.Max(side => side.coordinate), new int[0]));
            nodesSorted[i] = new Pair<float, Pair<float, int[]>[]>(xAxis[i].first, yAxis.ToArray());
          }

          // A border seen from the node it is not reversed in leads to the left side of its edge,
          // from the other node to the right side; findAStar picks the side by the same flag.
          NavMeshNode[] left = new NavMeshNode[edges.Length];
          NavMeshNode[] right = new NavMeshNode[edges.Length];
          foreach (NavMeshNode node in navMesh)
          {
            foreach (NavMeshNodeBorder border in node.edges)
            {
              // Borders with no neighbor are outer walls and get no link.
              if (border.neighbor == null) continue;
              if (border.reverse) right[border.Index] = border.neighbor;
              else left[border.Index] = border.neighbor;
            }
          }

          closed = new EdgeNode[edges.Length];
          for (int i = 0; i < edges.Length; i++)
          {
            // An edge with no node on either side gets no search node; FillLinks only follows
            // borders with neighbors, so it never reaches these null entries.
            if (left[i] == null && right[i] == null) continue;
            Vector2D middle = (edges[i].start.position + edges[i].end.position) * 0.5f;
            closed[i] = new EdgeNode(i, middle, new EdgeNodeSide(left[i], NewLinks(left[i], i)), new EdgeNodeSide(right[i], NewLinks(right[i], i)));
          }
          // Links point into closed, so they are filled in a second pass after every search node
          // exists.
          for (int i = 0; i < closed.Length; i++)
          {
            if (closed[i] == null) continue;
            FillLinks(closed[i].leftSide, closed[i]);
            FillLinks(closed[i].rightSide, closed[i]);
          }
          open = new MinHeap(edges.Length);
        }

        /// <summary>
        /// Counts the node's other passable borders with the same filter FillLinks uses, so
        /// FillLinks fills the array exactly.
        /// </summary>
        private static EdgeNodeLink[] NewLinks(NavMeshNode node, int edgeIndex)
        {
          if (node == null) return new EdgeNodeLink[0];
          return new EdgeNodeLink[node.edges.Count(border => border.neighbor != null && border.Index != edgeIndex)];
        }

        /// <summary>
        /// Links from this edge to every other passable edge of the node on this side, weighted by
        /// the distance between edge midpoints; the border's reverse flag tells findAStar which
        /// side of the target edge it reaches.
        /// </summary>
        private void FillLinks(EdgeNodeSide side, EdgeNode from)
        {
          if (side.neighbor == null) return;
          int k = 0;
          foreach (NavMeshNodeBorder border in side.neighbor.edges)
          {
            if (border.neighbor == null || border.Index == from.edgeIndex) continue;
            EdgeNode to = closed[border.Index];
            side.links[k++] = new EdgeNodeLink(to, (to.middle - from.middle).Magnitude(), border.reverse);
          }
        }

        /// <summary>
        /// Sweeps the sorted sides, adding a node at its near side and removing it at its far side,
        /// and records the active set after each side except the last. Example: A on [0,2] listed
        /// before B on [2,4] gives (0,[A]), then (2,[]) after A closes, which B's start replaces
        /// with (2,[B]). Fewer than two sides give an empty list.
        /// </summary>
        private List<Pair<float, int[]>> GetNodexAxisSorted(List<NodeSide> nodesSides)
        {
          if (nodesSides.Count <= 1) return new List<Pair<float, int[]>>(0);

          nodesSides = nodesSides.OrderBy(side => side.coordinate).ToList();
          List<Pair<float, int[]>> result = new List<Pair<float, int[]>>(nodesSides.Count - 1);
          LinkedList<int> active = new LinkedList<int>();
          LinkedListNode<int>[] lookup = new LinkedListNode<int>[navMesh.Length];
          for (int i = 0; i < nodesSides.Count - 1; i++)
          {
            NodeSide side = nodesSides[i];
            if (side.end)
            {
              active.Remove(lookup[side.nodeIndex]);
            }
            else
            {
              lookup[side.nodeIndex] = active.AddLast(side.nodeIndex);
            }
            if (result.Count > 0)
            {
              int lastIndex = result.Count - 1;
              Pair<float, int[]> last = result[lastIndex];
              if (last.first == side.coordinate && last.second.Length == 0) result.RemoveAt(lastIndex);
            }

            result.Add(new Pair<float, int[]>(side.coordinate, active.ToArray()));
          }
          return result;
        }

        public NavMeshNode NodeForPoint(Vector2D pos)
        {
          int axisX = BinarySearchIterative(nodesSorted, pos.x);
          // Out of range on either axis means no node; the closing entry has no nodes, so a point
          // there also returns null.
          if (axisX < 0 || axisX >= nodesSorted.Length) return null;
          Pair<float, int[]>[] axisYArray = nodesSorted[axisX].second;
          int axisY = BinarySearchIterative(axisYArray, pos.y);
          if (axisY < 0 || axisY >= axisYArray.Length) return null;
          int[] activeNodes = axisYArray[axisY].second;

          for (int i = 0; i < activeNodes.Length; i++)
          {
            NavMeshNode node = navMesh[activeNodes[i]];
            if (node.IsIntersect(pos)) return node;
          }
          return null;
        }

        /// <summary>
        /// Returns the last index whose first is at most coordinate, -1 below the first entry and
        /// Length above the last. Example: firsts 0, 2, 4, 6 and coordinate 3 narrow to indices 1
        /// and 2 and return 1. Coordinate 6 returns 2, the last real slab, not the closing entry.
        /// </summary>
        public static int BinarySearchIterative<T>(Pair<float, T>[] array, float coordinate)
        {
          int iFirsth = 0;
          int iLast = array.Length - 1;

          if (coordinate < array[iFirsth].first) return -1;
          if (coordinate > array[iLast].first) return array.Length;

          while (iLast - iFirsth > 1)
          {
            int iMiddle = (iFirsth + iLast) / 2;
            if (coordinate == array[iMiddle].first) return iMiddle;
            if (coordinate < array[iMiddle].first) iLast = iMiddle;
            else iFirsth = iMiddle;
          }

          return iFirsth;
        }

        /// <summary>
        /// Returns null when no path exists; the path buffer is cleared before each search.
        /// </summary>
        public Vector2D[] FindPath(Vector2D start, Vector2D finish)
        {
          path.Clear();
          if (FindPath(start, finish, path))
          {
            return path.ToArray();
          }
          return null;
        }
        /// <summary>
        /// Appends to path without clearing it, so the caller must pass an empty list.
        /// </summary>
        public bool FindPath(Vector2D start, Vector2D finish, ListGrowable<Vector2D> path)
        {
          NavMeshNode startNode = NodeForPoint(start);
          NavMeshNode finishNode = NodeForPoint(finish);
          if (finishNode == null || startNode == null)
          {
            return false;
          }

          if (finishNode == startNode)
          {
            // Within one node the path is the straight start-to-finish segment.
            path.Add(start);
            path.Add(finish);
            return true;
          }

          EdgeNode endNode = findAStar(start, startNode, finish, finishNode);
          if (endNode == null) return false;

          points.Clear();
          // The path is built from finish back to start and reversed at the end.
          path.Add(finish);

          NavMeshEdge edge = edges[endNode.edgeIndex];
          // Decides which end of the last crossed edge is on the right, as seen from the finish
          // node's center.
          bool isRight = Vector2D.Cross(edge.start.position - finishNode.center, edge.end.position - finishNode.center) < 0;
          var rightPoint = isRight ? edge.end : edge.start;
          var leftPoint = isRight ? edge.start : edge.end;

          points.Add(new VInfo(rightPoint.position, right: true));
          points.Add(new VInfo(leftPoint.position, right: false));

          endNode = endNode.prevNode;

          // Each earlier edge shares one corner with the current portal; its other end becomes the
          // new left or right corner. An edge that shares neither corner adds nothing.
          for (; endNode != null; endNode = endNode.prevNode)
          {
            edge = edges[endNode.edgeIndex];
            if (edge.start == rightPoint)
            {
              leftPoint = edge.end;
              points.Add(new VInfo(leftPoint.position, right: false));
            }
            else if (edge.start == leftPoint)
            {
              rightPoint = edge.end;
              points.Add(new VInfo(rightPoint.position, right: true));
            }
            else if (edge.end == rightPoint)
            {
              leftPoint = edge.start;
              points.Add(new VInfo(leftPoint.position, right: false));
            }
            else if (edge.end == leftPoint)
            {
              rightPoint = edge.start;
              points.Add(new VInfo(rightPoint.position, right: true));
            }

          }
          // The start is added as both a right and a left point, which closes the funnel at the
          // start.
          points.Add(new VInfo(start, right: true));
          points.Add(new VInfo(start, right: false));
          SimpleStupidFunnel(finish, points, path);
          path.Add(start);
          path.Reverse();
          return true;
        }
      }
    }
  }
}
