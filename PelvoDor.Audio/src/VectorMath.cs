/*
 * Computes a dot product of two float spans, summing whole hardware-vector chunks first and then
 * any leftover elements one by one.
 */
using System.Numerics;

namespace PelvoDor.Audio;

/// <summary>Vector arithmetic on sample spans.</summary>
public static class VectorMath
{
    /// <summary>A dot product, vectorised where the hardware allows.</summary>
    public static float Dot(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        float total = 0;
        int index = 0;

        if(Vector.IsHardwareAccelerated)
        {
            Vector<float> accumulated = Vector<float>.Zero;

            // Runs while a full vector still fits; with 8 lanes and 19 samples it covers indices 0
            // to 15.
            for(; index <= left.Length - Vector<float>.Count; index += Vector<float>.Count)
                accumulated += new Vector<float>(left.Slice(index)) * new Vector<float>(right.Slice(index));

            total = Vector.Sum(accumulated);
        }

        // Finishes the remainder, here 16 to 18, or every element when vectors are not
        // accelerated.
        for(; index < left.Length; index += 1)
            total += left[index] * right[index];

        return total;
    }
}
