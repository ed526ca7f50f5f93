/*
 * Maps a recording's path to its companion files (the capture WAV, the ".part" file being encoded
 * and the notes file), saves notes beside a recording, and encodes a 48 kHz WAV capture into Ogg
 * Opus. Encoding writes to the partial path and moves the result onto the destination only after
 * the encoder has finished and at least one frame was written.
 */
namespace PelvoDor.Audio;

// The two files one segment makes, from any side of the pair and whatever the recording is called.
public static class RecordingFile
{
	private static readonly string[] CaptureSuffixes = [ CaptureSuffix ];

	public const string FileExtension = "ogg";
	public const string CaptureSuffix = ".capture.wav";
	public const int OpusBitrate = 24_000;
	public const int MonoOpusBitrate = 12_000;

	/// <summary>
	/// The extension is dropped before the suffix is added, so "dir/call.ogg" becomes
	/// "dir/call.capture.wav".
	/// </summary>
	public static string CapturePath( string recording ) => WithoutExtension(recording) + CaptureSuffix;

	public static bool IsCapture(string path) => CaptureSuffixes.Any(suffix =>
		Path.GetFileName(path).EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

	public static string RecordingPath(string capture)
	{
		var name = Path.GetFileName(capture);
		// If no suffix matches, the default is used, and since the name does not end with it the
		// whole file name is kept as the base: "call.capture.wav" gives "call.ogg", while
		// "call.wav" gives "call.wav.ogg".
		var suffix = CaptureSuffixes.FirstOrDefault(s =>
			name.EndsWith(s, StringComparison.OrdinalIgnoreCase)) ?? CaptureSuffix;
		var baseName = name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? name[..^suffix.Length] : name;
		return Path.Combine(Path.GetDirectoryName(capture) ?? "", baseName + "." + FileExtension);
	}

	/// <summary>
	/// Unlike the other paths, this keeps the extension, so "call.ogg" becomes "call.ogg.part".
	/// </summary>
	public static string PartialPath( string recording ) => recording + ".part";

	// An empty or unwritable note never costs the recording, which is what the note is for.
	public static string NotesPath( string recording ) => WithoutExtension( recording ) + ".notes.txt";

	public static void KeepNotes(string notes, string recording)
	{
		// Whitespace-only notes write no file.
		notes = notes.Trim();
		if (notes.Length == 0) return;
		try
		{
			File.WriteAllText(NotesPath(recording), notes);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			// Unsaveable, but the recording is the thing that must not be lost.
		}
	}

	public static bool TryEncodeOpus( string source, string destination, double? duration, out string? failure )
	{
		var temporary = PartialPath( destination );
		long written = 0;
		try
		{
			using ( var wav = new WavReader( source ) )
			{
				if ( wav.SampleRate != PlaybackSource.SampleRate )
				{
					failure = $"{Path.GetFileName( source )} is {wav.SampleRate} Hz";
					return false;
				}
				if ( wav.Frames <= 0 )
				{
					failure = Path.GetFileName( source ) + " has no audio";
					return false;
				}

				var channels = wav.Channels;
				using var opus = new OggOpusEncoder( temporary, channels, OpusBitrate );
				var buffer = new float[16384 * channels];
				// A duration caps the frames taken, so 1.5 s becomes 72,000 frames; with no
				// duration, the loop runs until the WAV runs out.
				long remaining = duration is { } seconds
					? (long)Math.Round( seconds * PlaybackSource.SampleRate, MidpointRounding.AwayFromZero )
					: long.MaxValue;
				while ( remaining > 0 )
				{
					var frames = (int)Math.Min( wav.Read( buffer ), remaining );
					if ( frames <= 0 ) break;
					opus.Append( buffer.AsSpan( 0, frames * channels ) );
					remaining -= frames;
					written += frames;
				}
				// The encoder is finished before the move. An empty read throws, which deletes the
				// partial file below.
				opus.Finish();
				if ( written == 0 )
					throw new InvalidDataException( "no audio could be read" );
				File.Move( temporary, destination, overwrite: true );
			}
		}
		catch ( Exception error ) when ( error is IOException or UnauthorizedAccessException or OggOpusException or InvalidDataException )
		{
			failure = error.Message;
			// Failure to delete the partial file is ignored, so the caller still gets the original
			// error message.
			try { File.Delete( temporary ); }
			catch ( Exception cleanUpError ) when ( cleanUpError is IOException or UnauthorizedAccessException ) { }
			return false;
		}

		failure = null;
		return true;
	}

	private static string WithoutExtension(string path) => Path.Combine(Path.GetDirectoryName(path) ?? "",
		Path.GetFileNameWithoutExtension(path));
}
