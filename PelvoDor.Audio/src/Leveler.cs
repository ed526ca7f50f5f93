namespace PelvoDor.Audio;

// One side's level control: learns the level this side speaks at from its own speech heard
// alone, and moves the gain slowly toward the one that brings that level to the target.
public sealed class Leveler
{
	private const float TargetDB = -20;							// speech RMS the gain aims for
	private const float SpeechGateDB = -50;					// quieter blocks teach nothing
	private const float LearnRate = .05f;						// per learned block
	private const float MaxBoostDB = 18;
	private const float MaxCutDB = 12;
	private const float GainStepDB = .1f;						// per 10 ms block, 10 dB a second
	private const float Ceiling = .97f;							// peaks stay under full scale

	private float? speechDB;
	private float gainDB;
	private float gain = 1;

	public void Apply(Span<float> block, bool learn)
	{
		if ( block.IsEmpty ) return;
		var rms = Decibels.Rms( block );
		if ( learn && rms > SpeechGateDB )
			speechDB = speechDB is { } level ? level + ( rms - level ) * LearnRate : rms;

		if ( speechDB is { } speech )
		{
			var wanted = Math.Clamp( TargetDB - speech, -MaxCutDB, MaxBoostDB );
			gainDB += Math.Clamp( wanted - gainDB, -GainStepDB, GainStepDB );
		}

		// ramped from the last block's gain, and never past what keeps this block's peak under full scale
		var peak = 0f;
		foreach ( var sample in block )
			peak = MathF.Max( peak, MathF.Abs( sample ) );
		var limit = peak > 0 ? Ceiling / peak : float.MaxValue;
		var from = gain;
		var to = MathF.Pow( 10, gainDB / 20 );
		if ( from == 1 && to == 1 && limit >= 1 ) return;
		var frames = (float)block.Length;
		for ( int i = 0; i < block.Length; i++ )
			block[i] *= MathF.Min( limit, from + ( to - from ) * i / frames );
		gain = MathF.Min( limit, to );
	}
}
