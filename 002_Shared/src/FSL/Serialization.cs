/*
 * Turns UTF-8 formula text into a tree of Node objects and evaluates that tree against a context.
 * ExprDeserialize decodes the bytes and hands the text to Parser, which builds the tree by
 * recursive descent. The parser records every bare name as a Node.Call in a list that the
 * resulting Expression shares with the tree. Setup must run before Evaluate, because it binds each
 * recorded Call to the context's entry point, and an unbound Call evaluates to NaV. Nodes return
 * NaV for NaV or wrongly typed operands and never see a null operand past IsNaV.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FSL.Core;

namespace FSL.Serialization
{
	/// <summary>
	/// Reads the compiled formulas of the battle data (ability functions, scenario triggers).
	/// A formula is stored as its source text in UTF-8:
	///   expr    := or ['?' expr ':' expr]
	///   or      := and {'||' and}          and := compare {'&amp;&amp;' compare}
	///   compare := sum [('=='|'!='|'&lt;'|'&lt;='|'&gt;'|'&gt;=') sum]
	///   sum     := product {('+'|'-') product}   product := unary {('*'|'/'|'%') unary}
	///   unary   := ('-'|'!') unary | postfix       postfix := primary {'.' name ['(' args ')']}
	///   primary := number | "string" | true | false | name ['(' args ')'] | '(' expr ')'
	/// A number is Real; a name is an entry point of the context. Int op Int stays Int, except
	/// '/' which is always Real. A fault (a wrong type, an unknown member, NaV in an operand)
	/// gives NaV.
	/// </summary>
	public class BaseFactory
	{
		/// <summary>
		/// BaseFactory has no other fields, so calls through this shared instance keep no state
		/// between them.
		/// </summary>
		public static readonly BaseFactory Instance = new BaseFactory();

		/// <summary>
		/// Null, with the fault logged, for missing or malformed data.
		/// </summary>
		public IExpression ExprDeserialize(byte[] data)
		{
			if (data == null)
			{
				Log.e("FSL: no formula data");
				return null;
			}
			string text = Encoding.UTF8.GetString(data);
			// Only the FormatException that Parser raises for malformed text is caught; the caller
			// then gets null and no formula.
			try
			{
				return new Parser(text).Parse();
			}
			catch (FormatException e)
			{
				Log.e("FSL: can't read formula \"{0}\": {1}", text, e.Message);
				return null;
			}
		}
	}

	internal class Expression : IExpression
	{
		private readonly Node mRoot;
		/// <summary>
		/// The same Call objects sit inside the tree, so binding them here changes how the tree
		/// evaluates.
		/// </summary>
		private readonly List<Node.Call> mNames;

		public Expression(Node root, List<Node.Call> names)
		{
			mRoot = root;
			mNames = names;
		}

		/// <summary>
		/// Every name is bound even after one fails. A false result means at least one name is
		/// missing, while the others stay bound, and calling again with another context rebinds
		/// them all.
		/// </summary>
		public bool Setup(IContext context)
		{
			bool ok = true;
			foreach (var name in mNames)
			{
				name.Entry = context.EntryPoint(name.Name);
				ok &= name.Entry != null;
			}
			return ok;
		}

		public IValue Evaluate()
		{
			// A null coming up from the root, for instance from a member invocation, is turned
			// into NaV here.
			return mRoot.Eval() ?? Values.NaV;
		}
	}

	internal abstract class Node
	{
		public abstract IValue Eval();

		private static bool IsNaV(IValue v) { return v == null || v.Type == Types.NaT; }
		private static bool IsNumber(IValue v) { return v.Type == Types.Int || v.Type == Types.Real; }
		/// <summary>
		/// Only valid after IsNumber; an Int is unboxed as int and then widened.
		/// </summary>
		private static double Number(IValue v) { return v.Type == Types.Int ? (int)v.Value : (double)v.Value; }

		/// <summary>The values of the arguments, or null when one of them is NaV.</summary>
		private static IValue[] EvalArgs(Node[] args)
		{
			// Stops at the first NaV argument, so later arguments are not evaluated: in f(x, g())
			// with x NaV, g is never called.
			var values = new IValue[args.Length];
			for (int i = 0; i < args.Length; i++)
			{
				values[i] = args[i].Eval();
				if (IsNaV(values[i]))
					return null;
			}
			return values;
		}

		public class Const : Node
		{
			private readonly IValue mValue;
			public Const(IValue value) { mValue = value; }
			public override IValue Eval() { return mValue; }
		}

		/// <summary>A name of the context, with arguments when it was written as a call.</summary>
		public class Call : Node
		{
			public readonly string Name;
			/// <summary>
			/// Null until Expression.Setup finds the name in the context.
			/// </summary>
			public Func<IValue[], IValue> Entry;
			private readonly Node[] mArgs;

			public Call(string name, Node[] args)
			{
				Name = name;
				mArgs = args;
			}

			public override IValue Eval()
			{
				var args = EvalArgs(mArgs);
				if (Entry == null || args == null)
					return Values.NaV;
				return Entry(args) ?? Values.NaV;
			}
		}

		/// <summary>target.Name is a property of the target's type, target.Name(args) a function.</summary>
		public class Member : Node
		{
			private readonly Node mTarget;
			private readonly string mName;
			private readonly Node[] mArgs;

			public Member(Node target, string name, Node[] args)
			{
				mTarget = target;
				mName = name;
				mArgs = args;
			}

			public override IValue Eval()
			{
				// mArgs is null when the member was written without parentheses (a property);
				// "x.f()" gives an empty array and so a function.
				var self = mTarget.Eval();
				if (IsNaV(self))
					return Values.NaV;
				var type = self.Type;
				if (mArgs == null)
				{
					int propId = IndexOf(type.Properties, mName);
					return propId < 0 ? Values.NaV : type.InvokeProperty(self, propId);
				}
				int funcId = IndexOf(type.Functions, mName);
				var args = EvalArgs(mArgs);
				if (funcId < 0 || args == null)
					return Values.NaV;
				// A null prototype means no checking. Otherwise the argument count must match, and
				// each argument is cast in place to its parameter's type, where a failed cast
				// gives NaV.
				var prototype = type.FunctionPrototype(funcId);
				if (prototype != null)
				{
					if (prototype.Length != args.Length)
						return Values.NaV;
					for (int i = 0; i < args.Length; i++)
					{
						args[i] = prototype[i].CastFrom(args[i]);
						if (args[i] == null)
							return Values.NaV;
					}
				}
				return type.InvokeFunction(self, funcId, args);
			}

			private static int IndexOf(string[] names, string name)
			{
				for (int i = 0; i < names.Length; i++)
				{
					// The comparison ignores case, and the first match wins.
					if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
						return i;
				}
				return -1;
			}
		}

		public class Unary : Node
		{
			private readonly char mOp;
			private readonly Node mOperand;

			public Unary(char op, Node operand)
			{
				mOp = op;
				mOperand = operand;
			}

			public override IValue Eval()
			{
				var v = mOperand.Eval();
				if (IsNaV(v))
					return Values.NaV;
				// '!' applies only to Bool; '-' keeps an Int an Int and a Real a Real, and any
				// other type gives NaV.
				if (mOp == '!')
					return v.Type == Types.Bool ? Values.Bool(!(bool)v.Value) : Values.NaV;
				if (v.Type == Types.Int)
					return Values.Int(-(int)v.Value);
				return v.Type == Types.Real ? Values.Real(-(double)v.Value) : Values.NaV;
			}
		}

		public class Condition : Node
		{
			private readonly Node mTest;
			private readonly Node mThen;
			private readonly Node mElse;

			public Condition(Node test, Node then, Node otherwise)
			{
				mTest = test;
				mThen = then;
				mElse = otherwise;
			}

			public override IValue Eval()
			{
				var test = mTest.Eval();
				if (IsNaV(test) || test.Type != Types.Bool)
					return Values.NaV;
				// Only the chosen branch is evaluated, and its value is returned as it is.
				return (bool)test.Value ? mThen.Eval() : mElse.Eval();
			}
		}

		public class Binary : Node
		{
			private readonly string mOp;
			private readonly Node mLeft;
			private readonly Node mRight;

			public Binary(string op, Node left, Node right)
			{
				mOp = op;
				mLeft = left;
				mRight = right;
			}

			public override IValue Eval()
			{
				var a = mLeft.Eval();
				if (IsNaV(a))
					return Values.NaV;
				if (mOp == "&&" || mOp == "||")
				{
					if (a.Type != Types.Bool)
						return Values.NaV;
					// The right side is computed only when the left does not decide.
					if ((bool)a.Value == (mOp == "||"))
						return a;
					var r = mRight.Eval();
					// A left side that does not decide yields the right side itself: false || X
					// gives X when X is Bool, and NaV otherwise.
					return !IsNaV(r) && r.Type == Types.Bool ? r : Values.NaV;
				}

				var b = mRight.Eval();
				if (IsNaV(b))
					return Values.NaV;
				// Values that are not numbers only support == and != between equal types, using
				// Equals on the boxed values. Mixing a Bool with an Int gives NaV.
				if (!IsNumber(a) || !IsNumber(b))
				{
					if (a.Type != b.Type || (mOp != "==" && mOp != "!="))
						return Values.NaV;
					return Values.Bool(Equals(a.Value, b.Value) == (mOp == "=="));
				}

				// Int and Real mix through double, so an Int 1 == 1.0 is true.
				double x = Number(a), y = Number(b);
				// Number literals parse as Real, so integer arithmetic happens only between Int
				// values coming from the context: with two Ints, 7 / 2 gives Real 3.5 and 7 % 2
				// gives Int 1.
				bool ints = a.Type == Types.Int && b.Type == Types.Int;
				switch (mOp)
				{
					case "==": return Values.Bool(x == y);
					case "!=": return Values.Bool(x != y);
					case "<": return Values.Bool(x < y);
					case "<=": return Values.Bool(x <= y);
					case ">": return Values.Bool(x > y);
					case ">=": return Values.Bool(x >= y);
					case "+": return ints ? Values.Int((int)a.Value + (int)b.Value) : Values.Real(x + y);
					case "-": return ints ? Values.Int((int)a.Value - (int)b.Value) : Values.Real(x - y);
					case "*": return ints ? Values.Int((int)a.Value * (int)b.Value) : Values.Real(x * y);
					case "/": return Values.Real(x / y);
					case "%":
						if (!ints)
							return Values.Real(x % y);
						// An integer remainder by zero would throw, so it gives NaV; with Reals, x
						// % 0 is NaN.
						return (int)b.Value == 0 ? Values.NaV : Values.Int((int)a.Value % (int)b.Value);
				}
				return Values.NaV;
			}
		}
	}

	/// <summary>
	/// Recursive descent over the grammar of BaseFactory; throws FormatException on a fault.
	/// </summary>
	internal class Parser
	{
		/// <summary>
		/// Each two-character operator comes before its one-character prefix, so "&lt;=" is not
		/// read as "&lt;" followed by "=".
		/// </summary>
		private static readonly string[] sOperators = { "&&", "||", "==", "!=", "<=", ">=", "<", ">", "+", "-", "*", "/", "%", "!", "(", ")", ",", ".", "?", ":" };

		private readonly string mText;
		/// <summary>
		/// Index of the next unread character; Fault reports it.
		/// </summary>
		private int mPos;
		/// <summary>
		/// Every bare name in source order, duplicates included, handed to Expression for Setup.
		/// </summary>
		private readonly List<Node.Call> mNames = new List<Node.Call>();

		public Parser(string text)
		{
			mText = text;
		}

		public IExpression Parse()
		{
			var root = ParseExpr();
			SkipSpace();
			// Text left after a whole expression is a fault, as in "1 2".
			if (mPos < mText.Length)
				throw Fault("unexpected '" + mText[mPos] + "'");
			return new Expression(root, mNames);
		}

		/// <summary>
		/// The else branch is a full expression, so a ? b : c ? d : e parses as a ? b : (c ? d :
		/// e).
		/// </summary>
		private Node ParseExpr()
		{
			var test = ParseLeft(0);
			if (!Accept("?"))
				return test;
			var then = ParseExpr();
			Expect(":");
			return new Node.Condition(test, then, ParseExpr());
		}

		// Binary operators by level, loosest first.
		private static readonly string[][] sLevels =
		{
			new[] { "||" },
			new[] { "&&" },
			new[] { "==", "!=", "<=", ">=", "<", ">" },
			new[] { "+", "-" },
			new[] { "*", "/", "%" },
		};

		/// <summary>
		/// level indexes sLevels; the loop makes operators left-associative, so 1 - 2 - 3 becomes
		/// (1 - 2) - 3.
		/// </summary>
		private Node ParseLeft(int level)
		{
			if (level == sLevels.Length)
				return ParseUnary();
			var left = ParseLeft(level + 1);
			string op;
			// For "a < b < c" the loop ends after "a < b", leaving "< c" unread for Parse to
			// reject.
			while ((op = AcceptAny(sLevels[level])) != null)
			{
				left = new Node.Binary(op, left, ParseLeft(level + 1));
				// Comparisons do not chain.
				if (level == 2)
					break;
			}
			return left;
		}

		/// <summary>
		/// Postfix binds tighter than a sign, so -x.y becomes -(x.y). The text never holds a
		/// negative literal, only a Unary minus.
		/// </summary>
		private Node ParseUnary()
		{
			if (Accept("-"))
				return new Node.Unary('-', ParseUnary());
			if (Accept("!"))
				return new Node.Unary('!', ParseUnary());
			var node = ParsePrimary();
			while (Accept("."))
			{
				string name = ReadName();
				node = new Node.Member(node, name, Accept("(") ? ParseArgs() : null);
			}
			return node;
		}

		private Node ParsePrimary()
		{
			SkipSpace();
			if (mPos >= mText.Length)
				throw Fault("unexpected end");
			char c = mText[mPos];
			if (Accept("("))
			{
				var inner = ParseExpr();
				Expect(")");
				return inner;
			}
			// A number runs over digits and dots: "1.2.3" fails TryParse, and ".5" does not start
			// a number.
			if (char.IsDigit(c))
			{
				int start = mPos;
				while (mPos < mText.Length && (char.IsDigit(mText[mPos]) || mText[mPos] == '.'))
					mPos++;
				double number;
				if (!double.TryParse(mText.Substring(start, mPos - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
					throw Fault("bad number");
				return new Node.Const(Values.Real(number));
			}
			if (c == '"')
			{
				// Strings have no escapes, so a string ends at the next quote and cannot contain
				// one.
				int end = mText.IndexOf('"', mPos + 1);
				if (end < 0)
					throw Fault("unterminated string");
				var text = mText.Substring(mPos + 1, end - mPos - 1);
				mPos = end + 1;
				return new Node.Const(Values.String(text));
			}
			string name = ReadName();
			// The match is case-sensitive: "True" is read as a name.
			if (name == "true" || name == "false")
				return new Node.Const(Values.Bool(name == "true"));
			// A bare name gets an empty argument array, so "f" and "f()" evaluate alike.
			var call = new Node.Call(name, Accept("(") ? ParseArgs() : new Node[0]);
			mNames.Add(call);
			return call;
		}

		/// <summary>The arguments after an opening parenthesis, up to and with the closing one.</summary>
		private Node[] ParseArgs()
		{
			// "f(a,)" faults, because ParseExpr after the comma finds no operand.
			var args = new List<Node>();
			if (!Accept(")"))
			{
				do
				{
					args.Add(ParseExpr());
				} while (Accept(","));
				Expect(")");
			}
			return args.ToArray();
		}

		private string ReadName()
		{
			SkipSpace();
			int start = mPos;
			while (mPos < mText.Length && (char.IsLetterOrDigit(mText[mPos]) || mText[mPos] == '_'))
				mPos++;
			// Rejects a name beginning with a digit, which can occur only after '.', as in "x.2".
			if (mPos == start || char.IsDigit(mText[start]))
				throw Fault("a name expected");
			return mText.Substring(start, mPos - start);
		}

		private void SkipSpace()
		{
			while (mPos < mText.Length && char.IsWhiteSpace(mText[mPos]))
				mPos++;
		}

		/// <summary>The operator at the position, longest first.</summary>
		private string PeekOperator()
		{
			SkipSpace();
			// The first entry of sOperators matching at mPos wins; at a letter, digit or quote
			// none matches.
			foreach (var op in sOperators)
			{
				if (string.CompareOrdinal(mText, mPos, op, 0, op.Length) == 0)
					return op;
			}
			return null;
		}

		private bool Accept(string op)
		{
			// The whole peeked operator must equal op, so Accept("!") is false at "!=" and
			// Accept("<") is false at "<=".
			if (PeekOperator() != op)
				return false;
			mPos += op.Length;
			return true;
		}

		private string AcceptAny(string[] ops)
		{
			string op = PeekOperator();
			if (op == null || Array.IndexOf(ops, op) < 0)
				return null;
			mPos += op.Length;
			return op;
		}

		private void Expect(string op)
		{
			if (!Accept(op))
				throw Fault("'" + op + "' expected");
		}

		private FormatException Fault(string what)
		{
			return new FormatException(what + " at " + mPos);
		}
	}
}
