using System.IO;
using PelvoDor.Audio;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>The library's view of its Ogg Opus recordings, through the audio module.</summary>
public sealed class OpusRecordingAudio : IRecordingAudio
{
    public double? Duration(string file) => OggOpusDecoder.Duration(file);

    /// <summary>Written to the temporary folder; the caller deletes the file when done with it.</summary>
    public string ExtractChannel(int index, string file)
    {
        var destination = Path.Combine(Path.GetTempPath(), $"pelvodor-{Guid.NewGuid():N}-{index}.{RecordingFile.FileExtension}");
        OggOpusChannels.Extract(file, index, destination);
        return destination;
    }
}
