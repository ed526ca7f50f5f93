using System;
using System.IO;
using System.Threading;

namespace PelvoDor.Core;

/// <summary>The diagnostic log file: UTF-8 lines, each prefixed with a
/// UTC timestamp. Once per instance, on the first write, a file past
/// <see cref="SizeLimit"/> is moved aside to an .old.log file. An
/// unwritable log is ignored rather than failing the caller.</summary>
public sealed class FileLog : IAppLog
{
    /// <summary>Log file name.</summary>
    public const string FileName = "PelvoDor.log";

    /// <summary>Size past which the log is rolled over.</summary>
    private const long SizeLimit = 2_000_000;

    /// <summary>
    /// Serializes appends and the one-time size check across threads.
    /// </summary>
    private readonly Lock gate = new Lock();
    private readonly TimeProvider time;
    private bool checkedSize;

    public FileLog(string path, TimeProvider? time = null)
    {
        this.time = time ?? TimeProvider.System;
        Path = path;
    }

    public string Path { get; }

    public void Write(string message)
    {
        var line = DateText.InternetUTC(time.GetUtcNow()) + " " + message + "\n";
        lock (gate)
        {
            try
            {
                if (!checkedSize)
                {
                    // Set before the attempt, so a rollover that throws is not retried on later
                    // writes.
                    checkedSize = true;
                    RollOverIfLarge();
                }
                var directory = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(directory))
                {
                    // Created on each write, so a log folder removed while running comes back.
                    Directory.CreateDirectory(directory);
                }
                File.AppendAllText(Path, line);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // An unwritable log is ignored.
            }
        }
    }

    private void RollOverIfLarge()
    {
        var info = new FileInfo(Path);
        // A file of exactly SizeLimit bytes is kept.
        if (!info.Exists || info.Length <= SizeLimit)
        {
            return;
        }
        // "PelvoDor.log" becomes "PelvoDor.old.log". Any previous .old.log is overwritten, so at
        // most one older file exists.
        File.Move(Path, System.IO.Path.ChangeExtension(Path, "old.log"), true);
    }
}
