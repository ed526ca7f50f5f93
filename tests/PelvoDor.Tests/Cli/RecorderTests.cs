/*
 * Runs the command-line helper's Program.Run in process against a real AgentSocketServer listening
 * on a socket in the temporary folder. The server routes each request to AgentCommands over the
 * library, with a stub recorder in place of the app's. The constructor seeds two recordings and a
 * transcript and enables the agent with control left off. Each test then checks the exit code, the
 * JSON or text on standard output, standard error, or the commands' activity log. Dispose stops
 * the server before the base fixture's cleanup.
 */
using System.Text.Json;
using PelvoDor.Cli;
using PelvoDor.Core;
using PelvoDor.Tests.Core.Library;

namespace PelvoDor.Tests.Cli;

// The helper's own entry against the app's side: AgentSocketServer, AgentCommands and AgentLibrary
// over the library in a temporary folder. Only the WPF recorder is stood in for.
public sealed class RecorderTests : LibraryFixture
{
    /// <summary>
    /// The tests keep this object so they can change permissions after the server is running.
    /// UpdateNeedsTheControlPermission shows that a change takes effect on the next request.
    /// </summary>
    readonly AgentSettings permissions;
    readonly AgentCommands commands;
    readonly AgentSocketServer server;
    // The socket's folder does not exist yet: the server makes it, as under $XDG_RUNTIME_DIR.
    string Socket => PathOf("run/pelvodor/agent.sock");

    public RecorderTests()
    {
        var library = Open();
        // This is the first recording saved, and the tests address it as id 1.
        var call = Database.SaveRecording(new Recording { FileName = "call.opus", Format = "opus", SourceLabel = "Zoom", Title = "Budget call", StartedAt = DateTimeOffset.Parse("2026-09-21T10:00:00Z") });
        Database.SaveRecording(new Recording { FileName = "other.opus", Format = "opus", SourceLabel = "Meet", StartedAt = DateTimeOffset.Parse("2026-09-22T10:00:00Z") });
        // Two segments on the first call: the other side from 0 to 2 s, then the microphone side
        // from 2 to 4 s.
        Transcribe(call, (TranscriptChannel.Them, null, 0, 2, "The budget is approved."), (TranscriptChannel.Me, null, 2, 4, "Then we start Monday."));
        // CanControlRecording keeps its default here, and the status test reads it as false.
        permissions = new AgentSettings(Settings) { IsEnabled = true };
        commands = new AgentCommands(new Recorder(), new AgentLibrary(library), permissions);
        server = new AgentSocketServer(Socket, commands.RespondAsync);
        // The server starts in the constructor, so every test finds a socket that is already
        // listening.
        server.Start();
    }

    public override void Dispose()
    {
        server.Stop();
        base.Dispose();
    }

    /// <summary>
    /// Output and errors go to StringWriters, and input acts as standard input. The mcp test sends
    /// its whole session through that input.
    /// </summary>
    static (int Code, string Output, string Error) RunAt(string socket, string input, params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var code = Program.Run(args, socket, new StringReader(input), output, error);
        return (code, output.ToString(), error.ToString());
    }

    (int Code, string Output, string Error) Run(params string[] args) => RunAt(Socket, "", args);

    [Fact]
    public void StatusReportsTheRecorderAndIsLogged()
    {
        var (code, output, _) = Run("status");

        Assert.Equal(0, code);
        var status = JsonDocument.Parse(output).RootElement;
        Assert.False(status.GetProperty("recording").GetBoolean());
        Assert.False(status.GetProperty("permissions").GetProperty("control_recording").GetBoolean());
        // The plain command line is logged as client "cli", and the status command is recorded as
        // get_status.
        Assert.Equal(("cli", "get_status"), (commands.Activity[0].Client, commands.Activity[0].Command));
    }

    /// <summary>
    /// The expected fragments show that output is indented JSON with a space before each colon. The
    /// lowercase label matches exactly one stored recording, so the label filter ignores case.
    /// </summary>
    [Theory]
    [InlineData("list_recordings", """{"source_label":"zoom"}""", "\"total\" : 1")]
    [InlineData("get_recording", """{"id":1}""", "The budget is approved.")]
    [InlineData("search_transcripts", """{"query":"budget"}""", "\"recording_id\" : 1")]
    [InlineData("export_transcript", """{"id":1,"format":"text"}""", "Then we start Monday.")]
    public void ReadsTheArchive(string tool, string arguments, string expected)
    {
        // The first argument names the tool, and the second carries its arguments as JSON.
        var (code, output, _) = Run(tool, arguments);

        Assert.Equal(0, code);
        Assert.Contains(expected, output);
    }

