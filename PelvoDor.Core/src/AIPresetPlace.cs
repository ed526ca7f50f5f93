namespace PelvoDor.Core;

/// <summary>Where a preset's server runs.</summary>
public enum AIPresetPlace { ThisComputer, Cloud, Anywhere }
