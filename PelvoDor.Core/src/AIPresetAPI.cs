namespace PelvoDor.Core;

/// <summary>The API a preset's server speaks.</summary>
public enum AIPresetAPI { OpenAICompatible, Anthropic }
