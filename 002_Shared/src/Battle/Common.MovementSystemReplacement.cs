/*
 * Moves units on navigation meshes chosen by unit radius. Each movement user has a cached record
 * of its graph, current node, position and team. AddUser must come first, since every per-user
 * call indexes the cache by id. Moves are resolved by walking the current node's edges: crossing a
 * passable edge changes node, while hitting a boundary edge stops the unit just short of it and
 * slides it along the edge. Area passability changes are applied to every graph in the set.
 */
using System;
using System.Collections.Generic;
using Geom2d;
using Pathfinding;

namespace Shared.Battle
{

	public abstract partial class Common
	{
		public partial class NavMeshMovement : IMovement
		{
			Pathfinding.NavMeshGraphSet navmeshes;

			/// <summary>
			/// Per-user state keyed by movement-user id. Entries exist from AddUser until
			/// RemoveUser.
			/// </summary>
			Dictionary<ID<IMovementUser>, NavMeshCachedData> cache = new Dictionary<ID<IMovementUser>, NavMeshCachedData>();

			/// <summary>
			/// Remembers which graph was chosen for each exact requested radius, so the
			/// nearest-radius search runs once per distinct value.
			/// </summary>
			Dictionary<float, Pathfinding.NavMeshGraph> radiusToGraphMapping = new Dictionary<float, Pathfinding.NavMeshGraph>();

			int mIdForNextMovementUser = 0;

			public NavMeshMovement(Pathfinding.NavMeshGraphSet navmeshes)
			{
				this.navmeshes = navmeshes;
			}

			/// <summary>
			/// Picks the graph for the radius and snaps the start position onto the closest node
			/// for the team. Because the point is passed by ref, the stored position can differ
			/// from the one given.
			/// </summary>
			public ID<IMovementUser> AddUser(int teamID, float radius, Vector position)
			{
				var id = genNewId();	

				var navmesh = graphForRadius(radius);
				var node = navmesh.ClosestNodeForPointSafe(teamID, ref position);
				cache[id] = new NavMeshCachedData {
					ID = id,
					Graph = navmesh,
					Position = position,
					Node = node,
					TeamID = teamID,
				};

				return id;
			}

			public void RemoveUser(ID<IMovementUser> id)
			{
				cache.Remove(id);
			}

			/// <summary>
			/// Places the user at the new point without testing reachability from the old node.
			/// Only the snap to the closest node for the team is applied.
			/// </summary>
			public void ForcedMove(ID<IMovementUser> id, Vector newPosition)
			{
				var data = cache[id];
				data.Node = data.Graph.ClosestNodeForPointSafe(data.TeamID, ref newPosition);
				data.Position = newPosition;
				cache[id] = data;
			}

			/// <summary>
			/// Resolves the move as one collision pass from the cached position toward the target.
			/// It returns the position actually reached and writes the updated record back into the
			/// cache.
			/// </summary>
			public Vector Move(ID<IMovementUser> id, Vector newPosition, out bool hasCollision)
			{
				var data = cache[id];
				var heading = newPosition - data.Position;
				collideInternalFast(ref data, heading, out hasCollision);
				cache[data.ID] = data;
				return data.Position;
			}

			/// <summary>
			/// Performs the same collision pass as Move, including sliding along boundary edges.
			/// </summary>
			public Vector MoveNoSlide(ID<IMovementUser> id, Vector newPosition, out bool hasCollision)
			{
				var data = cache[id];
				var heading = newPosition - data.Position;
				collideInternalFast(ref data, heading, out hasCollision);
				cache[data.ID] = data;
				return data.Position;
			}

			public bool IsPointPassable(int teamID, float radius, Vector position)
			{
				var navmesh = graphForRadius(radius);
				var node = navmesh.NodeForPoint(position);
				return node != null && node.Passable(teamID);
			}

			/// <summary>
			/// Returns the point itself if its node is passable for the team. Otherwise the point
			/// is moved by ref to the closest safe node. found stays false only when there is no
			/// graph or no node, and then the result is the zero vector.
			/// </summary>
			public Vector ClosestPassablePoint(int teamID, float radius, Vector position, out bool found)
			{
				found = false;
				var navmesh = graphForRadius(radius);
				if (navmesh == null)
					return Vector.Zero;

				var node = navmesh.NodeForPoint(position);
				if (node != null && node.Passable(teamID))
				{
					found = true;
					return position;
				}
				node = navmesh.ClosestNodeForPointSafe(teamID, ref position);
				if (node != null)
				{
					found = true;
					return position;
				}

				return Vector.Zero;
			}

