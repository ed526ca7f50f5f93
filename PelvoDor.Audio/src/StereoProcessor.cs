using System.Numerics;

namespace PelvoDor.Audio;

// Per 10 ms block of both sides: ducks a side that only carries the other's speech (a leak,
// or the speakers heard by the right side's mic), levels each side, and counts seconds of speech.
public sealed class StereoProcessor
{
	public const int BlockSize = 480;                     // 10 ms at 48 kHz

	private const float BlockSeconds = .01f;
	private const float LeakMarginDB = 12;                    // how far below its speech level a side is only leaking
	private const float EnvelopeReleaseDBPerSecond = 100;		// how fast the held level falls
	private const float NoiseFloorRiseDBPerSecond = 1.5f;			// the floor estimate creeps up this fast
	private const float AbsoluteGateDB = -66;                 // nothing quieter counts as sound
	private const float GateMarginDB = 9;                     // over the noise floor to count as sound
	private const float HoldSeconds = .5f;                    // so a syllable's tail isn't gated
	private const float DuckAttackDBPerSecond = 3000;					// falling fast
	private const float DuckReleaseDBPerSecond = 1200;					// returning more slowly, so the gap after the leak sounds absorbed rather than cut out
	private const float DuckDB = -60;                         // depth of ducking

	private const int MaxBleedLag = 12_000; // 250 ms at 48 kHz: how far behind the mic's copy of the speakers may run
	private const int LagSearchBlocks = 100;              // a full search once a second
	private const int LagWindow = 48;                     // ±1 ms around the tracked lag
	private const float BleedCorrelation = .5f;           // |r| of the block against the left side at the lag
	private const float BleedCorrelationHold = .35f;      // to stay bleed once it is

	private const float ToneFlatness = 0.002f;            // below this a block is a steady tone

	public double LeftSpeechSeconds { get; private set; }
	public double RightSpeechSeconds { get; private set; }
	private readonly SpectralFlatness flatness = new(BlockSize);

	private readonly Side left = new(), right = new();
	/// <summary>
	/// 12,480 samples: the longest lag plus one block.
	/// </summary>
	private readonly float[] leftHistory = new float[MaxBleedLag + BlockSize]; // the left side's recent samples, ending with the current block
	private readonly float[] correlations = new float[MaxBleedLag + 1];    // kept, not allocated per search
	private readonly bool gate;
	private int blocksSinceSearch = LagSearchBlocks;      // due at the start
	private int? bleedLag;                                // frames behind the speakers
	private bool wasBleed;

	// levelling and, separately, the speakers-in-the-mic gate.
	public StereoProcessor(bool levelling, bool gate)
	{
		this.gate = gate;
		if (levelling)
		{
			left.Leveler = new Leveler();
			right.Leveler = new Leveler();
		}
	}

	/// <summary>Processes one 10 ms block of each channel, in place.</summary>
	public void Process(Span<float> l, Span<float> r)
	{
		if ( l.Length != BlockSize || r.Length != BlockSize)
			throw new ArgumentException( $"A block is {BlockSize} samples." );

		var lDB = Decibels.Rms( l );
		var rDB = Decibels.Rms( r );
		// These are captured before Track, so Learn sees whether the other side was active before
		// this block.
		var lWasActive = left.IsActive;
		var rWasActive = right.IsActive;

		var lJust = left.Track( lDB );
		var rJust = right.Track( rDB );

		// the left side's history, ending with this block
		Array.Copy(leftHistory, BlockSize, leftHistory, 0, leftHistory.Length - BlockSize);
		l.CopyTo( leftHistory.AsSpan( leftHistory.Length - BlockSize ) );

		// Bleed is decided before Learn, so blocks from the speakers never teach the right side
		// its speech level.
		var bleed = gate && BleedFromSpeakers( r, rJust );
		if ( lJust )
			left.Learn( lDB, rWasActive );
		if ( rJust && !bleed )
			right.Learn( rDB, lWasActive );

		var talkingL = left.IsTalking;
		var talkingR = right.IsTalking;

		// a side is ducked while it only leaks the other's speech
		var duckL = gate && talkingR && left.IsLeak;
		// Bleed ducks the right side whatever its level, even when it is not a leak.
		var duckR = gate && (talkingL && right.IsLeak || bleed);

		// speech seconds, leaving out steady tones
		if ( talkingL && !duckL && flatness.Of( l ) >= ToneFlatness )
			LeftSpeechSeconds += BlockSeconds;
		if ( talkingR && !duckR && !bleed && flatness.Of( r ) >= ToneFlatness )
			RightSpeechSeconds += BlockSeconds;

		Apply( left, l, duckL, talkingR );
		// Bleed counts as the other side talking, so it is passed where the other side's talking
		// would be.
		Apply( right, r, duckR, talkingL || bleed );
	}

