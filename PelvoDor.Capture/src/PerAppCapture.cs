namespace PelvoDor.Capture;

using System.Runtime.InteropServices;

using Windows.Win32;
using Windows.Win32.Media.Audio;
using Windows.Win32.System.Com;

using PelvoDor.Audio;

using Windows.Win32.Foundation;
using Windows.Win32.System.Diagnostics.ToolHelp;

using Microsoft.Win32.SafeHandles;

/// <summary>
/// One moment's map of the machine's processes: their names and their parents.
/// </summary>
public sealed class ProcessTable
{
    /// <summary>
    /// Caps any walk at 16 ids, whatever the table holds.
    /// </summary>
    private const int LongestAncestry = 16;

    private readonly Dictionary<uint, (uint ParentId, string Name)> processes = new();

    /// <remarks>
    /// A parent that has since exited leaves a dangling reference, which is why ancestry is
    /// only ever walked with a bound: process ids are reused the moment they are freed.
    /// </remarks>
    public static ProcessTable Snapshot()
    {
        ProcessTable table = new();

        using (var handle = PInvoke.CreateToolhelp32Snapshot_SafeHandle(
            CREATE_TOOLHELP_SNAPSHOT_FLAGS.TH32CS_SNAPPROCESS, 0))
        {
            // A failed snapshot gives an empty table rather than an exception, so callers then
            // find no processes.
            if (handle.IsInvalid)
            {
                return table;
            }

            // dwSize must be set before Process32FirstW, or the call fails.
            PROCESSENTRY32W entry = new()
            {
                dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>(),
            };

            if (!PInvoke.Process32FirstW(handle, ref entry))
            {
                return table;
            }

            do
            {
                // Assigning by indexer lets a repeated id overwrite the earlier entry instead of
                // throwing.
                table.processes[entry.th32ProcessID] =
                    (entry.th32ParentProcessID, entry.szExeFile.ToString());
            }
            while (PInvoke.Process32NextW(handle, ref entry));
        }

        return table;
    }

    public string? Name(uint processId) =>
        this.processes.TryGetValue(processId, out var process) ? process.Name : null;

    /// <summary>
    /// Compared ignoring case, as Windows file names are.
    /// </summary>
    public IEnumerable<uint> WithName(string name) =>
        this.processes
            .Where(process => string.Equals(
                process.Value.Name, name, StringComparison.OrdinalIgnoreCase))
            .Select(process => process.Key);

    /// <summary>
    /// The processes called <paramref name="name"/> whose parents are not – the ones a
    /// running program is made of.
    /// </summary>
    public IEnumerable<uint> RootsWithName(string name) =>
        this.WithName(name)
            .Where(processId =>
                !this.processes.TryGetValue(this.processes[processId].ParentId, out var parent) ||
                !string.Equals(parent.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The process and its ancestors, nearest first, stopping at the top or when a parent has
    /// already exited (its id is free to be reused, so walking on would be wrong anyway).
    /// </summary>
    public IEnumerable<uint> SelfAndAncestors(uint processId)
    {
        HashSet<uint> seen = [];

        var current = processId;

        // A cycle can only appear through pid reuse, and is bounded regardless.
        while (seen.Count < LongestAncestry &&
               seen.Add(current) &&
               this.processes.TryGetValue(current, out var process))
        {
            yield return current;

            // Parent id 0 marks the top of the tree.
            if (process.ParentId == 0)
            {
                yield break;
            }

            current = process.ParentId;
        }
    }
}

/// <summary>
/// Capturing the sound of one program only.
/// </summary>
public static class PerAppCapture
{
    /// <summary>
    /// Whether this Windows offers capturing one app's sound at all.
    /// </summary>
    public static bool IsOffered => Environment.OSVersion.Version >= FirstWindowsWithIt;

    /// <summary>
    /// Compared as major.minor.build: 10.0.22000 passes, 10.0.18363 does not.
    /// </summary>
    private static readonly System.Version FirstWindowsWithIt = new(10, 0, 19041);
}
