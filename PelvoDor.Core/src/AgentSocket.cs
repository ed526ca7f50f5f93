using System.Security.Cryptography;

namespace PelvoDor.Core;

/// <summary>
/// Local named-pipe IPC between the running app (server) and the helper it launches
/// (client). The pipe name and the <c>--agent-helper</c> flag are interface consts baked
/// into agent configs outside this repo: never rename either.
/// </summary>
public static class AgentSocket
{
    /// <summary>The per-user pipe name. On Unix it is the socket path the .NET pipe implementation binds (under $XDG_RUNTIME_DIR or /tmp).</summary>
    public static string Name { get; } =
        UnixPath(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")) ??
        NameFor(Environment.UserDomainName, Environment.UserName);

    /// <summary>
    /// The Unix socket path for a session's runtime folder. .NET uses a rooted pipe name as the
    /// socket path itself instead of placing it in the temp folder, so only a rooted folder is used;
    /// otherwise the name falls back to one under <c>/tmp</c>.
    /// </summary>
    public static string? UnixPath(string? runtimeFolder) => !OperatingSystem.IsWindows() &&
        !string.IsNullOrEmpty(runtimeFolder) && Path.IsPathRooted(runtimeFolder)
        ? Path.Combine(runtimeFolder, "pelvodor", "agent.sock")
        : null;

    public static string NameFor(string domain, string user)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes((domain + @"\" + user).ToLowerInvariant());
        return "PelvoDor.agent." + Convert.ToHexStringLower(SHA256.HashData(bytes).AsSpan(0, 8));
    }

    /// <summary>Caps every read and write: a silent peer is cut off rather than parking its pipe slot forever.</summary>
    public static readonly TimeSpan IoTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// 1 MiB = 1,048,576 bytes. The server checks this before each 16 KiB read, so a request can
    /// reach 1,048,576 + 16,383 bytes.
    /// </summary>
    public const int RequestLimit = 1048576;

    /// <summary>
    /// At most this many accepted connections are read or answered at once. A connection
    /// stuck behind an unresponsive app — whose pipe buffer fills before its bytes are read —
    /// then holds one of these slots rather than one per MCP server that connects.
    /// </summary>
    public const int OpenSlots = 4;
}
