/*
 * Finds a route across a navigation mesh by running A* over mesh edges rather than mesh nodes,
 * then straightens the corners with a funnel pass. Each EdgeNode is an edge with a midpoint and
 * two sides. A side names the node beyond it and links to the edges reachable through that node,
 * with their distances. findAStar reuses the EdgeNode objects in closed and the heap in open. It
 * returns an edge whose exit side reaches the end node, and that edge's prevNode chain leads back
 * to a start edge. SimpleStupidFunnel turns a corridor of wall vertices into corner points on a
 * path.
 */
using System;

namespace Shared.Battle
{
    public abstract partial class Common
    {
        protected partial class Ai
        {
            protected partial class Map
            {
                private struct NodeSide
                {
                    public readonly int nodeIndex;
                    public readonly float coordinate;
                    public readonly bool end;

                    public NodeSide(int nodeIndex, float coordinate, bool end)
                    {
                        this.nodeIndex = nodeIndex;
                        this.coordinate = coordinate;
                        this.end = end;
                    }
                }

                /// <summary>
                /// Search state per edge: fromStart is the cost walked so far, toFinish the
                /// straight-line estimate to the finish, and dist their sum, used as the heap key.
                /// reverse selects which side the search leaves through.
                /// </summary>
                private class EdgeNode : IComparable<EdgeNode>
                {
                    public readonly int edgeIndex;

                    public readonly Vector2D middle;

                    public readonly EdgeNodeSide leftSide;
                    public readonly EdgeNodeSide rightSide;

                    public EdgeNode prevNode;

                    public float fromStart;
                    public float toFinish;

                    public float dist;

                    public bool reverse;


                    public EdgeNode(int edgeIndex, Vector2D middle, EdgeNodeSide leftSide, EdgeNodeSide rightSide)
                    {
                        this.edgeIndex = edgeIndex;
                        this.middle = middle;
                        this.leftSide = leftSide;
                        this.rightSide = rightSide;
                    }

                    public EdgeNodeSide GetSide()
                    {
                        // Picks the exit side, rightSide when reverse is set and leftSide
                        // otherwise; findAStar compares this side's neighbor with the end node.
                        return reverse ? rightSide : leftSide;
                    }

                    public int CompareTo(EdgeNode other)
                    {
                        return dist.CompareTo(other.dist);
                    }
                }

                private struct EdgeNodeSide
                {
                    public readonly NavMeshNode neighbor;
                    public readonly EdgeNodeLink[] links;

                    public EdgeNodeSide(NavMeshNode neighbor, EdgeNodeLink[] links)
                    {
                        this.neighbor = neighbor;
                        this.links = links;
                    }
                }

                private struct EdgeNodeLink
                {
                    public readonly EdgeNode node;
                    public readonly float dist;
                    public readonly bool reverse;

                    /// <summary>
                    /// The side argument is stored as reverse and copied onto the target edge when
                    /// this link improves it, so it decides which of that edge's sides is used
                    /// next.
                    /// </summary>
                    public EdgeNodeLink(EdgeNode node, float dist, bool side)
                    {
                        this.node = node;
                        this.dist = dist;
                        this.reverse = side;
                    }
                }

                /// <summary>
                /// Funnel corridor vertex. isTop says which of the two corridor walls the point
                /// belongs to: the right one, as the path builder names it.
                /// </summary>
                private struct VInfo
                {
                    public readonly Vector2D p;
                    public readonly bool isTop;

                    public VInfo(Vector2D p, bool right)
                    {
                        this.p = p;
                        this.isTop = right;
                    }
                }

                /// <summary>
                /// A min-heap on dist whose root at 0 has the single child 1; below that, node k
                /// has children 2k and 2k+1 and parent k &gt;&gt; 1. Down from 0 only compares slot
                /// 1, and Up from 3 moves to 1, then to 0.
                /// </summary>
                private class MinHeap
                {
                    private readonly EdgeNode[] mData;
                    private int length;

