/*
 * Provides the built-in types and the value boxes of the formula language. Each built-in type is
 * one shared instance compared by reference, and a value pairs one of these types with a boxed CLR
 * object. Casting allows exactly one widening, Int to Real.
 */
using System;

namespace FSL.Core
{
	/// <summary>
	/// The built-in types. Real takes an Int as well; every other type takes only its own
	/// values. NaT is the type of NaV, the result of a formula that could not be computed.
	/// </summary>
	public static class Types
	{
		public static readonly IType Int = new BuiltInType("Int");
		public static readonly IType Real = new BuiltInType("Real");
		public static readonly IType Bool = new BuiltInType("Bool");
		public static readonly IType String = new BuiltInType("String");
		public static readonly IType NaT = new BuiltInType("NaT");

		private class BuiltInType : IType
		{
			private static readonly string[] sNone = new string[0];
			private readonly string mName;

			public BuiltInType(string name)
			{
				mName = name;
			}

			public bool CompareType(IType type)
			{
				// Reference comparison: two types match only when they are the same instance.
				return type == this;
			}

			public IValue CastFrom(IValue value)
			{
				if (value == null)
					return null;
				if (CompareType(value.Type))
					return value;
				// An Int of 7 becomes the Real 7.0. Any other mismatch, such as Real to Int or
				// Bool to Int, gives null.
				if (this == Real && value.Type == Int)
					return Values.Real((int)value.Value);
				return null;
			}

			public string[] Properties { get { return sNone; } }
			public string[] Functions { get { return sNone; } }
			public IType[] FunctionPrototype(int funcId) { return null; }
			/// <summary>
			/// Built-in types expose no properties or functions, so any invocation yields NaV.
			/// </summary>
			public IValue InvokeProperty(IValue self, int propId) { return Values.NaV; }
			public IValue InvokeFunction(IValue self, int funcId, IValue[] args) { return Values.NaV; }

			public override string ToString()
			{
				return mName;
			}
		}
	}

	public static class Values
	{
		/// <summary>
		/// NaV has type NaT and a null Value.
		/// </summary>
		public static readonly IValue NaV = new Boxed(Types.NaT, null);

		public static IValue Int(int value) { return new Boxed(Types.Int, value); }
		public static IValue Real(double value) { return new Boxed(Types.Real, value); }
		public static IValue Bool(bool value) { return new Boxed(Types.Bool, value); }
		internal static IValue String(string value) { return new Boxed(Types.String, value); }

		private class Boxed : IValue
		{
			private readonly IType mType;
			private readonly object mValue;

			public Boxed(IType type, object value)
			{
				mType = type;
				mValue = value;
			}

			public IType Type { get { return mType; } }
			public object Value { get { return mValue; } }
		}
	}
}
