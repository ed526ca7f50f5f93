namespace PelvoDor.Audio;

/// <summary>
/// The layout of interleaved PCM as an audio endpoint delivers or takes it.
/// </summary>
public readonly record struct PcmFormat(int Channels, int SampleRate, bool IsFloat, int BitsPerSample);
