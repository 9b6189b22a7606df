/*
 * Keeps, for one unit parameter, a priority list of values pushed by logic impacts, and forwards
 * the winning value to a setter delegate. Each impact's value is a pooled ImpactValue keyed by its
 * impact ID, and the use mode decides where new values go in the list. Push, Remove and Suppress
 * change the list and then call UpdateValue. UpdateValue asks Evaluate for the first unsuppressed
 * value, or the default, and calls the setter only when the value or its source impact changed.
 * Custom mode skips the list and always sends the default.
 */
using System.Collections.Generic;

namespace Shared.Battle
{
    public partial class Trusted
    {
        #region unit params wrappers
        protected class UnitParameterUtils
        {
            /// <summary>
            /// A null parameter gives default(T), for example 0 for an int, instead of throwing.
            /// </summary>
            public static T SafeActiveValue<T>(IUnitParameter<T> param)
            {
                return param != null ? param.ActiveValue : default(T);
            }
        }

        protected class UnitParameter<T> : IUnitParameter<T>
        {
            public delegate void SetValueDelegate(T val);

            /// <summary>
            /// Pooled record of one impact's contribution: its impact ID, its value, and whether it
            /// is suppressed. Construct takes an instance from the pool and Free returns it.
            /// Collect sets all three fields back to empty.
            /// </summary>
            public class ImpactValue : Pool.Collectable
            {
                public ID<LogicImpact> Id { get; private set; }
                public T Value { get; private set; }
                public bool Suppressed { get; private set; }

                public ImpactValue() { }

                protected override void Collect()
                {
                    Id = ID<LogicImpact>.Invalid;
                    Value = default(T);
                    Suppressed = false;
                }

                protected override void Restore() { }

                public void Suppress(bool suppress)
                {
                    Suppressed = suppress;
                }

                public void Modify(T val)
                {
                    Value = val;
                }

                public static ImpactValue Construct(ID<LogicImpact> id, T value)
                {
                    var impactValue = Shared.Pool.ObjectPool<ImpactValue>.Allocate();
                    impactValue.Id = id;
                    impactValue.Value = value;
                    impactValue.Suppressed = false;
                    return impactValue;
                }

                public static void Free(ref ImpactValue impactValue)
                {
                    Shared.Pool.ObjectPool<ImpactValue>.Free(ref impactValue);
                }
            }

            /// <summary>
            /// Last value passed to the setter. ActiveValue returns it, so it stays default(T) when
            /// there is no setter, because UpdateValue exits before assigning it.
            /// </summary>
            private T mValue;

            private readonly SetValueDelegate mSetVal;
            private readonly T mDefaultValue;
            private readonly ParamUseMode mMode;

            public UnitParameter() : this(null) { }
            public UnitParameter(SetValueDelegate setVal) : this(setVal, default(T)) { }
            public UnitParameter(SetValueDelegate setVal, T defVal) : this(setVal, defVal, ParamUseMode.FirstUse) { }
            public UnitParameter(SetValueDelegate setVal, ParamUseMode usingMode) : this(setVal, default(T), usingMode) { }
            /// <summary>
            /// Ends with a forced UpdateValue, so the setter receives defVal at once while the list
            /// is still empty.
            /// </summary>
            public UnitParameter(SetValueDelegate setVal, T defVal, ParamUseMode usingMode)
            {
                mSetVal = setVal;
                mDefaultValue = defVal;
                mMode = usingMode;

                UpdateValue(true);
            }

            protected List<ImpactValue> mValues = new List<ImpactValue>();
            public bool HasValues { get { return mValues.Count > 0; } }

            /// <summary>
            /// Which impact supplied the current value. Evaluate sets it, and UpdateValue compares
            /// it to spot a change of source even when the value is equal.
            /// </summary>
            private ID<LogicImpact> ActiveImpactId = ID<LogicImpact>.Invalid;

