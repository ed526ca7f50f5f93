namespace PelvoDor.Core;

/// <summary>What the library needs from the audio module.</summary>
public interface IRecordingAudio
{
    /// <summary>The length of a recording in seconds, or null when it cannot be read.</summary>
    double? Duration(string file);

    /// <summary>Writes channel <paramref name="index"/> of a stereo recording to a temporary mono file and returns its path.</summary>
    string ExtractChannel(int index, string file);
}