			/// <summary>
			/// Succeeds only if the target lies on a node that the current node reports as
			/// reachable for the team. Otherwise the user stays put and cantTeleport is set.
			/// </summary>
			public Vector Teleport(ID<IMovementUser> id, Vector newPosition, out bool cantTeleport)
			{
				var data = cache[id];
				var node = data.Graph.NodeForPoint(newPosition);
				if (node != null && data.Node.PassableTo(data.TeamID, node))
				{
					data.Node = node;
					data.Position = newPosition;
					cache[id] = data;
					cantTeleport = false;
					return newPosition;
				}
				Log.d("CANT TELEPORT {0} | {1}", newPosition, node);
				cantTeleport = true;
				return data.Position;
			}

			/// <summary>
			/// If a ray of lookDistance along the heading hits an edge, steers along the edge
			/// instead: the hit normal is rotated 90 degrees and scaled to the original step
			/// length. For example, normal (1,0) and step 2 give offset (0,2).
			/// </summary>
			public Vector LocalAvoidance(ID<IMovementUser> id, float lookDistance, Vector newPosition)
			{
				var data = cache[id];

				var heading = newPosition - data.Position;
				var magnitude = heading.Magnitude();
				var direction = heading / magnitude;
				RaycastHit rayhit;
				if (normalCastInternal(data.TeamID, data.Node, data.Position, direction,	lookDistance, out rayhit))
				{
					var newHeading = magnitude * new Vector(-rayhit.Normal.y, rayhit.Normal.x);
					return data.Position + newHeading;
				}
				return newPosition;
			}

			/// <summary>
			/// Searches for a passable point near positionToCheck but within range of the user. If
			/// nothing is found, it falls back to the user's own position.
			/// </summary>
			public Vector ClosestPassablePointToPointNearUser(ID<IMovementUser> id, Vector positionToCheck, float range)
			{
				var data = cache[id];
				var searchRegion = new Circle(data.Position, range);
				ConvexPolygonNode hit;
				var closestPoint = data.Graph.ClosestPassablePointToPointInsideCircle(data.TeamID, positionToCheck, data.Node, searchRegion, out hit);
				if (hit != null)
				{
					return closestPoint;
				}
				return data.Position;
			}

