/*
 * Delegate type that takes an interleaved float span and returns an int.
 */
namespace PelvoDor.Audio;

public delegate int StereoFrames(Span<float> interleaved);