            /// <summary>
            /// Append Value to [FirstUse] new Param is more important.
            /// </summary>
            public void Push(ID<LogicImpact> impactId, T value)
            {
                var impactValue = ImpactValue.Construct(impactId, value);
                // Evaluate takes the first unsuppressed entry, so list position is priority.
                // Example: pushing A=5 then B=7 gives [B,A] and 7 under FirstUse, but [A,B] and 5
                // under LastUse. Custom also inserts at the front, but UpdateValue ignores the
                // list in that mode.
                switch (mMode)
                {
                    case ParamUseMode.Custom:
                    case ParamUseMode.FirstUse: mValues.Insert(0, impactValue); break;
                    case ParamUseMode.LastUse: mValues.Add(impactValue); break;
                    // Keeps at most one entry: the old one goes back to the pool and is
                    // overwritten, whatever its impact ID.
                    case ParamUseMode.SingleValue:
                        if (mValues.Count == 0)
                        {
                            mValues.Add(impactValue);
                        }
                        else
                        {
                            var firstVal = mValues[0];
                            ImpactValue.Free(ref firstVal);
                            mValues[0] = impactValue;
                        }
                        break;
                }
                UpdateValue(false);
            }

            public void Remove(ID<LogicImpact> id)
            {
                bool needUpdate = false;

                int count = mValues.Count;
                int i = 0;
                // Removes every entry with this ID, not just the first. i only advances when
                // nothing was removed, because RemoveAt shifts the next item into slot i.
                while (i < count)
                {
                    var item = mValues[i];
                    if (item.Id == id)
                    {
                        ImpactValue.Free(ref item);
                        mValues.RemoveAt(i);
                        needUpdate = true;
                        count--;
                    }
                    else
                    {
                        i++;
                    }
                }

                if (needUpdate)
                {
                    UpdateValue(false);
                }
            }


            public void Suppress(ID<LogicImpact> id, bool suppressed)
            {
                bool needUpdate = false;
                int count = mValues.Count;
                // Flags every entry with this ID and requests an update even if the flag was
                // already set. UpdateValue then skips the setter if nothing changed.
                for (int i = 0; i < count; i++)
                {
                    var item = mValues[i];
                    if (item.Id == id)
                    {
                        item.Suppress(suppressed);
                        needUpdate = true;
                    }
                }
                if (needUpdate)
                {
                    UpdateValue(false);
                }
            }

            public void UpdateValue(bool force)
            {
                // With no setter nothing is evaluated, so mValue and ActiveImpactId stay as they
                // were.
                if (mSetVal == null) return;

                if (mMode == ParamUseMode.Custom)
                {
                    // from up controller
                    mSetVal(mDefaultValue);
                    return;
                }

                // else get from impacts
                var oldImpactId = ActiveImpactId;

                var newVal = Evaluate();
                // The setter fires on force, on a change of source impact (for example two impacts
                // that both give 5 swapping order), or when Equals reports a new value.
                if (force || ActiveImpactId != oldImpactId || !Equals(mValue, newVal))
                {
                    mValue = newVal;
                    mSetVal(newVal);
                }
            }

            /// <summary>
            /// Returns the value of the first unsuppressed entry and stores its ID in
            /// ActiveImpactId as a side effect. With no such entry it resets the ID and returns the
            /// default.
            /// </summary>
            protected virtual T Evaluate()
            {
                int count = mValues.Count;
                for (int i = 0; i < count; i++)
                {
                    var val = mValues[i];
                    if (!val.Suppressed)
                    {
                        ActiveImpactId = val.Id;
                        return val.Value;
                    }
                }

                ActiveImpactId = ID<LogicImpact>.Invalid;
                return mDefaultValue;
            }
            /// <summary>
            /// Lazy walk in priority order that skips suppressed entries. ActiveValuesRaw does the
            /// same walk but yields the ImpactValue objects, so callers also get the IDs.
            /// </summary>
            public IEnumerable<T> ActiveValues()
            {
                int count = mValues.Count;
                for (int i = 0; i < count; i++)
                {
                    var val = mValues[i];
                    if (!val.Suppressed) yield return val.Value;
                }
            }

            public IEnumerable<ImpactValue> ActiveValuesRaw()
            {
                int count = mValues.Count;
                for (int i = 0; i < count; i++)
                {
                    var val = mValues[i];
                    if (!val.Suppressed) yield return val;
                }
            }

            public T ActiveValue { get { return mValue; } }
        }

        protected partial class UnitParamEvaluator<T> : UnitParameter<T>
        {
            private readonly Evaluator mEvaluator;

            /// <summary>
            /// Passes default(T) as the default value to the three-argument constructor.
            /// </summary>
            public UnitParamEvaluator(SetValueDelegate setVal, Evaluator evaluator) : this(setVal, evaluator, default(T)) { }
        }
        #endregion
    }
}
