namespace PelvoDor.Audio;

// Measures spectral flatness: the geometric mean of the power spectrum over its arithmetic
// mean. Flatness is a measure of the amount of noise in a signal. Less flat - more "tone-like".
// Reference: https://en.wikipedia.org/wiki/Spectral_flatness
//
// 512-point iterative FFT.
internal sealed class SpectralFlatness
{
	private const int TransformSize = 512;
	private const int FirstBin = 1;							// 0 carries the almost-constant "DC" level
	/// <summary>
	/// Bin spacing is 48,000 / 512 = 93.75 Hz, so bin 42 is 3,937.5 Hz.
	/// </summary>
	private const int LastBin = 42;							// about 94 Hz to 3.9 kHz at 48 kHz

	private readonly float[] window;						// Hann
	private readonly float[] real = new float[TransformSize];
	private readonly float[] imaginary = new float[TransformSize];
	private readonly float[] cosines = new float[TransformSize / 2];
	private readonly float[] sines = new float[TransformSize / 2];
	private readonly int[] reversed = new int[TransformSize];

	public SpectralFlatness( int blockSize )
	{
		// A block may be at most 512 samples. A shorter block is zero-padded, because the arrays
		// are cleared on each call.
		ArgumentOutOfRangeException.ThrowIfGreaterThan( blockSize, TransformSize );
		window = new float[blockSize];
		for ( int i = 0; i < blockSize; i++ )
			window[i] = 0.5f * ( 1 - MathF.Cos( MathF.Tau * i / blockSize ) );
		for ( int i = 0; i < TransformSize / 2; i++ )
		{
			var angle = -Math.Tau * i / TransformSize;
			cosines[i] = (float)Math.Cos( angle );
			sines[i] = (float)Math.Sin( angle );
		}
		// This builds the bit-reversal table. With 9 bits, index 1 maps to 256 and 3 maps to 384.
		var bits = int.Log2( TransformSize );						// iterative FFT permutation table
		for ( int i = 0; i < TransformSize; i++ )
		{
			int rev = 0;
			for ( int b = 0; b < bits; b++ )
				if ( ( i & ( 1 << b ) ) != 0 )
					rev |= 1 << ( bits - 1 - b );
			reversed[i] = rev;
		}
	}

	// Spectral flatness of a block: taking the geometric mean over the arithmetic mean
	public float Of( ReadOnlySpan<float> block )
	{
		Array.Clear( real );
		Array.Clear( imaginary );
		// Input is placed in bit-reversed order so the in-place butterflies leave the spectrum in
		// natural order.
		for ( int i = 0; i < block.Length; i++ ) real[ reversed[i] ] = block[i] * window[i];
		Fft();

		float log = 0, sum = 0;
		for ( int i = FirstBin; i <= LastBin; i++ )
		{
			float bin = real[i] * real[i] + imaginary[i] * imaginary[i] + 1e-12f;	// power, kept above zero for the log
			log += MathF.Log( bin );																							// geometric mean: e^( E(ln p) )
			sum += bin;																														// arithmetic mean: sum( p ) / n
		}
		// The result is at most 1, reached by a perfectly flat spectrum. An all-zero block gives
		// 1e-12 in every bin, and so flatness 1, not a tone.
		return MathF.Exp( log / ( LastBin - FirstBin + 1 ) ) / ( sum / ( LastBin - FirstBin + 1 ) );
	}

	private void Fft()
	{
		for ( int span = 2; span <= TransformSize; span *= 2 )
		{
			var half = span / 2;
			// Index k × 512 / span selects the twiddle e^(-2πik/span) from the 512-point table.
			var twiddleStep = TransformSize / span;
			for ( int start = 0; start < TransformSize; start += span )
			{
				for ( int k = 0; k < half; k++ )
				{
					var cos = cosines[k * twiddleStep];												// Twiddle = cos( angle ) + i * sin( angle )
					var sin = sines[k * twiddleStep];
					var i = start + k;
					var j = i + half;
					var pr = real[j] * cos - imaginary[j] * sin;
					var pi = real[j] * sin + imaginary[j] * cos;
					real[j] = real[i] - pr;
					imaginary[j] = imaginary[i] - pi;
					real[i] += pr;
					imaginary[i] += pi;
				}
			}
		}
	}
}
