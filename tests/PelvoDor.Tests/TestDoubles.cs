/*
 * Test doubles for the library. OpusAudio reads real recordings through the audio module.
 * TestMachine stands in for the computer and records the paths it trashes and the links and files
 * it is asked to open.
 */
using PelvoDor.Audio;
using PelvoDor.Core;

namespace PelvoDor.Tests;

// As the app's OpusRecordingAudio: the audio module reads the recordings.
public sealed class OpusAudio : IRecordingAudio
{
    public double? Duration(string file) => OggOpusDecoder.Duration(file);

    public string ExtractChannel(int index, string file)
    {
        // A new GUID on each call keeps each extracted channel in a file of its own.
        var destination = Path.Combine(Path.GetTempPath(), $"pelvodor-{Guid.NewGuid():N}-{index}.{RecordingFile.FileExtension}");
        OggOpusChannels.Extract(file, index, destination);
        return destination;
    }
}

// The computer and its shell: the trash and the opened links and files are recorded.
public sealed class TestMachine : IMachineDescription, IHardwareIdentity, IAppInfo, ISystemLanguages, IFileTrash, ILinkOpener
{
    public readonly List<string> Trashed = [], Links = [], Files = [];
    public string DeviceName => "Test PC";
    public string? MachineModel => "Test Model";
    public string? ProcessorName => "Test CPU";
    public string? OperatingSystem => "Windows 11";
    public string? HardwareId => "machine-1";
    public string Version => "2.0.8";
    public string Build => "412";
    public string Distribution => "direct";
    public IReadOnlyList<string> PreferredLanguages => ["en-US"];

    public void Trash(string path)
    {
        Trashed.Add(path);
        // The file is deleted as well, so the library finds it gone.
        File.Delete(path);
    }

    public void Open(string link) => Links.Add(link);
    public void OpenFile(string path) => Files.Add(path);
}
