namespace PelvoDor.Audio;

// Levels in dB relative to full scale.
public static class Decibels
{
	public const float Floor = -100;					// what silence measures, so levels stay finite

	/// <summary>The RMS level of a block in dBFS: a full-scale square wave is 0.</summary>
	public static float Rms(ReadOnlySpan<float> block)
	{
		if ( block.IsEmpty ) return Floor;
		var meanSquare = VectorMath.Dot( block, block ) / block.Length;
		return meanSquare > 0 ? MathF.Max( Floor, 10 * MathF.Log10( meanSquare ) ) : Floor;
	}
}
