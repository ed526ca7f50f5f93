/*
 * Enum naming the two stereo sides; default(StereoChannel) is Left, value 0.
 */
namespace PelvoDor.Audio;

public enum StereoChannel
{
    Left,
    Right,
}
