/*
 * Supplies four-argument and array forms of float Max and Min built on Mathf.
 */
using UnityEngine;

public static class MathfUtils
{
  public static float Max(float a, float b, float c, float d)
  {
    return Mathf.Max(a, Mathf.Max(b, Mathf.Max(c, d)));
  }

  public static float Min(float a, float b, float c, float d)
  {
    return Mathf.Min(a, Mathf.Min(b, Mathf.Min(c, d)));
  }

  public static float Max(params float[] values)
  {
    // Starts from the most negative finite float, so an empty array returns float.MinValue instead
    // of failing.
    var maxValue = float.MinValue;
    for (var i = 0; i < values.Length; i++)
    {
      if (values[i] > maxValue)
      {
        maxValue = values[i];
      }
    }

    return maxValue;
  }

  public static float Min(params float[] values)
  {
    // Starts from float.MaxValue, so an empty array returns that value; for (3, -1, 2) the loop
    // ends with -1.
    var maxValue = float.MaxValue;
    for (var i = 0; i < values.Length; i++)
    {
      if (values[i] < maxValue)
      {
        maxValue = values[i];
      }
    }

    return maxValue;
  }
}
