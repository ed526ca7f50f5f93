using System.Diagnostics;
using System.Text;
using PelvoDor.Core;

namespace PelvoDor.Cli;

/// <summary>
/// The <c>recorder</c> helper: forwards a tool to the running app over <see cref="AgentSocket"/>,
/// from the command line or as an MCP server on stdin/stdout.
/// </summary>
public static class Program
{
    const string Usage = "Usage: recorder tools | status | mcp | <tool> [JSON object of arguments]";

    public static int Main(string[] args)
    {
        // MCP clients speak UTF-8 over pipes, whatever the console's code page.
        var utf8 = new UTF8Encoding(false);
        return args is ["mcp"]
            ? Run(args, AgentSocket.Name, new StreamReader(Console.OpenStandardInput(), utf8),
                new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true }, Console.Error)
            : Run(args, AgentSocket.Name, Console.In, Console.Out, Console.Error);
    }

    public static int Run(string[] args, string socket, TextReader input, TextWriter output, TextWriter error)
    {
        var app = new AgentSocketClient(socket, Launch);
        try
        {
            switch (args)
            {
                case ["tools"]:
                    foreach (var tool in Tools.All)
                        output.WriteLine(tool["name"] + "\n    " + tool["description"]);
                    return 0;
                case ["mcp"]:
                    Mcp(app, input, output);
                    return 0;
                case ["status"]:
                    output.WriteLine(AgentJson.Render(app.Send("get_status", new Dictionary<string, object?>(), "cli")));
                    return 0;
                case [var tool] when Tools.Has(tool):
                    output.WriteLine(AgentJson.Render(app.Send(tool, new Dictionary<string, object?>(), "cli")));
                    return 0;
                case [var tool, var json] when Tools.Has(tool) && AgentJson.Object(json) is { } arguments:
                    output.WriteLine(AgentJson.Render(app.Send(tool, AgentJson.Members(arguments), "cli")));
                    return 0;
                default:
                    error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (AppError failure)
        {
            error.WriteLine(failure.Message);
            return 1;
        }
    }

    /// <summary>Starts the app installed beside the helper, without a window.</summary>
    static void Launch()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "PelvoDor.exe");
        // Through the shell, so the app inherits none of the helper's handles (an MCP client's pipes).
        if (File.Exists(path))
            Process.Start(new ProcessStartInfo(path, AppLaunch.Hidden) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>JSON-RPC 2.0, one message a line; a message without an id is a notification and gets no reply.</summary>
    static void Mcp(AgentSocketClient app, TextReader input, TextWriter output)
    {
        var client = "mcp";
        while (input.ReadLine() is { } line)
        {
            if (line.Trim().Length == 0)
                continue;
            if (AgentJson.Object(line) is not { } message)
            {
                Reply(output, null, error: (-32700, "Parse error"));
                continue;
            }
            if (AgentJson.Member(message, "id") is not { } idElement)
                continue;
            var id = AgentJson.Value(idElement);
            var parameters = AgentJson.Member(message, "params") ?? default;
            switch (AgentJson.Text(message, "method"))
            {
                case "initialize":
                    if (AgentJson.Member(parameters, "clientInfo") is { } info && AgentJson.Text(info, "name") is { } name)
                        client = name;
                    Reply(output, id, new Dictionary<string, object?>
                    {
                        ["protocolVersion"] = AgentJson.Text(parameters, "protocolVersion") ?? "2025-06-18",
                        ["capabilities"] = new Dictionary<string, object?> { ["tools"] = new Dictionary<string, object?>() },
                        ["serverInfo"] = new Dictionary<string, object?> { ["name"] = "pelvodor", ["version"] = "1.0" },
                    });
                    break;
                case "ping":
                    Reply(output, id, new Dictionary<string, object?>());
                    break;
                case "tools/list":
                    Reply(output, id, new Dictionary<string, object?> { ["tools"] = Tools.All });
                    break;
                case "tools/call" when AgentJson.Text(parameters, "name") is { } tool && Tools.Has(tool):
                    string text;
                    var failed = false;
                    try
                    {
                        text = AgentJson.Render(app.Send(tool, AgentJson.Members(AgentJson.Member(parameters, "arguments")), client));
                    }
                    catch (AppError failure)
                    {
                        (text, failed) = (failure.Message, true);
                    }
                    Reply(output, id, new Dictionary<string, object?>
                    {
                        ["content"] = new List<object> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = text } },
                        ["isError"] = failed,
                    });
                    break;
                case "tools/call":
                    Reply(output, id, error: (-32602, "Unknown tool “" + AgentJson.Text(parameters, "name") + "”."));
                    break;
                default:
                    Reply(output, id, error: (-32601, "Method not found"));
                    break;
            }
        }
    }

    static void Reply(TextWriter output, object? id, object? result = null, (int code, string message)? error = null)
    {
        var reply = new Dictionary<string, object?> { ["jsonrpc"] = "2.0", ["id"] = id };
        if (error is { } failure)
            reply["error"] = new Dictionary<string, object?> { ["code"] = failure.code, ["message"] = failure.message };
        else
            reply["result"] = result;
        output.WriteLine(AgentJson.Compact(reply));
        output.Flush();
    }
}
