/*
 * Tests two libraries. FSL formulas are parsed from UTF-8 text by BaseFactory.ExprDeserialize,
 * bound by Setup to the names an IContext hands out through EntryPoint, and then evaluated. A
 * fault shows as a null parse, a false Setup or a value whose type is NaT. A Pathfinding nav mesh
 * is loaded from an XML storage tree through CStorageSerializer and NavMeshGraphSet. It is then
 * queried for the node under a point, passability per team, and closest reachable points.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using FSL;
using FSL.Core;
using FSL.Serialization;
using Geom2d;
using Pathfinding;
using Xunit;

namespace Tests
{
	public class FormulaTests
	{
		/// <summary>Names of a formula as an ability or a scenario gives them.</summary>
		class Context : IContext
		{
			/// <summary>
			/// Maps each identifier a formula may name to the function that yields its value. Its
			/// argument array receives call arguments.
			/// </summary>
			public readonly Dictionary<string, Func<IValue[], IValue>> Names = new Dictionary<string, Func<IValue[], IValue>>();

			public Func<IValue[], IValue> EntryPoint(string id)
			{
				Func<IValue[], IValue> entry;
				// An unknown name gives null, which the fault test shows makes Setup return false.
				return Names.TryGetValue(id, out entry) ? entry : null;
			}
		}

		/// <summary>A unit as a formula sees it: two properties and one function taking a String.</summary>
		class UnitType : IType
		{
			/// <summary>
			/// CompareType is reference equality with this one instance, so only UnitValue passes
			/// CastFrom.
			/// </summary>
			public static readonly UnitType Instance = new UnitType();
			public bool CompareType(IType type) { return type == this; }
			public IValue CastFrom(IValue value) { return CompareType(value.Type) ? value : null; }
			public string[] Properties { get { return new[] { "Health", "MaxHealth" }; } }
			public string[] Functions { get { return new[] { "StatusStack" }; } }
			/// <summary>
			/// Every function takes a single String, so a numeric argument is refused and yields
			/// NaT.
			/// </summary>
			public IType[] FunctionPrototype(int funcId) { return new[] { Types.String }; }
			/// <summary>
			/// Property 0 (Health) reads 30; any other id reads 100.
			/// </summary>
			public IValue InvokeProperty(IValue self, int propId) { return Values.Real(propId == 0 ? 30f : 100f); }
			/// <summary>
			/// A "burn" argument gives 2 stacks; any other string gives 0.
			/// </summary>
			public IValue InvokeFunction(IValue self, int funcId, IValue[] args) { return Values.Int((string)args[0].Value == "burn" ? 2 : 0); }
		}

		class UnitValue : IValue
		{
			public IType Type { get { return UnitType.Instance; } }
			public object Value { get { return this; } }
		}

		static IExpression Read(string text)
		{
			return BaseFactory.Instance.ExprDeserialize(Encoding.UTF8.GetBytes(text));
		}

		static IValue Run(string text, Context context)
		{
			var expr = Read(text);
			// Setup must succeed before Evaluate, so each formula here is checked to bind.
			Assert.True(expr.Setup(context));
			return expr.Evaluate();
		}

		[Fact]
		public void AbilityFormulaMixesIntVariablesWithRealConstantsByPrecedence()
		{
			var context = new Context();
			context.Names["level"] = args => Values.Int(3);
			context.Names["damage"] = args => Values.Real(10f);
			context.Names["bonus"] = args => Values.Int(4);

			// Number literals come out Real, as the call test shows, so (1 + 1) / 4 is 0.5.
			// Tracing it: 3 * 2.5 = 7.5, then 10 + 7.5 - 0.5 = 17.
			var real = Run("damage + level * 2.5 - (1 + 1) / 4", context);
			Assert.Same(Types.Real, real.Type);
			Assert.Equal(17.0, (double)real.Value, 6);

			// Int with Int stays Int, which the ability code unboxes as int.
			var integer = Run("-level + level * level % bonus", context);
			// Tracing it: level * level = 9, 9 % 4 = 1, then -3 + 1 = -2.
			Assert.Same(Types.Int, integer.Type);
			Assert.Equal(-2, (int)integer.Value);
		}

		[Fact]
		public void UnitPropertiesAndFunctionsAreReachedThroughTheValueType()
		{
			var context = new Context();
			var unit = new UnitValue();
			context.Names["target"] = args => unit;

			// 30 / 100 = 0.3 < 0.5. The lowercase "health" still reaches the Health property.
			Assert.Equal(true, Run("target.health / target.MaxHealth < 0.5", context).Value);
			Assert.Equal(2, Run("target.StatusStack(\"burn\")", context).Value);
			// An unknown member, or an argument the prototype refuses, gives NaV.
			Assert.Same(Types.NaT, Run("target.Mana", context).Type);
			Assert.Same(Types.NaT, Run("target.StatusStack(1)", context).Type);
		}

		[Fact]
		public void CallsPassTheirArgumentsAsRealNumbers()
		{
			var context = new Context();
			IValue[] got = null;
			// Records the arguments and returns the first one less 1 as an Int, so 4.0 gives 3.
			context.Names["random"] = args => { got = args; return Values.Int((int)(double)args[0].Value - 1); };

			// 3 == 3 picks 1, which comes back as the Real 1.0.
			var value = Run("random(4) == 3 ? 1 : 0", context);

			Assert.Single(got);
			Assert.Same(Types.Real, got[0].Type);
			Assert.Equal(1.0, (double)value.Value);
		}

		[Fact]
		public void ScenarioConditionIsBoundAgainOnEachSetup()
		{
			// The set is empty, so all three names start bound to functions returning false.
			var done = new HashSet<string>();
			var context = new Context();
			foreach (var tag in new[] { "boss", "tower", "timeout" })
			{
				var name = tag;
				context.Names[name] = done.Contains(name) ? (Func<IValue[], IValue>)(a => Values.Bool(true)) : a => Values.Bool(false);
			}
			var expr = Read("(boss && tower) || !timeout");
			Assert.True(expr.Setup(context));
			// (false && false) || !false is true.
			Assert.Equal(true, expr.Evaluate().Value);

			context.Names["timeout"] = a => Values.Bool(true);
			// Setup runs again so that the expression uses the replaced timeout entry, giving
			// false || !true, which is false.
			Assert.True(expr.Setup(context));
			Assert.Equal(false, expr.Evaluate().Value);

			context.Names["boss"] = a => Values.Bool(true);
			context.Names["tower"] = a => Values.Bool(true);
			Assert.True(expr.Setup(context));
			// With boss and tower true, the left side is true.
			Assert.Equal(true, expr.Evaluate().Value);
		}

		[Fact]
		public void FaultsGiveNullNaVOrAFailedSetup()
		{
			// Malformed data is refused.
			Assert.Null(Read("1 +"));
			Assert.Null(Read("(1"));
			// Null input is refused too, not only malformed text.
			Assert.Null(BaseFactory.Instance.ExprDeserialize(null));

			var context = new Context();
			context.Names["missing"] = args => null;
			// An unknown name fails the setup and its value is NaV.
			var unknown = Read("nobody + 1");
			Assert.False(unknown.Setup(context));
			Assert.Same(Types.NaT, unknown.Evaluate().Type);
			// A name whose entry gives nothing, and a wrong operand type, give NaV.
			Assert.Same(Types.NaT, Run("missing * 2", context).Type);
			// A Bool operand with + gives NaT.
			Assert.Same(Types.NaT, Run("true + 1", context).Type);
		}

		/// <summary>
		/// One graph of radius 0.5 with three squares. B lists the side (2,0)-(2,2) it shares with
		/// A in reverse order. C leaves a gap from x = 4 to x = 10.
		/// </summary>
		static readonly string Mesh =
			"<folder name='NavMeshes'><folder name='Graph'><float name='Radius' value='0.5'/><folder name='Nodes'>" +
			// Two squares side by side, the right one in area 7; then a square apart from them.
			"<folder name='A'><folder name='Points'>" + P(0, 0) + P(2, 0) + P(2, 2) + P(0, 2) + "</folder></folder>" +
			"<folder name='B'><int name='AreaID' value='7'/><folder name='Points'>" + P(2, 2) + P(2, 0) + P(4, 0) + P(4, 2) + "</folder></folder>" +
			"<folder name='C'><folder name='Points'>" + P(10, 0) + P(12, 0) + P(12, 2) + P(10, 2) + "</folder></folder>" +
			"</folder></folder></folder>";

		static string P(int x, int y)
		{
			return string.Format("<folder name='P'><float name='X' value='{0}'/><float name='Y' value='{1}'/></folder>", x, y);
		}

		static NavMeshGraph ReadMesh()
		{
			var root = new StorageFolder();
			Assert.True(CStorageSerializer.loadFromXDoc(XDocument.Parse(Mesh), root, false));
			var set = NavMeshGraphSet.Read(root);
			// Graphs are keyed by the Radius value read from the XML.
			return set.Graphs[0.5f];
		}

		[Fact]
		public void NavMeshJoinsPolygonsThatShareASideAndFindsAWayForATeam()
		{
			var graph = ReadMesh();
			var a = graph.NodeForPoint(new Vector(1, 1));
			var b = graph.NodeForPoint(new Vector(3, 1));
			var c = graph.NodeForPoint(new Vector(11, 1));
			// (6,1) lies in the gap between B and C, so no node holds it.
			Assert.Null(graph.NodeForPoint(new Vector(6, 1)));

			Assert.True(a.PassableTo(0, b));
			Assert.False(a.PassableTo(0, c));

			// The scenario closes area 7 for team 1 only.
			graph.Loop(node => { if (node.AreaID == 7) node.SetPassabilityMask(0, 1 << 1); return true; });
			Assert.True(a.PassableTo(0, b));
			Assert.False(a.PassableTo(1, b));
			int crossable = 0;
			// Counts A's sides that team 1 may cross. A's only neighbour is B, which is closed to
			// team 1, so none remain.
			for (int i = 0; i < a.EdgesCount; i++)
			{
				if (!a.Edge(i).IsBoundary(1))
					crossable++;
			}
			Assert.Equal(0, crossable);
		}

		[Fact]
		public void NavMeshSnapsPointsToTheNearestPlaceOpenToTheTeam()
		{
			var graph = ReadMesh();
			var point = new Vector(6, 1);
			// The point moves onto B's right side at (4,1), 2 away, rather than onto C, which is 4
			// away.
			var node = graph.ClosestNodeForPointSafe(0, ref point);
			Assert.Equal(7, node.AreaID);
			Assert.Equal(new Vector(4, 1), point);

			// From A, the nearest point that can be reached inside a circle of 3.5 around (1, 1).
			var a = graph.NodeForPoint(new Vector(1, 1));
			ConvexPolygonNode hit;
			// The circle reaches x = 4.5, so B's right side at (4,1) is the reachable point
			// nearest the target (11,1).
			var closest = graph.ClosestPassablePointToPointInsideCircle(0, new Vector(11, 1), a, new Circle(new Vector(1, 1), 3.5f), out hit);
			Assert.Equal(new Vector(4, 1), closest);
			Assert.Equal(7, hit.AreaID);
		}
	}
}
