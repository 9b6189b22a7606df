using System;
using System.Collections.Generic;
using Geom2d;
using Pathfinding;
using Shared.Battle;
using Xunit;

namespace Tests
{
	public class BattleAiTests : Trusted
	{
		protected class Probe : AiTrusted
		{
			public static Vector[] FindPath(NavMeshGraph graph, Vector from, Vector to)
			{
				Ai.Map map = new WorldMapBuilder(0.5f, graph).Build();
				var path = map.FindPath(new Ai.Vector2D(from.x, from.y), new Ai.Vector2D(to.x, to.y));
				return path == null ? null : Array.ConvertAll(path, p => new Vector(p.x, p.y));
			}
		}

		static ConvexPolygonNode Square(float x, float y, float size)
		{
			return new ConvexPolygonNode(new[] { new Vector(x, y), new Vector(x + size, y), new Vector(x + size, y + size), new Vector(x, y + size) }, -1, NodeType.Normal, -1);
		}

		[Fact]
		public void AiPathGoesAroundTheCorner()
		{
			// An L: bottom-left, bottom-right and top-right squares; the top-left one is a wall.
			var graph = new NavMeshGraph(new[] { Square(0, 0, 10), Square(10, 0, 10), Square(10, 10, 10) });
			var path = Probe.FindPath(graph, new Vector(2, 8), new Vector(18, 18));
			Assert.Equal(new[] { new Vector(2, 8), new Vector(10, 10), new Vector(18, 18) }, path);
		}
	}
}