	// The right side's mic carrying the left side from the speakers: the right block correlates
	// with the left side's history at some lag. The lag is searched fully once a second, otherwise
	// only near the last one found.
	private bool BleedFromSpeakers(ReadOnlySpan<float> mic, bool voicedR)
	{
		if (!left.IsActive || !voicedR)
		{
			// Clearing wasBleed means the hysteresis starts again from the higher threshold.
			wasBleed = false;
			return false;
		}

		blocksSinceSearch++;
		int lagTo;
		int lagFrom;
		// The narrow window is used while a lag is known and either a search was done within the
		// last second or the right side is talking. While the right side talks, the full search is
		// put off.
		if ( bleedLag is { } current && ( blocksSinceSearch < LagSearchBlocks || right.IsTalking ) )
		{
			lagFrom = Math.Max( 0, current - LagWindow );
			lagTo = Math.Min( MaxBleedLag, current + LagWindow );
		}
		else
		{
			lagFrom = 0;
			lagTo = MaxBleedLag;
			blocksSinceSearch = 0;
		}

		var (lag, correlation) = BestCorrelation( mic, leftHistory, lagFrom, lagTo, correlations );
		// Only a full search, over more than 97 lags, may move the tracked lag. Narrow searches
		// just measure around it.
		if ( lagTo - lagFrom + 1 > LagWindow * 2 + 1 && correlation > BleedCorrelation )
			bleedLag = lag;
		// Hysteresis: a block needs |r| above 0.5 to become bleed and above 0.35 to stay bleed.
		var threshold = wasBleed ? BleedCorrelationHold : BleedCorrelation;
		wasBleed = correlation > threshold;
		return wasBleed;
	}

	// Normalised cross-correlation of the block against history at each lag from lagFrom to lagTo:
	// the lag with the highest |r|, and that |r|.
	private static (int Lag, float Correlation) BestCorrelation(ReadOnlySpan<float> block, ReadOnlySpan<float> history, int lagFrom, int lagTo, Span<float> scratch)
	{
		var length = block.Length;
		var blockEnergy = VectorMath.Dot(block, block);
		// Written as !(x > 0) so a NaN energy also returns no correlation.
		if ( !( blockEnergy > 0 ) )
			return ( lagFrom, 0 );

		// The dot product per lag: history ends with the current block, so the candidate starts lagTo behind the end and runs to lagFrom
		var firstStart = history.Length - length - lagTo;
		var shifts = lagTo - lagFrom + 1;
		for ( var shift = 0; shift < shifts; shift++ )
			scratch[shift] = VectorMath.Dot(history.Slice(firstStart + shift, length), block);

		// One full-window energy, then slid: one sample leaves as the next enters.
		var energy = VectorMath.Dot(history.Slice(firstStart, length), history.Slice(firstStart, length));
		var best = (Lag: lagFrom, Correlation: 0f);
		for ( var shift = 0; shift < shifts; shift++ )
		{
			if ( shift > 0 )
			{
				var outgoing = history[firstStart + shift - 1];
				var incoming = history[firstStart + shift - 1 + length];
				energy += incoming * incoming - outgoing * outgoing;
			}
			if ( energy <= 1e-9f ) continue; // the running sum can drift to zero or below, and sqrt of that would give NaN
			var r = MathF.Abs( scratch[shift] ) / MathF.Sqrt( blockEnergy * energy );
			if ( r > best.Correlation )
				best = ( lagTo - shift, r );
		}
		return best;
	}

