namespace PelvoDor.Core;

/// <summary>
/// Who answers a transcription or summary: Lanvovex (the default), the user's own server
/// (stored as "custom"), or a provider with a behaviour of its own.
/// </summary>
public enum AIProvider { Lanvovex, Custom, Business, Gemini, LanvovexTrial }