                    /// <summary>
                    /// Capacity is fixed and Enqueue does not grow the array, so size must cover
                    /// every edge that can be open at once.
                    /// </summary>
                    public MinHeap(int size)
                    {
                        mData = new EdgeNode[size];
                    }

                    public void Clear()
                    {
                        length = 0;
                    }

                    public int Count()
                    {
                        return length;
                    }

                    public void Enqueue(EdgeNode data)
                    {
                        mData[length] = data;
                        Up(length);
                        length++;
                    }

                    public EdgeNode Dequeue()
                    {
                        if (length == 0)
                            return null;
                        int id = length - 1;
                        var value = mData[0];
                        mData[0] = mData[id];
                        length--;
                        Down(0);
                        return value;
                    }

                    /// <summary>
                    /// Searches only the live part of the heap, so an item already dequeued is not
                    /// found and nothing moves.
                    /// </summary>
                    public void Up(EdgeNode data)
                    {
                        for (int i = 0; i < length; i++)
                            if (mData[i] == data)
                            {
                                Up(i);
                                return;
                            }
                    }

                    private void Up(int id)
                    {
                        while (id > 0)
                        {
                            int parent = id >> 1;
                            var idNode = mData[id];
                            var parentNode = mData[parent];
                            if (idNode.dist < parentNode.dist)
                            {
                                mData[id] = parentNode;
                                mData[parent] = idNode;

                                id = parent;
                            }
                            else
                                break;
                        }
                    }

                    private void Down(int id)
                    {
                        while (true)
                        {
                            int target = id << 1;
                            if (target >= length)
                                break;
                            int right = target + 1;
                            if (right < length && mData[right].dist < mData[target].dist)
                                target = right;
                            EdgeNode targetNode = mData[target];
                            if (targetNode.dist < mData[id].dist)
                            {
                                mData[target] = mData[id];
                                mData[id] = targetNode;

                                id = target;
                            }
                            else
                                break;
                        }
                    }
                }

                /// <summary>
                /// Returns the last edge of the route, or null when the open heap empties without
                /// reaching endNode.
                /// </summary>
                private EdgeNode findAStar(Vector2D start, NavMeshNode startNode, Vector2D finish, NavMeshNode endNode)
                {
                    // Resets every cached edge. A toFinish of -1 marks an edge as not yet enqueued
                    // in this search, and fromStart at MaxValue lets the first real cost win.
                    for (int i = 0; i < closed.Length; i++)
                    {
                        var eNode = closed[i];
                        if (eNode == null)
                            continue;
                        eNode.fromStart = Single.MaxValue;
                        eNode.toFinish = -1f;
                        eNode.dist = 0;
                        eNode.prevNode = null;
                        eNode.reverse = false;
                    }

                    open.Clear();
                    foreach (var item in startNode.edges)
                    {
                        if (item.neighbor == null)
                            continue;
                        var eNode = closed[item.Index];
                        var middle = eNode.middle;
                        // Seeds use straight distances through the edge midpoint: start (0,0),
                        // midpoint (3,4) and finish (3,8) give fromStart 5, toFinish 4 and dist 9.
                        eNode.fromStart = (middle - start).Magnitude();
                        eNode.toFinish = (finish - middle).Magnitude();
                        eNode.dist = eNode.fromStart + eNode.toFinish;
                        eNode.reverse = item.reverse;
                        open.Enqueue(eNode);
                    }

                    while (open.Count() > 0)
                    {
                        var node = open.Dequeue();
                        var side = node.GetSide();
                        // The goal is tested on dequeue, so the returned edge has the lowest dist
                        // among the edges still open at that moment.
                        if (side.neighbor == endNode)
                            return node;
                        foreach (var item in side.links)
                        {
                            float fromStart = node.fromStart + item.dist;
                            var itemNode = item.node;
                            // Relaxes only on a strictly shorter walked cost, and overwrites
                            // prevNode, fromStart and reverse together so that the chain matches
                            // the recorded cost.
                            if (itemNode.fromStart > fromStart)
                            {
                                itemNode.prevNode = node;
                                itemNode.fromStart = fromStart;
                                itemNode.reverse = item.reverse;
                                // An edge not yet enqueued gets its estimate once and joins the
                                // heap. An edge seen before keeps its estimate and is sifted up,
                                // which has effect only while it is still in the heap.
                                if (itemNode.toFinish < 0)
                                {
                                    itemNode.toFinish = (finish - itemNode.middle).Magnitude();
                                    itemNode.dist = fromStart + itemNode.toFinish;
                                    open.Enqueue(itemNode);
                                }
                                else
                                {
                                    itemNode.dist = fromStart + itemNode.toFinish;
                                    open.Up(itemNode);
                                }
                            }
                        }
                    }
                    return null;
                }