	private static void Apply(Side side, Span<float> block, bool duck, bool otherTalking)
	{
		// duck depth eases toward its target across the block
		var target = duck ? DuckDB : 0f;
		// Per 10 ms block, the gain moves at most 30 dB down or 12 dB up. A full −60 dB duck takes
		// 2 blocks, and recovering takes 5.
		var maximumStep = ( target < side.GainDB ? DuckAttackDBPerSecond : DuckReleaseDBPerSecond ) * ( BlockSize / (float)StereoWriter.SampleRate );
		var start = side.GainDB;
		side.GainDB += Math.Max( -maximumStep, Math.Min( maximumStep, target - side.GainDB ) );

		// no gain, no multiply pass
		if ( start != 0 || side.GainDB != 0 )
		{
			var from = MathF.Pow( 10, start / 20 );
			var to = MathF.Pow( 10, side.GainDB / 20 );
			var frames = (float)block.Length;
			for ( int i = 0; i < block.Length; i++ )
				block[i] *= from + (to - from) * i / frames;
		}

		if ( side.Leveler != null )
			side.Leveler.Apply(block, !duck && !otherTalking && !side.IsLeak );
	}

	// One channel's detection state
	private sealed class Side
	{
		public Leveler? Leveler;

		public float GainDB;							// current reduction
		public float EnvelopeDB = -100;     // held level
		public float NoiseDB = -60;         // floor estimate

		public float? SpeechDB;							// the level this side speaks at, learned from blocks that began a sound
		public bool Confirmed;							// has begun a sound while the other side was silent

		public int ActiveBlocks;						// 10 ms blocks left in the hold

		public bool IsActive => ActiveBlocks > 0;

		// A leak is well below the level this side speaks at; until that level is known and confirmed, everything is a leak.
		public bool IsLeak => SpeechDB is not { } speech || !Confirmed || EnvelopeDB - speech < -LeakMarginDB;
		public bool IsTalking => IsActive && !IsLeak;

		public bool Track(float rmsDB)
		{
			// The held level falls 1 dB per block unless a louder block raises it.
			EnvelopeDB = MathF.Max( rmsDB, EnvelopeDB - EnvelopeReleaseDBPerSecond * ( StereoProcessor.BlockSize / (float)StereoWriter.SampleRate ) );
			if ( rmsDB < NoiseDB )
				NoiseDB += ( rmsDB - NoiseDB ) * .3f;               // falls quickly toward a quieter block
			else
				NoiseDB += ( StereoProcessor.BlockSize / (float)StereoWriter.SampleRate ) * NoiseFloorRiseDBPerSecond;

			// For example, with the floor at −60 dB, a block must exceed −51 dB, and −66 dB in any
			// case.
			var active = rmsDB > AbsoluteGateDB && rmsDB > NoiseDB + GateMarginDB;
			if ( active )
				ActiveBlocks = (int)( HoldSeconds * StereoWriter.SampleRate / StereoProcessor.BlockSize );
			else if ( ActiveBlocks > 0 )
				ActiveBlocks--;
			return active;
		}

		public void Learn(float rmsDB, bool otherActive)
		{
			if ( !otherActive )
				Confirmed = true;

			if ( SpeechDB is not { } speech )
				SpeechDB = rmsDB;
			else if ( rmsDB > speech )
				SpeechDB = speech + ( rmsDB - speech ) * MathF.Min( 1, 0.024999999f );								// quick: louder blocks raise it
			else if ( !IsLeak || !otherActive )
				SpeechDB = speech + ( rmsDB - speech ) * MathF.Min( 1, 0.0016666666f );     // glacial, so a leak fading slowly cannot drag it down
		}
	}
}
