namespace PelvoDor.Core;

/// <summary>The shell a command line is written for.</summary>
public enum CommandShell { PowerShell, Posix }
