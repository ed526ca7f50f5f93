/*
 * A growable float buffer that starts with room for one second of samples at the writer's rate and
 * grows to at least double when it runs short.
 */
namespace PelvoDor.Audio;

internal sealed class SampleBuffer
{
	private float[] samples = new float[StereoWriter.SampleRate];

	public int Count { get; private set; }

	public Span<float> Span => samples.AsSpan( 0, Count );

	public void Append(ReadOnlySpan<float> more)
	{
		Reserve( more.Length );
		more.CopyTo( samples.AsSpan( Count ) );
		Count += more.Length;
	}

	public void AppendSilence(int count)
	{
		if ( count <= 0 ) return;
		Reserve( count );
		samples.AsSpan( Count, count ).Clear( );										// the buffer is reused, so the gap has to be wiped
		Count += count;
	}

	public void RemoveFirst(int count)
	{
		// Shifts the kept tail to the front; count must lie between 0 and Count, or the slice
		// throws.
		samples.AsSpan( count, Count - count ).CopyTo( samples );
		Count -= count;
	}

	private void Reserve(int extra)
	{
		if ( Count + extra <= samples.Length ) return;
		Array.Resize( ref samples, Math.Max( samples.Length * 2, Count + extra ) );
	}
}
