namespace PelvoDor.App;

using System.Collections.Generic;
using PelvoDor.Core;

/// <summary>How an agent or person can reach this library.</summary>
public sealed class AgentConnection : Observable
{
    AgentConnectionClient client;
    bool copied;

    /// <summary>The clients the user can pick between, in the order they are listed.</summary>
    public IReadOnlyList<AgentConnectionChoice> Clients { get; }

    /// <summary>The chosen client decides which command is shown.</summary>
    public AgentConnectionClient Client
    {
        get => client;
        // Command is computed from Client, so a change of client must also announce Command, or
        // the shown command would stay stale.
        set { if (Set(ref client, value)) Changed(nameof(Command)); }
    }

    /// <summary>True briefly after a copy, so the button can say so.</summary>
    public bool Copied
    {
        get => copied;
        // CopyLabel is computed from Copied, so it is announced only when Copied actually changes.
        set { if (Set(ref copied, value)) Changed(nameof(CopyLabel)); }
    }

    /// <summary>The button's label.</summary>
    public string CopyLabel => Copied ? L.T("Copied") : L.T("Copy");

    /// <summary>The command to reach the library from a separate agent session.</summary>
    public string Command => CommandFor(AgentAccess.HelperPath);

    /// <summary>The same command, for a chosen helper location.</summary>
    public string CommandFor(string helper) => Client.Command(helper);

    /// <summary>The connection card.</summary>
    public AgentConnection()
    {
        // Clients is a fixed copy taken once, in AllCases order.
        Clients = [.. AgentConnectionClientExtensions.AllCases.Select(client =>
            new AgentConnectionChoice(client, client.Title()))];
    }
}
