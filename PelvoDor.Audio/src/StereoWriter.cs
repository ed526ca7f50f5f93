namespace PelvoDor.Audio;

// Writes the two-channel WAV, one side per channel.
// The two sides' packets don't arrive in step, and the file carries no timing of its own,
// so positions come from the packets' timestamps – never from how much audio has been written.
public sealed class StereoWriter : IDisposable
{
	public const int SampleRate = 48_000;
	private const int Tolerance = SampleRate / 10;							// clock skew, not a gap to fill
	private const int MaxLag = SampleRate * 2;									// how far one side may overtake the other before flushing
	private const int FlushChunk = SampleRate / 5;							// frames; the least a flush writes unless it is the last
	private const int LongestStartOffset = SampleRate * 5;      // if the start timestamps are too far apart, it's not a sync issue - it's a starting-channel issue

	private readonly WavWriter file;
	private readonly StereoProcessor? processor;
	private TimeSpan? origin;
	private long written;
	private readonly Track left = new();
	private readonly Track right = new();
	private short[] interleaved = [];	// grows with a buffer, never per flush

	// Peak |sample| of each flushed chunk of processed output, left then right.
	public Action<float, float>? OnLevels { get; set;}

	// Seconds of speech counted per side by the processor, 10 ms at a time. null: no processor.
	public (double LeftSeconds, double RightSeconds)? SpeechSeconds =>
	processor == null ? null : ( processor.LeftSpeechSeconds, processor.RightSpeechSeconds );

	public StereoWriter(string path, StereoProcessor? processor)
	{
		this.processor = processor;
		file = new WavWriter(path, SampleRate, 2);
	}

	public void Append(ReadOnlySpan<float> mono, TimeSpan pts, StereoChannel channel)
	{
		if ( mono.IsEmpty ) return;
		// The first packet from either side fixes the origin that both sides' timestamps count
		// from.
		var start = origin ?? pts;
		origin = start;
		var track = channel == StereoChannel.Left ? left : right;

		// Where this side's audio ends now, and the frame its timestamp puts this packet at.
		var at = written + track.Samples.Count;
		var position = Index( pts, track.Origin ?? start );
		var tolerance = Tolerance;
		if ( !track.Started )
		{
			track.Started = true;
			// A first packet more than 5 s from where its audio would land re-bases this side's
			// origin instead of padding. For example, pts 30 s past the origin with at = 0 gives
			// this side's Origin = pts and position 0.
			if ( Math.Abs( position - at ) > LongestStartOffset )
			{
				track.Origin = pts - TimeSpan.FromSeconds( at / (double)SampleRate );		// this side's timestamps now count from where its audio lands
				position = at;
			}
			// The first packet is placed exactly. Only later packets get the skew tolerance.
			tolerance = 0;
		}

		// run ahead: the side with nothing to say right now has to be filled with silence to line up; run behind: drop the overlap.
		var difference = position - at;
		// Differences within 4,800 frames (100 ms) are treated as skew and appended without
		// padding or cropping.
		if ( difference > tolerance )
		{
			track.Samples.AppendSilence( (int)difference );
			track.Samples.Append( mono );
		}
		else if ( difference < -tolerance )
			track.Samples.Append( mono[ (int)Math.Min( -difference, mono.Length ).. ] );
		else
			track.Samples.Append( mono );

		Flush( false );
	}

	public void Finish()
	{
		Flush( true );
		file.Finish();
	}

	public void Dispose() => file.Dispose();

	private static long Index(TimeSpan pts, TimeSpan origin) => (long)Math.Round((pts - origin).TotalSeconds * SampleRate, MidpointRounding.AwayFromZero);

	// one side's queued samples and timing
	private sealed class Track
	{
		public TimeSpan? Origin;
		public bool Started;	// whether the first packet has already been received
		public readonly SampleBuffer Samples = new( );
	}

	private void Flush(bool all)
	{
		var longer = Math.Max( left.Samples.Count, right.Samples.Count );
		// Take is negative unless one side leads by more than 2 s, and AppendSilence ignores that.
		// For example, with left at 100,000 and right at 0, take is 4,000, so right gets 4,000
		// zeros.
		var take = all ? longer : longer - MaxLag;					// a side can lead the other by only so much; beyond that it has to be written alone
		left.Samples.AppendSilence( take - left.Samples.Count );
		right.Samples.AppendSilence( take - right.Samples.Count );
		var count = Math.Min( left.Samples.Count, right.Samples.Count );
		const int FrameSamples = SampleRate / 100; // 10 ms, the processor's block
		if ( all )																	// the last flush pads to whole frames
		{
			// For example, count 1,000 gets 440 frames of padding, giving 1,440, which is three
			// whole blocks.
			var padding = ( FrameSamples - count % FrameSamples ) % FrameSamples;
			left.Samples.AppendSilence( padding );
			right.Samples.AppendSilence( padding );
			count += padding;
		}
		else																				// complete frames only, so the level estimates never see padding
			count -= count % FrameSamples;
		if ( count <= 0 ) return;
		// A non-final flush writes nothing under 200 ms, so queued audio builds up to at least
		// that much.
		if ( !all && count < FlushChunk ) return;

		var l = left.Samples.Span[..count];
		var r = right.Samples.Span[..count];
		if ( processor != null )
			for ( int at = 0; at < count; at += FrameSamples )
				processor.Process( l.Slice( at, FrameSamples ), r.Slice( at, FrameSamples ) );
		if ( OnLevels is { } levels )
		{
			var leftPeak = 0f;
			var rightPeak = 0f;
			for ( int i = 0; i < count; i++ )
			{
				leftPeak = MathF.Max(leftPeak, MathF.Abs(l[i]));
				rightPeak = MathF.Max(rightPeak, MathF.Abs(r[i]));
			}
			levels(leftPeak, rightPeak);
		}

		// Keep the conversion buffer: nothing allocated per flush
		if ( interleaved.Length < count * 2 ) interleaved = new short[count * 2];
		for ( int i = 0; i < count; i++ )
		{
			// The clamp comes before scaling so overs saturate rather than wrap. 1.0 becomes
			// 32,767.
			interleaved[i * 2] = (short)(Math.Clamp( l[i], -1, 1 ) * 32767 );
			interleaved[i * 2 + 1] = (short)(Math.Clamp( r[i], -1, 1 ) * 32767 );
		}
		file.Write( interleaved.AsSpan( 0, count * 2 ) );
		file.Flush();

		left.Samples.RemoveFirst( count );
		right.Samples.RemoveFirst( count );
		written += count;
	}
}
