/*
 * Holds three groups of nested members of Common. ResourcesUsageCollector's ResourceSet hands out
 * pooled handles per caster and ability name. It counts how many handles each acquirer holds at
 * once and keeps the peak of that count, which Enumerate reports. RuneParameterCommon<T> keeps
 * only the influence values whose rune is enabled and passes them, with the base value, the
 * Replace flag and the combining function, to a typed RuneParameterEvaluator<T> that applies Sum,
 * Max, Min or Mult; RuneParameterCommonFactory builds and evaluates such a parameter from a
 * ResourceID in one call. The remaining classes are static-data records whose Serialize methods
 * pass their own fields to an IBinarySerializer in a fixed order, after their base class fields.
 */
namespace Shared.Battle
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using DBG;
    using Geom3d;
    using Shared.BinarySerializer;

    public abstract partial class Common
    {
        public partial class ResourcesUsageCollector
        {
            /// <summary>
            /// Handle for one acquisition. Releasing it lowers its holder's current count and lets
            /// the handle be reused by a later acquisition.
            /// </summary>
            public interface IResourceRef
            {
                void Release();
            }

            /// <summary>
            /// A tracked resource. AcquireBy records one more concurrent use by a caster and
            /// ability name, and Enumerate reports a count for each acquirer seen so far.
            /// </summary>
            public interface IResource
            {
                ResourceRequirements.ResourceInfo Resource { get; }

                /// <summary>
                /// A handle that is never released keeps its acquirer's current count raised, so
                /// later acquisitions by that acquirer push the reported peak higher.
                /// </summary>
                IResourceRef AcquireBy(short casterId, string abilityName);

                IEnumerable<KeyValuePair<ResourceRequirements.ResourceAcquirer, int>> Enumerate();
            }

            private partial class ResourceRef : IResourceRef
            {
                /// <summary>
                /// Set by AcquireBy and reset to ResourceAcquirer.Invalid by ResourceSet.Free, so
                /// an Invalid value marks a handle that is sitting in the pool.
                /// </summary>
                public ResourceRequirements.ResourceAcquirer Acquirer { get; set; }

                #region IResourceRef

                /// <summary>
                /// Passes the handle to mOwner.Free. With a ResourceSet owner, a second Release of
                /// the same handle finds the acquirer already Invalid, so the count drops only
                /// once.
                /// </summary>
                public void Release()
                {
                    mOwner.Free(this);
                }

                #endregion
            }

            /// <summary>
            /// Tracks one ResourceInfo. mResourcesCurCounts holds how many handles each acquirer
            /// holds right now, and mResourcesMaxCounts holds the highest value that count has
            /// reached. Freed handles go to mResourceRefPool and may be handed to any acquirer
            /// afterwards.
            /// </summary>
            private class ResourceSet : IResource
            {
                private readonly Dictionary<ResourceRequirements.ResourceAcquirer, int> mResourcesMaxCounts = new Dictionary<ResourceRequirements.ResourceAcquirer, int>();
                private readonly Dictionary<ResourceRequirements.ResourceAcquirer, int> mResourcesCurCounts = new Dictionary<ResourceRequirements.ResourceAcquirer, int>();
                private readonly List<ResourceRef> mResourceRefPool = new List<ResourceRef>();

                public ResourceSet(ResourceRequirements.ResourceInfo resource)
                {
                    Resource = resource;
                }

                #region IResource

                public ResourceRequirements.ResourceInfo Resource { get; private set; }

                /// <summary>
                /// Reuses the last pooled handle if there is one and otherwise allocates a new one.
                /// It then tags the handle with the acquirer, raises the current count and, where
                /// needed, the peak. Example for one acquirer: acquire twice (cur 2, max 2),
                /// release once (cur 1), acquire (cur 2, max stays 2), acquire (cur 3, max 3).
                /// </summary>
                public IResourceRef AcquireBy(short casterId, string abilityName)
                {
                    var acquirer = new ResourceRequirements.ResourceAcquirer(casterId, abilityName);

                    var resRef = default(ResourceRef);
                    var poolCount = mResourceRefPool.Count;
                    // Taking the handle from the end of the list means RemoveAt shifts no
                    // elements.
                    if (poolCount > 0)
                    {
                        resRef = mResourceRefPool[poolCount - 1];
                        mResourceRefPool.RemoveAt(poolCount - 1);
                    }
                    else
                    {
                        resRef = new ResourceRef(this);
                    }

                    resRef.Acquirer = acquirer;

                    int curCount;
                    // The first acquisition by an acquirer starts its count at 1. Later
                    // acquisitions increment the stored value.
                    if (!mResourcesCurCounts.TryGetValue(acquirer, out curCount))
                    {
                        curCount = 1;
                        mResourcesCurCounts.Add(acquirer, curCount);
                    }
                    else
                    {
                        ++curCount;
                        mResourcesCurCounts[acquirer] = curCount;
                    }

                    int maxCount;
                    // The peak only ever rises: once releases have lowered the current count,
                    // Math.Max keeps the earlier peak.
                    if (!mResourcesMaxCounts.TryGetValue(acquirer, out maxCount))
                    {
                        maxCount = curCount;
                        mResourcesMaxCounts.Add(acquirer, maxCount);
                    }
                    else
                    {
                        mResourcesMaxCounts[acquirer] = Math.Max(maxCount, curCount);
                    }

                    return resRef;
                }

                #endregion

                /// <summary>
                /// Lowers the acquirer's current count, clears the handle's acquirer and returns
                /// the handle to the pool. Entries are never removed, so an acquirer whose handles
                /// are all released stays in both dictionaries with a current count of 0 and its
                /// peak. A handle from AcquireBy always has its key present, so the indexer
                /// decrement finds it.
                /// </summary>
                public void Free(ResourceRef resource)
                {
                    var acq = resource.Acquirer;
                    // A handle that was already freed fails this assertion. If execution
                    // continues, the check below still skips it, so it is neither decremented nor
                    // pooled a second time.
                    DBG.Diagnostics.Assert(acq.IsValid);
                    if (resource.Acquirer.IsValid)
                    {
                        mResourcesCurCounts[resource.Acquirer] -= 1;
                        resource.Acquirer = ResourceRequirements.ResourceAcquirer.Invalid;

                        mResourceRefPool.Add(resource);
                    }
                }

                /// <summary>
                /// Yields peak counts, not current ones, lazily from the live dictionary. An
                /// AcquireBy for a new acquirer while a caller is still iterating adds a key, and
                /// the dictionary's enumerator then throws.
                /// </summary>
                public IEnumerable<KeyValuePair<ResourceRequirements.ResourceAcquirer, int>> Enumerate()
                {
                    foreach (var kv in mResourcesMaxCounts)
                    {
                        yield return kv;
                    }
                }
            }
        }

        /// <summary>
        /// Only Sum draws a value from the runes: it returns the first enabled influence and
        /// ignores the base and Replace. Max, Min and Mult all return false. Index 0 exists because
        /// Evaluate returns early on an empty array.
        /// </summary>
        protected sealed class BoolRuneParameterEvaluator : RuneParameterEvaluator<Boolean>
        {
            protected override Boolean EvaluateSum(Boolean baseValue, Boolean[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                return runeInfluence[0];
            }

            protected override Boolean EvaluateMax(Boolean baseValue, Boolean[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                return false;
            }

            protected override Boolean EvaluateMin(Boolean baseValue, Boolean[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                return false;
            }

            protected override Boolean EvaluateMult(Boolean baseValue, Boolean[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                return false;
            }
        }

        /// <summary>
        /// Combines the influences with the array Sum, Max, Min and Mult helpers. When replace is
        /// true the base value joins the result; when it is false the base plays no part. Example
        /// with base 10 and influences [2, 3]: Sum gives 15 or 5, Max 10 or 3, Min 2 either way,
        /// Mult 60 or 6.
        /// </summary>
        protected sealed class ByteRuneParameterEvaluator : RuneParameterEvaluator<Byte>
        {
            protected override Byte EvaluateSum(Byte baseValue, Byte[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Sum();
                if (replace)
                {
                    // byte += byte wraps in the default unchecked context, so an influence sum of
                    // 200 plus a base of 100 gives 44.
                    result += baseValue;
                }

                return result;
            }

            protected override Byte EvaluateMax(Byte baseValue, Byte[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Max();
                if (replace)
                {
                    result = Math.Max(result, baseValue);
                }

                return result;
            }

            protected override Byte EvaluateMin(Byte baseValue, Byte[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Min();
                if (replace)
                {
                    result = Math.Min(result, baseValue);
                }

                return result;
            }

            protected override Byte EvaluateMult(Byte baseValue, Byte[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Mult();
                if (replace)
                {
                    // The product wraps the same way, so 20 times a base of 13 is 260, which is
                    // stored as 4.
                    result *= baseValue;
                }

                return result;
            }
        }

        /// <summary>
        /// Sum and Mult return Infinity whenever the base is Infinity, even when replace is false
        /// and the base would otherwise be ignored. Sum also returns Infinity when the influences
        /// add up to Infinity.
        /// </summary>
        protected sealed class DeltaTimeRuneParameterEvaluator : RuneParameterEvaluator<DeltaTime>
        {
            protected override DeltaTime EvaluateSum(DeltaTime baseValue, DeltaTime[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                if (baseValue == DeltaTime.Infinity)
                {
                    return DeltaTime.Infinity;
                }

                var result = runeInfluence.Sum();

                if (result == DeltaTime.Infinity)
                {
                    return DeltaTime.Infinity;
                }

                if (replace)
                {
                    result += baseValue;
                }

                return result;
            }

            /// <summary>
            /// Max and Min compare the MilliSeconds values, including the base when replace is
            /// true, and rebuild the result with DeltaTime.FromMiliseconds. Neither has an Infinity
            /// branch.
            /// </summary>
            protected override DeltaTime EvaluateMax(DeltaTime baseValue, DeltaTime[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Max().MilliSeconds;
                if (replace)
                {
                    result = Math.Max(result, baseValue.MilliSeconds);
                }

                return DeltaTime.FromMiliseconds(result);
            }

            protected override DeltaTime EvaluateMin(DeltaTime baseValue, DeltaTime[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Min().MilliSeconds;
                if (replace)
                {
                    result = Math.Min(result, baseValue.MilliSeconds);
                }

                return DeltaTime.FromMiliseconds(result);
            }

            protected override DeltaTime EvaluateMult(DeltaTime baseValue, DeltaTime[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                if (baseValue == DeltaTime.Infinity)
                {
                    return DeltaTime.Infinity;
                }

                // Mult works in Seconds rather than MilliSeconds and rebuilds the result with
                // FromSeconds.
                var result = runeInfluence.Mult().Seconds;
                if (replace)
                {
                    result *= baseValue.Seconds;
                }

                return DeltaTime.FromSeconds(result);
            }
        }

        /// <summary>
        /// Follows the same pattern as the byte evaluator, but float arithmetic does not wrap: a
        /// sum or product beyond the float range becomes infinity under IEEE rules.
        /// </summary>
        protected sealed class FloatRuneParameterEvaluator : RuneParameterEvaluator<Single>
        {
            protected override Single EvaluateSum(Single baseValue, Single[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Sum();
                if (replace)
                {
                    result += baseValue;
                }

                return result;
            }

            protected override Single EvaluateMax(Single baseValue, Single[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Max();
                if (replace)
                {
                    result = Math.Max(result, baseValue);
                }

                return result;
            }

            protected override Single EvaluateMin(Single baseValue, Single[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Min();
                if (replace)
                {
                    result = Math.Min(result, baseValue);
                }

                return result;
            }

            protected override Single EvaluateMult(Single baseValue, Single[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Mult();
                if (replace)
                {
                    result *= baseValue;
                }

                return result;
            }
        }

        /// <summary>
        /// Follows the same pattern again; with replace the base is added, compared or multiplied
        /// in. Int32 addition and multiplication wrap in an unchecked context, so int.MaxValue plus
        /// 1 gives int.MinValue.
        /// </summary>
        protected sealed class IntRuneParameterEvaluator : RuneParameterEvaluator<Int32>
        {
            protected override Int32 EvaluateSum(Int32 baseValue, Int32[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Sum();
                if (replace)
                {
                    result += baseValue;
                }

                return result;
            }

            protected override Int32 EvaluateMax(Int32 baseValue, Int32[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Max();
                if (replace)
                {
                    result = Math.Max(result, baseValue);
                }

                return result;
            }

            protected override Int32 EvaluateMin(Int32 baseValue, Int32[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Min();
                if (replace)
                {
                    result = Math.Min(result, baseValue);
                }

                return result;
            }

            protected override Int32 EvaluateMult(Int32 baseValue, Int32[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Mult();
                if (replace)
                {
                    result *= baseValue;
                }

                return result;
            }
        }

        /// <summary>
        /// Dispatches on the combining function. Subclasses may index runeInfluence[0] safely,
        /// because Evaluate returns before calling them when the array is null or empty.
        /// </summary>
        protected abstract class RuneParameterEvaluator<T>
        {
            protected abstract T EvaluateSum(T baseValue, T[] runeInfluence, Boolean replace, RuneParameterFunction function);
            protected abstract T EvaluateMax(T baseValue, T[] runeInfluence, Boolean replace, RuneParameterFunction function);
            protected abstract T EvaluateMin(T baseValue, T[] runeInfluence, Boolean replace, RuneParameterFunction function);
            protected abstract T EvaluateMult(T baseValue, T[] runeInfluence, Boolean replace, RuneParameterFunction function);

            public T Evaluate(T baseValue, T[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                // With no enabled runes, or no rune data at all, the base value comes back
                // unchanged whatever the function and the Replace flag.
                if (runeInfluence == null || runeInfluence.Length == 0)
                {
                    return baseValue;
                }

                var value = default(T);
                switch (function)
                {
                    case RuneParameterFunction.Sum:
                        value = EvaluateSum(baseValue, runeInfluence, replace, function);
                        break;

                    case RuneParameterFunction.Max:
                        value = EvaluateMax(baseValue, runeInfluence, replace, function);
                        break;

                    case RuneParameterFunction.Min:
                        value = EvaluateMin(baseValue, runeInfluence, replace, function);
                        break;

                    case RuneParameterFunction.Mult:
                        value = EvaluateMult(baseValue, runeInfluence, replace, function);
                        break;

                    // An unsupported function is logged, and the result is default(T) rather than
                    // the base value: 0, false, a null string or a default Vector3.
                    default:
                        Log.e("{0}:Function type \"{1}\" is not supported", GetType(), function);
                        break;
                }

                return value;
            }
        }

        /// <summary>
        /// Works like the bool evaluator: Sum returns the first enabled influence string, and the
        /// other three functions return String.Empty.
        /// </summary>
        protected sealed class StringRuneParameterEvaluator : RuneParameterEvaluator<String>
        {
            protected override String EvaluateSum(String baseValue, String[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                return runeInfluence[0];
            }

            protected override String EvaluateMax(String baseValue, String[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                return String.Empty;
            }

            protected override String EvaluateMin(String baseValue, String[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                return String.Empty;
            }

            protected override String EvaluateMult(String baseValue, String[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Combines the influences with the Vector3 array helpers, the + and * operators and
        /// Vector3.Max and Vector3.Min. The base takes part only when replace is true.
        /// </summary>
        protected sealed class Vector3RuneParameterEvaluator : RuneParameterEvaluator<Vector3>
        {
            protected override Vector3 EvaluateSum(Vector3 baseValue, Vector3[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Sum();
                if (replace)
                {
                    result += baseValue;
                }

                return result;
            }

            protected override Vector3 EvaluateMax(Vector3 baseValue, Vector3[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Max();
                if (replace)
                {
                    result = Vector3.Max(result, baseValue);
                }

                return result;
            }

            protected override Vector3 EvaluateMin(Vector3 baseValue, Vector3[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Min();
                if (replace)
                {
                    result = Vector3.Min(result, baseValue);
                }

                return result;
            }

            protected override Vector3 EvaluateMult(Vector3 baseValue, Vector3[] runeInfluence, Boolean replace, RuneParameterFunction function)
            {
                var result = runeInfluence.Mult();
                if (replace)
                {
                    result *= baseValue;
                }

                return result;
            }
        }

        /// <summary>
        /// Pairs boolean rune static data with the boolean evaluator. The other typed subclasses in
        /// this file follow the same pattern for their own value types.
        /// </summary>
        protected class BoolRuneParameterCommon : RuneParameterCommon<Boolean>
        {
            public BoolRuneParameterCommon(IBoolRuneResourceData staticData, IActiveRunes activeRunes)
                : base(staticData, activeRunes)
            {
            }

            protected override RuneParameterEvaluator<Boolean> CreateRuneParameterEvaluator()
            {
                return new BoolRuneParameterEvaluator();
            }
        }

        protected class ByteRuneParameterCommon : RuneParameterCommon<Byte>
        {
            public ByteRuneParameterCommon(IByteRuneResourceData staticData, IActiveRunes activeRunes)
                : base(staticData, activeRunes)
            {
            }

            protected override RuneParameterEvaluator<Byte> CreateRuneParameterEvaluator()
            {
                return new ByteRuneParameterEvaluator();
            }
        }

        protected class DeltaTimeRuneParameterCommon : RuneParameterCommon<DeltaTime>
        {
            public DeltaTimeRuneParameterCommon(IDeltaTimeRuneResourceData staticData, IActiveRunes activeRunes)
                : base(staticData, activeRunes)
            {
            }

            protected override RuneParameterEvaluator<DeltaTime> CreateRuneParameterEvaluator()
            {
                return new DeltaTimeRuneParameterEvaluator();
            }
        }

        protected class FloatRuneParameterCommon : RuneParameterCommon<Single>
        {
            public FloatRuneParameterCommon(IFloatRuneResourceData staticData, IActiveRunes activeRunes)
                : base(staticData, activeRunes)
            {
            }

            protected override RuneParameterEvaluator<Single> CreateRuneParameterEvaluator()
            {
                return new FloatRuneParameterEvaluator();
            }
        }

        protected class IntRuneParameterCommon : RuneParameterCommon<Int32>
        {
            public IntRuneParameterCommon(IIntRuneResourceData staticData, IActiveRunes activeRunes)
                : base(staticData, activeRunes)
            {
            }

            protected override RuneParameterEvaluator<Int32> CreateRuneParameterEvaluator()
            {
                return new IntRuneParameterEvaluator();
            }
        }

        /// <summary>
        /// Each call loads the static data for resId through ResourceFactory.Instance, filters it
        /// against activeRunes and evaluates it once. Nothing is cached, so a rune change between
        /// two calls shows up in the second result.
        /// </summary>
        protected class RuneParameterCommonFactory
        {
            /// <summary>
            /// The class holds no state, so this shared instance behaves the same as any new
            /// instance would.
            /// </summary>
            public static RuneParameterCommonFactory Instance = new RuneParameterCommonFactory();

            public int BuidAndEvaluateIntParameter(ResourceID resId, IActiveRunes activeRunes)
            {
                var rpc = new IntRuneParameterCommon(ResourceFactory.Instance.Build<IntRuneResourceData>(resId), activeRunes);
                return rpc.Evaluate();
            }

            public byte BuidAndEvaluateByteParameter(ResourceID resId, IActiveRunes activeRunes)
            {
                var rpc = new ByteRuneParameterCommon(ResourceFactory.Instance.Build<ByteRuneResourceData>(resId), activeRunes);
                return rpc.Evaluate();
            }

            public float BuidAndEvaluateFloatParameter(ResourceID resId, IActiveRunes activeRunes)
            {
                var rpc = new FloatRuneParameterCommon(ResourceFactory.Instance.Build<FloatRuneResourceData>(resId), activeRunes);
                return rpc.Evaluate();
            }

            public DeltaTime BuidAndEvaluateDeltaTimeParameter(ResourceID resId, IActiveRunes activeRunes)
            {
                var rpc = new DeltaTimeRuneParameterCommon(ResourceFactory.Instance.Build<DeltaTimeRuneResourceData>(resId), activeRunes);
                return rpc.Evaluate();
            }

            public bool BuidAndEvaluateBoolParameter(ResourceID resId, IActiveRunes activeRunes)
            {
                var rpc = new BoolRuneParameterCommon(ResourceFactory.Instance.Build<BoolRuneResourceData>(resId), activeRunes);
                return rpc.Evaluate();
            }

            public string BuidAndEvaluateStringParameter(ResourceID resId, IActiveRunes activeRunes)
            {
                var rpc = new StringRuneParameterCommon(ResourceFactory.Instance.Build<StringRuneResourceData>(resId), activeRunes);
                return rpc.Evaluate();
            }
        }

        /// <summary>
        /// Holds the static data, the active-rune view and the filtered influence values. Filtering
        /// happens once, in the constructor, so runes enabled or disabled afterwards do not change
        /// what Evaluate uses.
        /// </summary>
        protected abstract class RuneParameterCommon<T>
        {
            private readonly IRuneResourceData<T> mRuneSData;
            private readonly IActiveRunes mActiveRunes;
            private RuneParameterEvaluator<T> mRuneParameterEvaluator;

            /// <summary>
            /// A snapshot of the influence values for enabled runes only. It is null when the
            /// static data has no influence values.
            /// </summary>
            private readonly T[] mRuneInfluenceValues;

            protected abstract RuneParameterEvaluator<T> CreateRuneParameterEvaluator();

            protected RuneParameterCommon(IRuneResourceData<T> staticData, IActiveRunes activeRunes)
            {
                mRuneSData = staticData;
                mActiveRunes = activeRunes;

                mRuneInfluenceValues = GetRuneInfluenceValues();
            }

            /// <summary>
            /// Reads RuneInfluenceValues and RuneInfluenceIds as parallel arrays: value i is kept
            /// only if rune i is enabled, so the ids array must be at least as long as the values
            /// array. Example: ids [A, B, C] with values [5, 7, 9] and only B enabled gives [7]. A
            /// null values array gives null, which Evaluate treats like an empty list.
            /// </summary>
            private T[] GetRuneInfluenceValues()
            {
                if (mRuneSData.RuneInfluenceValues == null)
                {
                    return null;
                }

                var activeRuneInfluenceValues = new List<T>(mRuneSData.RuneInfluenceValues.Length);
                for (var i = 0; i < mRuneSData.RuneInfluenceValues.Length; ++i)
                {
                    if (mActiveRunes.IsRuneEnabled(mRuneSData.RuneInfluenceIds[i]))
                    {
                        activeRuneInfluenceValues.Add(mRuneSData.RuneInfluenceValues[i]);
                    }
                }

                return activeRuneInfluenceValues.ToArray();
            }

            /// <summary>
            /// Creates the evaluator on first use and keeps it. Because of this, the abstract
            /// factory method is never called from the base constructor, before the subclass
            /// constructor has run.
            /// </summary>
            public T Evaluate()
            {
                if (mRuneParameterEvaluator == null)
                {
                    mRuneParameterEvaluator = CreateRuneParameterEvaluator();
                }

                return mRuneParameterEvaluator.Evaluate(mRuneSData.BaseValue, mRuneInfluenceValues, mRuneSData.Replace, mRuneSData.Function);
            }
        }

        protected class StringRuneParameterCommon : RuneParameterCommon<String>
        {
            public StringRuneParameterCommon(IStringRuneResourceData staticData, IActiveRunes activeRunes)
                : base(staticData, activeRunes)
            {
            }

            protected override RuneParameterEvaluator<String> CreateRuneParameterEvaluator()
            {
                return new StringRuneParameterEvaluator();
            }
        }

        protected class Vector3RuneParameterCommon : RuneParameterCommon<Vector3>
        {
            public Vector3RuneParameterCommon(IVector3RuneResourceData staticData, IActiveRunes activeRunes)
                : base(staticData, activeRunes)
            {
            }

            protected override RuneParameterEvaluator<Vector3> CreateRuneParameterEvaluator()
            {
                return new Vector3RuneParameterEvaluator();
            }
        }

        /// <summary>
        /// Ability static data. Each public field is exposed through IAbilitySData explicitly, and
        /// the arrays are returned as IEnumerable or IList views of the same array instance, so
        /// interface consumers see later changes to these fields.
        /// </summary>
        [Guid("4183F5D3-B45F-4DA4-AD0A-968C2F7AA3EB")]
        protected class AbilitySData : FatAlgorithmSData, IAbilitySData
        {
            IEnumerable<AlgorithmID> IAbilitySData.ActionList { get { return ActionList; } }
            public AlgorithmID[] ActionList;
            IEnumerable<AlgorithmID> IAbilitySData.ConstantsLists { get { return ConstantsList; } }
            public AlgorithmID[] ConstantsList;
            IEnumerable<int> IAbilitySData.Variables { get { return Variables; } }
            public int[] Variables;
            IEnumerable<string> IAbilitySData.VariableNames { get { return VariableNames; } }
            public string[] VariableNames;
            AlgorithmID IAbilitySData.RotateToTarget { get { return RotateToTarget; } }
            public AlgorithmID RotateToTarget;
            AlgorithmID IAbilitySData.CastDuration { get { return CastDuration; } }
            public AlgorithmID CastDuration;
            AlgorithmID IAbilitySData.LifeTime { get { return LifeTime; } }
            public AlgorithmID LifeTime;
            AlgorithmID IAbilitySData.CoolDown { get { return CoolDown; } }
            public AlgorithmID CoolDown;
            byte IAbilitySData.CastAnimation { get { return CastAnimation; } }
            public byte CastAnimation;
            IList<FxActionData> IAbilitySData.FxActions { get { return FxActions; } }
            public FxActionData[] FxActions;
            AlgorithmID IAbilitySData.CanStartPredicate { get { return CanStartPredicate; } }
            public AlgorithmID CanStartPredicate;
            AlgorithmID IAbilitySData.Triggers { get { return Triggers; } }
            public AlgorithmID Triggers;
            uint IAbilitySData.Flags { get { return Flags; } }
            public uint Flags;
            /// <summary>
            /// The interface calls this member Formulas, while the field behind it is named
            /// Functions.
            /// </summary>
            IEnumerable<CompiledFunctionData> IAbilitySData.Formulas { get { return Functions; } }
            public CompiledFunctionData[] Functions;

            public AbilitySData(IBinarySerializer src)
                : base(src)
            {
            }

            /// <summary>
            /// Writes the base fields first, then these fields in the order shown. CoolDown comes
            /// before CastAnimation, CastDuration and LifeTime here, unlike the declaration order.
            /// The stream layout follows the order of these calls, so reordering them changes the
            /// format.
            /// </summary>
            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);

                dst.Add(ref ActionList);
                dst.Add(ref ConstantsList);
                dst.Add(ref Variables);
                dst.Add(ref VariableNames);
                dst.Add(ref RotateToTarget);
                dst.Add(ref CoolDown);
                dst.Add(ref CastAnimation);
                dst.Add(ref CastDuration);
                dst.Add(ref LifeTime);
                dst.Add(ref FxActions);
                dst.Add(ref CanStartPredicate);
                dst.Add(ref Triggers);
                dst.Add(ref Flags);
                dst.Add(ref Functions);
                return true;
            }
        }

        /// <summary>
        /// Adds one field, AttackRange, which is serialized after all of AbilitySData's fields.
        /// </summary>
        [Guid("22DF478C-A6EC-4EF3-8312-6D76D9AE6626")]
        protected class BasicRangeAbilitySData : AbilitySData, IBasicRangeAbilitySData
        {
            AlgorithmID IBasicRangeAbilitySData.AttackRange { get { return AttackRange; } }
            public AlgorithmID AttackRange;

            public BasicRangeAbilitySData(IBinarySerializer src)
                : base(src)
            {
            }

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);

                dst.Add(ref AttackRange);
                return true;
            }
        }

        /// <summary>
        /// Adds one field, MaxRange, which is serialized after all of AbilitySData's fields.
        /// </summary>
        [Guid("426FF9B0-982A-4861-9D99-237FC41D0D46")]
        protected class SkillShotAbilitySData : AbilitySData, ISkillShotAbilitySData
        {
            AlgorithmID ISkillShotAbilitySData.MaxRange { get { return MaxRange; } }
            public AlgorithmID MaxRange;

            public SkillShotAbilitySData(IBinarySerializer src)
                : base(src)
            {
            }

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);

                dst.Add(ref MaxRange);
                return true;
            }
        }

        /// <summary>
        /// Action static data holding a single Predicate, which is serialized after the StaticData
        /// fields.
        /// </summary>
        [Guid("2177FBD3-6508-4890-ADDC-1EF209476155")]
        protected class ActionSData : StaticData, IActionSData
        {
            AlgorithmID IActionSData.Predicate { get { return Predicate; } }
            public AlgorithmID Predicate;

            public ActionSData(IBinarySerializer src)
                : base(src)
            {
            }

            public override bool Serialize(IBinarySerializer dst)
            {
                base.Serialize(dst);

                dst.Add(ref Predicate);
                return true;
            }
        }

        protected partial class ActionSetsSData
        {
            /// <summary>
            /// Macroaction data made of four algorithm IDs. They are serialized after
            /// ActionSetSData's fields in the order RunCount, Predicate, StartOffset, Period.
            /// </summary>
            [Guid("81E5A60D-C48C-43C8-BA2D-E4F1D7C0A2CD")]
            public class AbilityMacroactionSData : ActionSetSData, IAbilityMacroactionSData
            {
                AlgorithmID IAbilityMacroactionSData.RunCount { get { return RunCount; } }
                public AlgorithmID RunCount;
                AlgorithmID IAbilityMacroactionSData.Predicate { get { return Predicate; } }
                public AlgorithmID Predicate;
                AlgorithmID IAbilityMacroactionSData.StartOffset { get { return StartOffset; } }
                public AlgorithmID StartOffset;
                AlgorithmID IAbilityMacroactionSData.Period { get { return Period; } }
                public AlgorithmID Period;

                public AbilityMacroactionSData(IBinarySerializer src)
                    : base(src)
                {
                }

                public override bool Serialize(IBinarySerializer dst)
                {
                    base.Serialize(dst);

                    dst.Add(ref RunCount);
                    dst.Add(ref Predicate);
                    dst.Add(ref StartOffset);
                    dst.Add(ref Period);
                    return true;
                }
            }

            /// <summary>
            /// Adds no fields and has no Serialize override, so its serialized form is the
            /// ActionSetSData part alone.
            /// </summary>
            [Guid("09A52618-0C13-4E73-B800-3B9A86729369")]
            public class FDispatchMacroactionSData : ActionSetSData, IFDispatchMacroactionSData
            {
                public FDispatchMacroactionSData(IBinarySerializer src)
                    : base(src)
                {
                }
            }

            /// <summary>
            /// Serializes its Slots array after the base fields, and each element's layout comes
            /// from SlotInfo.Serialize.
            /// </summary>
            [Guid("5863AAA8-4E9C-41EE-A131-6166CCFE3B7C")]
            public class SlotActionSetSData : ActionSetSData, ISlotActionSetSData
            {
                IEnumerable<SlotInfo> ISlotActionSetSData.Slots { get { return Slots; } }
                public SlotInfo[] Slots;

                public SlotActionSetSData(IBinarySerializer src)
                    : base(src)
                {
                }

                public override bool Serialize(IBinarySerializer dst)
                {
                    base.Serialize(dst);

                    dst.Add(ref Slots);
                    return true;
                }

                /// <summary>
                /// Describes one slot: the ID of the algorithm data that owns it and a slot name,
                /// serialized owner first.
                /// </summary>
                public class SlotInfo : IDataStruct
                {
                    ID<IFatAlgorithmSData> mSlotOwner;
                    String mSlotName;

                    /// <summary>
                    /// Leaves both fields at their default values; only the two-argument
                    /// constructor sets them.
                    /// </summary>
                    public SlotInfo()
                    {
                    }

                    public SlotInfo(ID<IFatAlgorithmSData> slotOwner, String slotName)
                    {
                        mSlotOwner = slotOwner;
                        mSlotName = slotName;
                    }

                    public ID<IFatAlgorithmSData> SlotOwner { get { return mSlotOwner; } }
                    public String SlotName { get { return mSlotName; } }

                    #region IDataStruct

                    public bool Serialize(IBinarySerializer dst)
                    {
                        dst.Add(ref mSlotOwner);
                        dst.Add(ref mSlotName);
                        return true;
                    }

                    #endregion
                }
            }

            [Guid("1A28C858-B7B2-4776-BF4A-7338E2A74DDD")]
            public class TDispatchMacroactionSData : ActionSetSData, ITDispatchMacroactionSData
            {
                public TDispatchMacroactionSData(IBinarySerializer src)
                    : base(src)
                {
                }
            }

            /// <summary>
            /// Derives from TDispatchMacroactionSData and adds nothing, so it shares that class's
            /// serialized form.
            /// </summary>
            [Guid("EC5B3D61-2DD4-449A-A8C1-6FF8CAE958BA")]
            public class TDispatchTickMacroactionSData : TDispatchMacroactionSData, ITDispatchTickMacroactionSData
            {
                public TDispatchTickMacroactionSData(IBinarySerializer src)
                    : base(src)
                {
                }
            }

            /// <summary>
            /// Declares the four getters that AbilityMacroactionSData implements explicitly over
            /// its public fields of the same names.
            /// </summary>
            public interface IAbilityMacroactionSData : IActionSetSData
            {
                AlgorithmID RunCount { get; }
                AlgorithmID Predicate { get; }
                AlgorithmID StartOffset { get; }
                AlgorithmID Period { get; }
            }
        }
    }
}
