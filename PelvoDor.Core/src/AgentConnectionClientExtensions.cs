/*
 * Builds each agent client's display title and the setup text that connects it to the helper.
 * Claude and Codex get a command that registers the helper as an MCP server run with "mcp". Other
 * clients get a JSON config, and the command line gets a status call. Helper paths are quoted to
 * suit the target shell.
 */
namespace PelvoDor.Core;

public static class AgentConnectionClientExtensions
{
    public static string Title(this AgentConnectionClient client) =>
        client switch
        {
            AgentConnectionClient.Claude => L.T("Claude Code"),
            AgentConnectionClient.Codex => L.T("Codex"),
            AgentConnectionClient.Other => L.T("Other MCP clients"),
            _ => L.T("Command line"),
        };

    /// <summary>
    /// For example, under PowerShell the helper C:\bin\pd.exe gives "C:\bin\pd.exe status", while
    /// C:\My Apps\pd.exe gives &amp; "C:\My Apps\pd.exe" status, because a space needs quoting.
    /// </summary>
    public static string Command(
        this AgentConnectionClient client,
        string helper,
        CommandShell shell = CommandShell.PowerShell) =>
            client switch
            {
                AgentConnectionClient.Claude =>
                    "claude mcp add pelvodor -- " + Quoted(helper, shell) + " mcp",
                AgentConnectionClient.Codex =>
                    "codex mcp add pelvodor -- " + Quoted(helper, shell) + " mcp",
                AgentConnectionClient.Other =>
                    "{\"mcpServers\": {\"pelvodor\": {\"command\": " + JsonText.Pretty(helper) + ", \"args\": [\"mcp\"]}}}",
                _ when NeedsNoQuotes(helper, shell) => helper + " status",
                _ => CallOperator(shell) + Quoted(helper, shell) + " status",
            };

    /// <summary>
    /// PowerShell needs the call operator to run a quoted string as a command rather than echo it.
    /// </summary>
    private static string CallOperator(CommandShell shell) => shell is CommandShell.PowerShell
        ? "& "
        : "";

    /// <summary>
    /// A POSIX path holding characters that expand inside double quotes is single-quoted instead,
    /// with each ' written as '\'' to close, escape and reopen the quote.
    /// </summary>
    private static string Quoted(string path, CommandShell shell) => shell is not CommandShell.PowerShell
        && path.Any(ExpandsInDoubleQuotes)
        ? "'" + path.Replace("'", "'\\''") + "'"
        : "\"" + path + "\"";

    // Characters that a POSIX shell treats specially inside double quotes.
    private static bool ExpandsInDoubleQuotes(char character) =>
        character is '!' or '"' or '$' or '\\' or '`';

    /// <summary>
    /// An empty path always gets quoted, and ':' and '\' pass unquoted only under PowerShell.
    /// </summary>
    private static bool NeedsNoQuotes(string path, CommandShell shell) => path.Length > 0 &&
        path.All(character => char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or '/' or '_'
            || shell is CommandShell.PowerShell && character is ':' or '\\');

    public static IReadOnlyList<AgentConnectionClient> AllCases { get; } =
        [AgentConnectionClient.Claude, AgentConnectionClient.Codex, AgentConnectionClient.Other, AgentConnectionClient.Cli];
}
