/*
 * Builds the name lookup that ability formulas use to turn identifiers into values.
 * AbilityFunctionContext fills a dictionary from the ability's variables, constants and runes,
 * then adds the fixed names "caster", "target" and "random". Each entry is an IEvaluator, and
 * EntryPoint hands out its Evaluate method as a delegate. Variable evaluators read the live
 * variable set on every call, while rune evaluators hold a flag captured when they were
 * registered. UnitType describes the unit value to the scripting layer: the property names it
 * exposes and its one function, StatusStack, with that function's argument types.
 */
using System;
using System.Collections.Generic;
using FSL;
using Core = FSL.Core;

namespace Shared.Battle
{
	public partial class Trusted
	{
		protected class VarEvaluator : IEvaluator
		{
			private readonly Common.IVariablesSet mVarSet;
			private readonly ID<Common.IVariablesSet> mVarId;

			public VarEvaluator(Common.IVariablesSet varSet, ID<Common.IVariablesSet> varId)
			{
				mVarSet = varSet;
				mVarId = varId;
			}

			/// <summary>
			/// Reads the variable on every call, so formulas see its current value; args are
			/// ignored.
			/// </summary>
			IValue IEvaluator.Evaluate(IValue[] args)
			{
				return Core.Values.Int(mVarSet.GetVariable(mVarId));
			}
		}

		protected class ConstEvaluator : IEvaluator
		{
			private readonly IConstantsSet mConstSet;
			private readonly int mConstId;

			public ConstEvaluator(IConstantsSet varSet, int constId)
			{
				mConstSet = varSet;
				mConstId = constId;
			}

			IValue IEvaluator.Evaluate(IValue[] args)
			{
				float val = 0;
				// A missing id is logged and null is returned in place of a value.
				if(mConstSet.GetValue(mConstId, out val))
					return Core.Values.Real(val);
				Log.e("Cant get constant value {0}", mConstId);

				return null;
			}
		}

		protected class RuneEvaluator : IEvaluator
		{
			private readonly bool mEnabled;

			public RuneEvaluator(bool enabled)
			{
				mEnabled = enabled;
			}

			/// <summary>
			/// The flag was fixed when the evaluator was built; the result is Int 1 when enabled,
			/// else 0.
			/// </summary>
			IValue IEvaluator.Evaluate(IValue[] args)
			{
				return Core.Values.Int(mEnabled ? 1 : 0);
			}
		}

		protected class UnitEvaluator : IEvaluator
		{
			private readonly UnitValue mUnit;

			public UnitEvaluator(IUnitProvider unitProvider)
			{
				// Built once, so every evaluation returns the same UnitValue over the same
				// provider.
				mUnit = new UnitValue(unitProvider);
			}

			IValue IEvaluator.Evaluate(IValue[] args)
			{
				return mUnit;
			}
		}

		protected class RandomEvaluator : IEvaluator
		{
			public const string Name = "random";
			private Common.IWorld mWorld;

			public RandomEvaluator(Common.IWorld world)
			{
				mWorld = world;
			}

			IValue IEvaluator.Evaluate(IValue[] args)
			{
				// With no argument the result is NaV; otherwise the first argument is converted
				// through double to int, truncating toward zero (3.7 becomes 3), and passed to the
				// world's random source.
				if (args.Length >= 1)
				{
					var minValue = (int) (double) args[0].Value;
					return Core.Values.Int(this.mWorld.Random.Next(minValue));
				}
				return Core.Values.NaV;
			}
		}

		public partial class UnitType : FSL.ISerializable, IType
		{
			public static readonly IType Instance = new UnitType();

			#region IType members

			public UnitType()
			{
			}

			public bool CompareType(IType type)
			{
				// A type argument matches only when it is itself a UnitType.
				return type is UnitType;
			}

			/// <summary>
			/// Values whose type is a UnitType pass through unchanged; any other yields null, with
			/// no conversion.
			/// </summary>
			public IValue CastFrom(IValue value)
			{
				if (this.CompareType(value.Type))
					return value;

				return null;
			}

			#endregion IType members

			#region ISerializable members

			public string[] Properties
			{
				get
				{
					return new string[]
					{
						"AbilityPower",
						"AttackDamage",
						"Armor",
						"MagicResistance",
						"HealthRegen",
						"ArmorPenetration",
						"AttackSpeed",
						"MagicPenetration",
						"CooldownReduction",
						"Speed",
						"Health",
						"MaxHealth",
						"Owner",
						"CriticalChance",
						"CriticalDamage",
						"SelfMoveRestriction",
						"ForceMoveRestriction",
						"AttackRestriction",
						"CastRestriction",
						"Blind",
						"Silence",
						"InBush",
						"VisibleInBush",
						"Freeze",
						"Hidden",
						"Invulnerable",
						"Untargetable",
						"Unaffectable",
						"Uncontrollable",
					};
				}
			}

			public string[] Functions
			{
				get
				{
					return new string[]
					{
						"StatusStack"
					};
				}
			}

