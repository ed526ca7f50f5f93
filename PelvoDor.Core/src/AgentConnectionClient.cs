namespace PelvoDor.Core;

/// <summary>The agent a connection command is written for.</summary>
public enum AgentConnectionClient { Claude, Codex, Other, Cli }
