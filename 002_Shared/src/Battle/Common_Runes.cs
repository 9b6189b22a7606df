/*
 * Concrete rune parameter types for float, DeltaTime, byte, int, bool, string and Vector3, each in
 * a static-data form and a resource-data form. Every class forwards the serializer to its base
 * constructor and implements the two hooks, passing BaseValue and RuneInfluenceValues to the
 * serializer's Add for its element type. The base class decides when the hooks run. The static and
 * resource classes for one element type carry the same Guid attribute.
 */
using System;
using System.Runtime.InteropServices;

using Shared.BinarySerializer;

using Geom3d;

namespace Shared.Battle
{
  public abstract partial class Common
  {
    /// <summary>
    /// Float parameter in static-data form.
    /// </summary>
    [Guid("1E9ED194-23F1-493A-926F-CF0A1F71F62F")]
    protected sealed class FloatRuneStaticData : RuneStaticData<float>, IDataStruct, IFloatRuneStaticData
    {
      /// <summary>
      /// Every constructor in this file only forwards the serializer to its base class and adds
      /// nothing of its own.
      /// </summary>
      public FloatRuneStaticData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        // The base value is handled on every Serialize call, whether or not any rune ids exist.
        dst.Add(ref BaseValue);
      }

      /// <summary>
      /// Runs only when rune ids are present, after the function and replace flag.
      /// </summary>
      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        // The array is copied to a local, passed by ref and assigned back, so an array created
        // while reading ends up in the field. Every hook in this file follows the same three
        // steps.
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// Float parameter in resource-data form, with hooks identical to FloatRuneStaticData.
    /// </summary>
    [Guid("1E9ED194-23F1-493A-926F-CF0A1F71F62F")]
    protected sealed class FloatRuneResourceData : RuneResourceData<float>, IDataStruct, IFloatRuneResourceData
    {
      public FloatRuneResourceData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// DeltaTime parameter; the serializer's Add takes DeltaTime directly, both as a single value
    /// and as an array.
    /// </summary>
    [Guid("9C95B8B3-A8F8-4C53-90EC-4359FC0D26FB")]
    protected sealed class DeltaTimeRuneStaticData : RuneStaticData<DeltaTime>, IDataStruct, IDeltaTimeRuneStaticData
    {
      public DeltaTimeRuneStaticData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// DeltaTime parameter in resource-data form.
    /// </summary>
    [Guid("9C95B8B3-A8F8-4C53-90EC-4359FC0D26FB")]
    protected sealed class DeltaTimeRuneResourceData : RuneResourceData<DeltaTime>, IDataStruct, IDeltaTimeRuneResourceData
    {
      public DeltaTimeRuneResourceData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// Byte parameter. Here the rune ids and the influence values are both byte arrays, and the two
    /// are told apart only by their place in the stream.
    /// </summary>
    [Guid("57FB0FF0-9C3C-48A8-81D3-ED7A82CDE10F")]
    protected sealed class ByteRuneStaticData : RuneStaticData<byte>, IDataStruct, IByteRuneStaticData
    {
      public ByteRuneStaticData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// Byte parameter in resource-data form.
    /// </summary>
    [Guid("57FB0FF0-9C3C-48A8-81D3-ED7A82CDE10F")]
    protected sealed class ByteRuneResourceData : RuneResourceData<byte>, IDataStruct, IByteRuneResourceData
    {
      public ByteRuneResourceData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// Int parameter in static-data form; the base value and the values use the serializer's int
    /// and int-array forms.
    /// </summary>
    [Guid("DCF5E7F2-CB33-468D-A753-1CCD52D6CF22")]
    protected sealed class IntRuneStaticData : RuneStaticData<int>, IDataStruct, IIntRuneStaticData
    {
      public IntRuneStaticData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// Int parameter in resource-data form.
    /// </summary>
    [Guid("DCF5E7F2-CB33-468D-A753-1CCD52D6CF22")]
    protected sealed class IntRuneResourceData : RuneResourceData<int>, IDataStruct, IIntRuneResourceData
    {
      public IntRuneResourceData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// Bool parameter; its values go through the same bool Add that the base class uses for
    /// Replace.
    /// </summary>
    [Guid("C939F4B3-8213-4806-AE94-CE82326790CC")]
    protected sealed class BoolRuneStaticData : RuneStaticData<bool>, IDataStruct, IBoolRuneStaticData
    {
      public BoolRuneStaticData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// Bool parameter in resource-data form.
    /// </summary>
    [Guid("C939F4B3-8213-4806-AE94-CE82326790CC")]
    protected sealed class BoolRuneResourceData : RuneResourceData<bool>, IDataStruct, IBoolRuneResourceData
    {
      public BoolRuneResourceData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// String parameter; the base value and the influence values use the serializer's string and
    /// string-array forms.
    /// </summary>
    [Guid("513A2858-40C7-4B99-907A-4A0D813B71EA")]
    protected sealed class StringRuneStaticData : RuneStaticData<string>, IDataStruct, IStringRuneStaticData
    {
      public StringRuneStaticData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// String parameter in resource-data form.
    /// </summary>
    [Guid("513A2858-40C7-4B99-907A-4A0D813B71EA")]
    protected sealed class StringRuneResourceData : RuneResourceData<string>, IDataStruct, IStringRuneResourceData
    {
      public StringRuneResourceData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    

    /// <summary>
    /// Vector3 parameter in static-data form.
    /// </summary>
    [Guid("7B4F879A-BAED-415C-907B-ADFDC4F30302")]
    protected sealed class Vector3RuneStaticData : RuneStaticData<Vector3>, IDataStruct, IVector3RuneStaticData
    {
      public Vector3RuneStaticData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        // The array goes through the generic Add<Vector3> form, while the single base value uses
        // the plain Add overload.
        dst.Add<Vector3>(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }

    /// <summary>
    /// Vector3 parameter in resource-data form, with the same generic array call as the static
    /// form.
    /// </summary>
    [Guid("7B4F879A-BAED-415C-907B-ADFDC4F30302")]
    protected sealed class Vector3RuneResourceData : RuneResourceData<Vector3>, IDataStruct, IVector3RuneResourceData
    {
      public Vector3RuneResourceData(IBinarySerializer src)
        : base(src)
      { }

      protected override void SerializeBaseValue(IBinarySerializer dst)
      {
        dst.Add(ref BaseValue);
      }

      protected override void SerializeRuneInfluenceValues(IBinarySerializer dst)
      {
        var tmp = RuneInfluenceValues;
        dst.Add<Vector3>(ref tmp);
        RuneInfluenceValues = tmp;
      }
    }
  }
}
