namespace PelvoDor.Capture;

/// <summary>Seconds of speech heard in a recording on each side: the user's microphone and the other side.</summary>
public sealed record SpeechSeconds(double Me, double Them);