			/// <summary>
			/// Recursive step limited to depth maxDeep. Past that depth, or for a zero-length
			/// velocity, the user is left where it is.
			/// </summary>
			void collideInternalFast(ref NavMeshCachedData cachedData, Vector velocity, out bool hasCollision, int deep = 0, int maxDeep = 10)
			{
				float velocityMagnitude = velocity.Magnitude();
				if (velocityMagnitude < float.Epsilon)
				{
					hasCollision = false;
					return;
				}

				if (deep > maxDeep)
				{
					hasCollision = false;
					return;
				}

				var idealPosition = cachedData.Position + velocity;

				var direction = velocity / velocityMagnitude;
				var ray = new Ray(cachedData.Position, direction, false);

				for (int i = 0, count = cachedData.Node.EdgesCount; i < count; ++i)
				{
					var edge = cachedData.Node.Edge(i);
					if (edge.IsBoundary(cachedData.TeamID))
					{
						var distance = ray.Cast(edge.Start, -edge.Normal);
						if (distance > 0 && distance < velocityMagnitude + NavMeshGraph.EPSILON)
						{
							var hitPoint = cachedData.Position + distance * direction;
							var startHitVector = hitPoint - edge.Start;
							var endHitVector = hitPoint - edge.End;
							var dot = Vector.Dot(startHitVector, endHitVector);
							// The dot product of the vectors from the two edge ends to the hit
							// point is at most zero only when the hit lies between the ends. For
							// edge (0,0)-(2,0), hit (1,0) gives -1 (on the edge), while hit (3,0)
							// gives 3 (off the edge).
							if (dot <= NavMeshGraph.EPSILON)
							{
								// Stops just short of the blocking edge and clamps into the node.
								// The rest of the motion is then the ideal end point's projection
								// on the edge minus the current position's projection, which
								// slides the unit along the edge.
								cachedData.Position +=  (distance - NavMeshGraph.EPSILON) * direction;
								bool found;
								cachedData.Position = cachedData.Node.ClosestInsidePoint(cachedData.Position, out found);
								var slidingHeading = edge.Project(idealPosition) - edge.Project(cachedData.Position);

								collideInternalFast(ref cachedData, slidingHeading, out hasCollision, deep + 1, maxDeep);
								// Set after the recursive call so that any blocked edge in the
								// chain reports a collision.
								hasCollision = true;
								return;
							}
						}
					}
					else
					{
						var distance = ray.Cast(edge.Start, -edge.Normal);
						if (distance > 0 && distance < velocityMagnitude)
						{
							var hitPoint = cachedData.Position + distance * direction;
							
							var startHitVector = hitPoint - edge.Start;
							var endHitVector = hitPoint - edge.End;
							var dot = Vector.Dot(startHitVector, endHitVector);
							if (dot <= NavMeshGraph.EPSILON)
							{
								var checkedPosition = cachedData.Position + distance * direction;

								// A passable edge was crossed: the user moves into the
								// neighbouring node and continues toward the original ideal end
								// point.
								cachedData.Node = edge.OtherNode;

								bool found;
								cachedData.Position = cachedData.Node.ClosestInsidePoint(checkedPosition, out found);

								var recalculatedVelocity = idealPosition - cachedData.Position;

								collideInternalFast(ref cachedData, recalculatedVelocity, out hasCollision, deep + 1, maxDeep);
								return;
							}
						}
					}
				}

				// No edge was hit along the step, so the whole velocity is applied and the result
				// is clamped inside the current node.
				hasCollision = false;
				cachedData.Position += velocity;
				bool lastAddFound;
				cachedData.Position = cachedData.Node.ClosestInsidePoint(cachedData.Position, out lastAddFound);
			}

			public bool IsInBush(ID<IMovementUser> id, out int bushID)
			{
				var data = cache[id];
				if (data.Node != null)
				{
					// The area id is returned whenever a node exists, even when that area is not a
					// bush.
					bushID = data.Node.AreaID;
					return data.Node.AreaType == NodeType.Bush;
				}
				bushID = -1;
				return false;
			}

			public int AreaID(ID<IMovementUser> id)
			{
				var data = cache[id];
				if (data.Node != null)
				{
					return data.Node.AreaID;
				}
				return -1;
			}

			/// <summary>
			/// Chooses the graph whose radius is nearest the requested one. With graphs 0.5 and
			/// 1.0, a request of 0.7 has deltas 0.2 and 0.3 and gets 0.5. On a tie the first key
			/// met wins, because only a strictly smaller delta replaces the choice.
			/// </summary>
			Pathfinding.NavMeshGraph graphForRadius(float radius)
			{
				Pathfinding.NavMeshGraph grouGraph;
				if (!radiusToGraphMapping.TryGetValue(radius, out grouGraph))
				{
					// Search for best suited graph
					float minDelta = float.MaxValue;
					float checkedRadius = 0;
					foreach (var graphRadius in navmeshes.Graphs.Keys)
					{
						var delta = Math.Abs(radius - graphRadius);
						if (delta < minDelta)
						{
							minDelta = delta;
							checkedRadius = graphRadius;
						}
					}

					grouGraph = navmeshes.Graphs[checkedRadius];

					radiusToGraphMapping[radius] = grouGraph;
				}
				return grouGraph;
			}

			#region IMovement implementation

			/// <summary>
			/// Applies the mask change to matching nodes in every radius graph, so units of all
			/// sizes see the same passability.
			/// </summary>
			public void SetAreaPassabilityMask(int areaId, int value, int mask)
			{
				foreach (var navMesh in navmeshes.Graphs)
				{
					navMesh.Value.Loop(node => {
						if (node.AreaID == areaId)
						{
							node.SetPassabilityMask(value, mask);
						}
						return true;
					});
				}
			}

			public void SetAreaPassability(int teamID, int areaId, bool value)
			{
				foreach (var navMesh in navmeshes.Graphs)
				{
					navMesh.Value.Loop(node => {
						if (node.AreaID == areaId)
						{
							node.SetPassability(teamID, value);
						}
						return true;
					});
				}
			}
			#endregion

		}
	}
}
