/*
 * Generic bases for parameters that runes can modify. Each one holds a base value of type T, the
 * ids of the runes that influence it, a combining function, a replace flag and the influence
 * values. Subclasses supply how T and T[] are serialized, because only they fix the concrete type.
 * RuneStaticData orders the whole record in its Serialize and then hands on to StaticData.
 */
using Shared.BinarySerializer;

namespace Shared.Battle
{
  public abstract partial class Common
  {
    [System.Runtime.InteropServices.Guid("5B84BF6E-A10E-41AB-ADF8-E195657C385A")]
    protected abstract class RuneStaticData<T>: StaticData, IDataStruct, IRuneStaticData<T>
    {
      public T BaseValue;
      /// <summary>
      /// Stored as an int and exposed as RuneParameterFunction through the explicit interface
      /// members below.
      /// </summary>
      public int Function;
      public bool Replace;
      public byte[] RuneInfluenceIds;
      public T[] RuneInfluenceValues;

      protected abstract void SerializeBaseValue(IBinarySerializer dst);
      protected abstract void SerializeRuneInfluenceValues(IBinarySerializer dst);

      protected RuneStaticData(IBinarySerializer src)
        : base(src)
      { }

      T IRuneStaticData<T>.BaseValue { get { return BaseValue; } }
      RuneParameterFunction IRuneStaticData<T>.Function { get { return (RuneParameterFunction)Function; } }
      bool IRuneStaticData<T>.Replace { get { return Replace; } }

      byte[] IRuneStaticData<T>.RuneInfluenceIds { get { return RuneInfluenceIds; } }
      T[] IRuneStaticData<T>.RuneInfluenceValues { get { return RuneInfluenceValues; } }

      /// <summary>
      /// The base value and the rune ids always go first. The function, the replace flag and the
      /// values follow only when rune ids exist. Because the ids are handled before the check, a
      /// reader learns from them whether the rest is present. With no runes, only the base value,
      /// the null or empty ids and the base class data are stored.
      /// </summary>
      public override bool Serialize(IBinarySerializer dst)
      {
        SerializeBaseValue(dst);
        dst.Add(ref RuneInfluenceIds);

        if (NeedToSerializeRuneInfo())
        {
          dst.Add(ref Function);
          dst.Add(ref Replace);
          SerializeRuneInfluenceValues(dst);
        }

        return base.Serialize(dst);
      }

      /// <summary>
      /// True only for a non-null array with at least one id.
      /// </summary>
      private bool NeedToSerializeRuneInfo()
      {
        return RuneInfluenceIds != null && RuneInfluenceIds.Length > 0;
      }
    }

    [System.Runtime.InteropServices.Guid("5B84BF6E-A10E-41AB-ADF8-E195657C385A")]
    protected abstract partial class RuneResourceData<T>: ResourceData, IDataStruct, IRuneResourceData<T>
    {
      public T BaseValue;
      public int Function;
      public bool Replace;
      public byte[] RuneInfluenceIds;
      public T[] RuneInfluenceValues;

      protected abstract void SerializeBaseValue(IBinarySerializer dst);
      protected abstract void SerializeRuneInfluenceValues(IBinarySerializer dst);

      protected RuneResourceData(IBinarySerializer src)
        : base(src)
      { }

      T IRuneResourceData<T>.BaseValue { get { return BaseValue; } }
      RuneParameterFunction IRuneResourceData<T>.Function { get { return (RuneParameterFunction)Function; } }
      bool IRuneResourceData<T>.Replace { get { return Replace; } }

      byte[] IRuneResourceData<T>.RuneInfluenceIds { get { return RuneInfluenceIds; } }
      T[] IRuneResourceData<T>.RuneInfluenceValues { get { return RuneInfluenceValues; } }
    }
  }
}
