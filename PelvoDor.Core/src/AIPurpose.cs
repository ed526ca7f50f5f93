namespace PelvoDor.Core;

/// <summary>What an AI service is asked to do.</summary>
public enum AIPurpose { Transcription, Summary }
