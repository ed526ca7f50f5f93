namespace PelvoDor.Core;

/// <summary>The AI service chosen in Settings; Lanvovex is the default.</summary>
public enum AIService { Lanvovex, Own, Off }