    [Fact]
    public void UpdateNeedsTheControlPermission()
    {
        var refused = Run("update_recording", """{"id":1,"title":"Renamed"}""");
        // A refused command exits with 1 and writes its reason to standard error.
        Assert.Equal(1, refused.Code);
        Assert.StartsWith("Controlling recording is not allowed.", refused.Error);

        // Only the shared settings object changes, and the running server honours it without a
        // restart.
        permissions.CanControlRecording = true;
        Assert.Equal(0, Run("update_recording", """{"id":1,"title":"Renamed"}""").Code);
        Assert.Equal("Renamed", Database.Recording(1)!.Title);
    }

    [Fact]
    public void ServesOneMcpSession()
    {
        // The notification has no id and should get no reply. stop_recording is refused because
        // control is off. delete_everything is not a known tool, and resources/list is not a
        // handled method.
        string[] session =
        [
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26","clientInfo":{"name":"claude-code"}}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"get_recording","arguments":{"id":1}}}""",
            """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"stop_recording"}}""",
            """{"jsonrpc":"2.0","id":5,"method":"tools/call","params":{"name":"delete_everything"}}""",
            """{"jsonrpc":"2.0","id":6,"method":"resources/list"}""",
        ];

        // The session lines are joined with newlines and read as standard input. Replies come back
        // one JSON object per line.
        var (code, output, _) = RunAt(Socket, string.Join("\n", session), "mcp");

        Assert.Equal(0, code);
        var replies = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        // There are six replies for ids 1 to 6, so the notification was answered with nothing.
        Assert.Equal([1, 2, 3, 4, 5, 6], replies.Select(reply => reply.GetProperty("id").GetInt32()));
        Assert.Equal("2025-03-26", replies[0].GetProperty("result").GetProperty("protocolVersion").GetString());
        var tools = replies[1].GetProperty("result").GetProperty("tools").EnumerateArray().ToList();
        Assert.Contains(tools, tool => tool.GetProperty("name").GetString() == "search_transcripts");
        // the command line lists the same tools, each with its description
        var listed = Run("tools").Output;
        // Each tool appears as its name, then a newline, four spaces, its description and the
        // platform's line ending.
        Assert.All(tools, tool => Assert.Contains(tool.GetProperty("name").GetString() + "\n    " + tool.GetProperty("description").GetString() + Environment.NewLine, listed));
        var call = replies[2].GetProperty("result");
        Assert.False(call.GetProperty("isError").GetBoolean());
        Assert.Contains("The budget is approved.", call.GetProperty("content")[0].GetProperty("text").GetString());
        // The refused stop_recording still returns a result, flagged isError, rather than a
        // JSON-RPC error.
        Assert.True(replies[3].GetProperty("result").GetProperty("isError").GetBoolean());
        // An unknown tool name in tools/call gives the JSON-RPC invalid params code. An unknown
        // method gives the method-not-found code.
        Assert.Equal(-32602, replies[4].GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal(-32601, replies[5].GetProperty("error").GetProperty("code").GetInt32());
        // The name given in the initialize request's clientInfo is logged as the client.
        Assert.Equal("claude-code", commands.Activity[0].Client);
    }

    [Fact]
    public void RefusesAnUnknownTool() => Assert.Equal(2, Run("delete_everything").Code);

    [Fact]
    public void SaysSoWhenNoAppIsListening()
    {
        // Nothing listens on this socket path.
        var (code, _, error) = RunAt(PathOf("nobody.sock"), "", "status");

        Assert.NotEqual(0, code);
        Assert.Equal(AgentSocketClient.NotAccepting, error.Trim());
    }

    /// <summary>
    /// A recorder that is never recording or busy, whose StartForAgent always returns false and
    /// whose StopAsync completes at once.
    /// </summary>
    sealed class Recorder : IAgentRecorder
    {
        public bool IsRecording => false;
        public bool IsBusy => false;
        public bool AutoRecord { get; set; }
        public string? AutoStatus => null;
        public string? Message => null;
        public string? LastFile => null;
        public TimeSpan Elapsed => TimeSpan.Zero;
        public float AppLevel => 0;
        public float MicLevel => 0;
        public Task<bool> StartForAgent(string client, string? source) => Task.FromResult(false);
        public Task StopAsync() => Task.CompletedTask;
    }
}
