/*
 * Turns recording files into Recording entries: IsRecording filters directory listings, Describe
 * builds each entry from the file name, creation time, size, audio duration and a sibling notes
 * file, and RemoveNotes deletes that sibling. Filesystem reads swallow IO and permission errors
 * and fall back to 0 or null, so a file that disappears during a scan still gets an entry.
 */
using System.Text.RegularExpressions;

namespace PelvoDor.Core;

/// <summary>
/// How recordings look on disk and what they are told to be called.
/// </summary>
internal static partial class RecordingFiles
{
    /// <summary>
    /// Kept lowercase and without a dot, because IsRecording strips the dot and lowercases the
    /// extension before comparing, so "x.OGG" also counts.
    /// </summary>
    public const string FileExtension = "ogg";

    /// <summary>The notes file that belongs with a recording.</summary>
    public static string NotesPath(string recording) =>
        Path.Combine(Path.GetDirectoryName(recording) ?? "",
            Path.GetFileNameWithoutExtension(recording) + ".notes.txt");

    /// <summary>
    /// True when a file in the directory should be listed as a recording.
    /// </summary>
    public static bool IsRecording(string file) =>
        Path.GetExtension(file).TrimStart('.').ToLowerInvariant() ==
        FileExtension;

    public static long Size(string file)
    {
        try
        {
            return new FileInfo(file).Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable file reports size 0 instead of failing the whole
            // description.
            return 0;
        }
    }

    public static Recording Describe(string file, IRecordingAudio audio, TimeProvider time)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        // The start time comes from the timestamp in the name if it parses, otherwise from the
        // file's creation time, otherwise from the current time.
        var started = CreationDate(file) ?? time.GetUtcNow();
        string? source = null;
        var match = RecordingName().Match(name);
        if (match.Success)
        {
            if (DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd_HH-mm-ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var then))
            {
                // The time in the name is in the local calendar.
                started = LocalCalendar.Current.Instant(then);
            }
            // Group 2 is everything after the hyphen that follows the timestamp. A bare "rec-"
            // plus timestamp name leaves the source null, which also makes AutoStarted false.
            source = match.Groups[2].Success ? match.Groups[2].Value : null;
        }

        return new Recording
        {
            FileName = Path.GetFileName(file),
            StartedAt = started,
            Duration = audio.Duration(file),
            SourceLabel = source,
            SourceBundleID = null,
            AutoStarted = source != null,
            Format = Path.GetExtension(file).TrimStart('.').ToLowerInvariant(),
            SizeBytes = Size(file),
            Notes = ReadNotes(file),
            TranscriptStatus = TranscriptStatus.None,
            FileMissing = false,
        };
    }

    public static void RemoveNotes(string file)
    {
        try
        {
            File.Delete(NotesPath(file));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static string? ReadNotes(string file)
    {
        try
        {
            var path = NotesPath(file);
            // A missing notes file gives null notes.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static DateTimeOffset? CreationDate(string file)
    {
        try
        {
            return File.Exists(file)
                ? new DateTimeOffset(File.GetCreationTimeUtc(file), TimeSpan.Zero)
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The pattern is anchored, and Singleline lets the label group take any characters, newlines
    /// included, up to the end of the name.
    /// </summary>
    [GeneratedRegex(@"^rec-(\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2})(?:-(.+))?$",
        RegexOptions.Singleline)]
    private static partial Regex RecordingName();
}