                /// <summary>
                /// Approximates length as the larger absolute component plus 0.38 times the
                /// smaller, with no square root: (3, 4) gives 4 + 1.14 = 5.14 against the exact 5.
                /// </summary>
                private float FastLen(Vector2D v)
                {
                    float x = v.x < 0 ? -v.x : v.x;
                    float y = v.y < 0 ? -v.y : v.y;

                    if (x < y)
                        return y + 0.38f*x;
                    return x + 0.38f*y;
                }

                /// <summary>
                /// Keeps an apex (point), a top edge to points[i0] and a bottom edge to points[j0],
                /// starting with points[0] on top and points[1] on the bottom. When a new vertex
                /// crosses the opposite edge, that edge's vertex becomes the apex and is appended
                /// to path; neither the starting apex nor the finish is appended here.
                /// </summary>
                private void SimpleStupidFunnel(Vector2D point, ListGrowable<VInfo> points, ListGrowable<Vector2D> path)
                {
                    int i0 = 0;
                    int j0 = 1;

                    for (int i = 2; i < points.Count; i++)
                    {
                        var p0 = points[i0].p;
                        var p1 = points[j0].p;
                        var p2 = points[i].p;
                        var v0 = p2 - point;
                        if (points[i].isTop)
                        {
                            // A top vertex beyond the bottom edge closes the funnel, so the bottom
                            // vertex p1 becomes the corner.
                            if (Vector2D.Cross(p1 - point, v0) > 0)
                            {
                                point = p1;
                                path.Add(point);
                                int tmp = j0;
                                // The new bottom edge goes to the first bottom vertex after the
                                // old one; if none is left, j0 stays unchanged.
                                for (i = j0 + 1; i < points.Count; i++)
                                {
                                    if (points[i].isTop == false)
                                    {
                                        j0 = i;
                                        break;
                                    }
                                }
                                // Scanning resumes after the later of the two edge vertices,
                                // because the loop's increment runs after this assignment.
                                i = i0 < tmp ? tmp : i0;
                            }
                            else if (Vector2D.Cross(p0 - point, v0) >= 0)
                            {
                                // A top vertex that does not cross the bottom edge but lies on the
                                // inner side of the top edge narrows the funnel's top side.
                                i0 = i;
                            }
                        }
                        else
                        {
                            // The bottom case mirrors the top one with the signs swapped: a bottom
                            // vertex beyond the top edge makes p0 the corner.
                            if (Vector2D.Cross(p0 - point, v0) < 0)
                            {
                                point = p0;
                                path.Add(point);
                                int tmp = i0;
                                for (i = i0 + 1; i < points.Count; i++)
                                {
                                    if (points[i].isTop)
                                    {
                                        i0 = i;
                                        break;
                                    }
                                }
                                i = j0 < tmp ? tmp : j0;
                            }
                            else if (Vector2D.Cross(p1 - point, v0) <= 0)
                            {
                                j0 = i;
                            }
                        }
                    }
                }
            }
        }
    }
}