			/// <summary>
			/// Ids index Functions: id 0, StatusStack, takes one string argument; any other id
			/// yields null.
			/// </summary>
			public IType[] FunctionPrototype(int funcId)
			{
				switch (funcId)
				{
					case 0: // statusstack
						return new IType[] { Core.Types.String };
				}
				return null;
			}

			#endregion ISerializable members
		}

		protected class AbilityFunctionContext : IContext,  IAbilityFunctionContext
		{
			protected Dictionary<string, IEvaluator> mCtxElements = new Dictionary<string, IEvaluator>();

			protected AbilityFunctionContext()
			{
			}

			/// <summary>
			/// Order decides which source keeps a shared name: variables come first, so a later
			/// constant or rune with that name is logged and dropped. The last three use
			/// Dictionary.Add, which throws if that key is already registered.
			/// </summary>
			public AbilityFunctionContext(IFatAlgorithmContextProvider fatCtx)
			{
				RegisterVariables(fatCtx, false);
				RegisterConstants(fatCtx);
				RegisterRunes(fatCtx);
				RegisterCaster(fatCtx);
				RegisterTarget(fatCtx);
				RegisterFunctions(fatCtx);
			}

			/// <summary>
			/// Unknown ids are logged and yield null instead of a delegate.
			/// </summary>
			Func<IValue[], IValue> IContext.EntryPoint(string id)
			{
				IEvaluator eval;
				if (mCtxElements.TryGetValue(id, out eval))
					return new Func<IValue[], IValue>(eval.Evaluate);

				Log.e("Unknown entity in context {0}", id);
				return null;
			}

			/// <summary>
			/// The copy shares the existing evaluator objects, then re-binds every variable name to
			/// the new provider's variable set; constants, runes, caster, target and random keep
			/// referring to the original sources.
			/// </summary>
			public IAbilityFunctionContext Clone(IFatAlgorithmContextProvider fatCtx)
			{
				var res = new AbilityFunctionContext();

				foreach (var pair in mCtxElements)
					res.mCtxElements.Add(pair.Key, pair.Value);

				res.RegisterVariables(fatCtx, true);

				return res;
			}

			/// <summary>
			/// With replace false an existing name is logged and kept; with replace true its
			/// evaluator is replaced by one over this set.
			/// </summary>
			private void RegisterVariables(IFatAlgorithmContextProvider fatCtx, bool replace)
			{
				Common.IVariablesSet varSet = fatCtx.DDataContext.Variables;
				var varList = varSet.GetIdByNameCollection();
				for (var i = 0; i < varList.Count; ++i)
				{
					var pair = varList[i];
					if (mCtxElements.ContainsKey(pair.Value))
					{
						if (!replace)
							Log.e("Duplicate encountered {0} in abilityId {1}", pair.Value, fatCtx.DDataContext.AbilityId);
						else
							mCtxElements[pair.Value] = new VarEvaluator(varSet, pair.Key);
					}
					else
						mCtxElements.Add(pair.Value, new VarEvaluator(varSet, pair.Key));
				}
			}

			private void RegisterConstants(IFatAlgorithmContextProvider fatCtx)
			{
				IConstantsSet constSet = fatCtx.DDataContext.Constants;
				var constList = constSet.GetIdByNameCollection();
				for (var i = 0; i < constList.Count; ++i)
				{
					var pair = constList[i];
					if (mCtxElements.ContainsKey(pair.Value))
						Log.e("Duplicate encountered {0} in abilityId {1}", pair.Value, fatCtx.DDataContext.AbilityId);
					else
						mCtxElements.Add(pair.Value, new ConstEvaluator(constSet, pair.Key));
				}
			}

			private void RegisterRunes(IFatAlgorithmContextProvider fatCtx)
			{
				Common.IActiveRunes runes = fatCtx.DDataContext.Runes;
				var runesList = runes.GetIdByNameCollection();
				for (var i = 0; i < runesList.Count; ++i)
				{
					var pair = runesList[i];
					if (mCtxElements.ContainsKey(pair.Value))
						Log.e("Duplicate encountered {0} in abilityId {1}", pair.Value, fatCtx.DDataContext.AbilityId);
					else
						mCtxElements.Add(pair.Value, new RuneEvaluator(runes.IsRuneEnabled(pair.Key)));
				}
			}

			private void RegisterCaster(IFatAlgorithmContextProvider fatCtx)
			{
				mCtxElements.Add("caster", new UnitEvaluator(fatCtx.DDataContext.Caster));
			}

			private void RegisterTarget(IFatAlgorithmContextProvider fatCtx)
			{
				mCtxElements.Add("target", new UnitEvaluator(fatCtx.DDataContext.FunctionContextTarget));
			}

			private void RegisterFunctions(IFatAlgorithmContextProvider fatCtx)
			{
				mCtxElements.Add("random", new RandomEvaluator(fatCtx.DDataContext.World));
			}
		}
	}
}
