namespace PelvoDor.Audio;

// A decoded Opus recording, read on demand and played at any speed.
//
// A mono recording is written to both speakers; a recording with two or more channels
// plays its first two, one per speaker.
public sealed class PlaybackSource : IDisposable
{
	public const int SampleRate = 48_000;
	public const int Channels = 2;

	private const int FeedFrames = 1_920; // 40 ms of audio per decode batch
	private const float GainStep = 1f / 240; // channel switches ramp over 240 frames, 5 ms

	private readonly object gate = new( );
	private readonly OggOpusStream stream;
	private readonly TimeStretcher stretcher = new( Channels );
	private readonly float[] decoded;
	private readonly float[] feed = new float[FeedFrames * Channels]; // 40 ms of mono→stereo, as the stretcher wants it
	private long startFrame;
	private ChannelMode channelMode;
	private float themGain = 1, meGain = 1;
	private bool disposed;

	public PlaybackSource( string path )
	{
		stream = new OggOpusStream( path );
		// Decoded holds the file's own channel count. Feed always holds two channels.
		decoded = new float[FeedFrames * stream.Channels];
	}

	public double Duration => stream.Duration;

	public double Rate
	{
		get { lock ( gate ) return stretcher.Rate; }
		set { lock ( gate ) stretcher.Rate = value; }
	}

	public ChannelMode ChannelMode
	{
		get { lock ( gate ) return channelMode; }
		set { lock ( gate ) channelMode = value; }
	}

	public double Position
	{
		get { lock ( gate ) return PositionOfNextFrame( ); }
	}

	public bool HasEnded
	{
		get { lock ( gate ) return stretcher.IsFinished; }
	}

	// What a transport should display while its audio is still in the stretcher: the heard
	// position, which trails the point read by the frames still queued ahead of the device.
	public double PositionHeard( double queuedFrames )
	{
		lock ( gate )
			return Math.Max( 0, PositionOfNextFrame( ) - queuedFrames * stretcher.Rate / SampleRate );
	}

	public void Seek( double time )
	{
		lock ( gate )
		{
			if ( disposed ) return;
			// The clamp keeps the seek inside the stream. Negative times go to 0 and times past
			// the end go to its last frame.
			var frame = Math.Clamp( (long)Math.Round( time * SampleRate ), 0, stream.Length );
			stream.Seek( frame );
			stretcher.Reset( );		// restarts at the new place, clearing both the buffer and the end
			startFrame = frame;
		}
	}

	public int Read( Span<float> stereo )
	{
		lock ( gate )
		{
			if ( disposed ) return 0;
			var frames = stereo.Length / Channels;
			var produced = 0;
			while ( produced < frames )
			{
				var read = stretcher.Read( stereo[( produced * Channels )..( frames * Channels )] );
				produced += read;
				// An empty stretcher is fed another 40 ms. A short return therefore happens only
				// once the stretcher has finished.
				if ( read <= 0 )
				{
					if ( stretcher.IsFinished ) break;
					Feed( );
				}
			}
			ApplyChannelMode( stereo[..( produced * Channels )] );
			return produced;
		}
	}

	public void Dispose( )
	{
		lock ( gate )
		{
			if ( disposed ) return;
			disposed = true;
			stream.Dispose( );
		}
	}

	// What is read, not what is heard; a queue between the two knows how far apart they stand.
	private double PositionOfNextFrame( ) => Math.Min( stream.Duration, ( startFrame + stretcher.InputPosition ) / (double)SampleRate );

	private void Feed( )
	{
		var frames = stream.Read( decoded );
		if ( frames == 0 )
		{ stretcher.Finish( ); return; }

		var channels = stream.Channels;
		// For mono, last is 0, so channel 0 goes to both speakers. Otherwise it is 1, so only the
		// first two channels play.
		var last = Math.Min( 1, channels - 1 );
		for ( var i = 0; i < frames; i++ )
		{
			feed[i * 2] = decoded[i * channels];
			feed[i * 2 + 1] = decoded[i * channels + last];
		}
		stretcher.Write( feed.AsSpan( 0, frames * Channels ) );
	}

	private void ApplyChannelMode( Span<float> stereo )
	{
		var wantThem = channelMode == ChannelMode.Me ? 0f : 1f;
		var wantMe = channelMode == ChannelMode.Them ? 0f : 1f;
		// The loop is skipped only when both gains have settled at full. A muted side still needs
		// the multiply.
		if ( themGain == wantThem && meGain == wantMe && themGain == 1 && meGain == 1 ) return;

		for ( var i = 0; i < stereo.Length; i += Channels )
		{
			// The gains step per frame and persist across Read calls, so a mode change ramps over
			// 5 ms even when it spans buffers.
			themGain = Approach( themGain, wantThem );
			meGain = Approach( meGain, wantMe );
			stereo[i] *= themGain;
			stereo[i + 1] *= meGain;
		}
	}

	private static float Approach( float gain, float target ) =>
		gain < target ? Math.Min( target, gain + GainStep ) : Math.Max( target, gain - GainStep );
}
