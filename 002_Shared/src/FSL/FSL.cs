using System;

namespace FSL
{
	/// <summary>
	/// A value of the formula language: its type and the boxed value (int for Int, double for
	/// Real, bool for Bool, string for String, null for NaV).
	/// </summary>
	public interface IValue
	{
		IType Type { get; }
		object Value { get; }
	}

	/// <summary>
	/// A type of the formula language. A type may expose properties and functions to the
	/// expressions (value.Name, value.Name(args)); names match without regard to case.
	/// </summary>
	public interface IType
	{
		bool CompareType(IType type);
		/// <summary>The value as this type, or null when it can't be taken as one.</summary>
		IValue CastFrom(IValue value);

		string[] Properties { get; }
		string[] Functions { get; }
		/// <summary>The argument types of a function, or null when it takes any.</summary>
		IType[] FunctionPrototype(int funcId);
		IValue InvokeProperty(IValue self, int propId);
		IValue InvokeFunction(IValue self, int funcId, IValue[] args);
	}

	/// <summary>
	/// A compiled formula. Setup binds each name of the formula to the context's entry point and
	/// is false when one of them is unknown; Evaluate then computes it, NaV on a fault.
	/// </summary>
	public interface IExpression
	{
		bool Setup(IContext context);
		IValue Evaluate();
	}

	/// <summary>
	/// What the names of a formula stand for: a name alone calls its entry point with no
	/// arguments, name(a, b) with the arguments. Null for a name the context does not know.
	/// </summary>
	public interface IContext
	{
		Func<IValue[], IValue> EntryPoint(string id);
	}

	/// <summary>
	/// A value or type that the language may hold in a compiled formula. Formulas are kept as
	/// their source text, so nothing is written through it.
	/// </summary>
	public interface ISerializable
	{
	}

	public interface ISerializer
	{
	}
}
