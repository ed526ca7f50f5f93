namespace PelvoDor.Core;

/// <summary>An app that action items can be sent to.</summary>
public enum TaskApp { Reminders, Things, OmniFocus }
