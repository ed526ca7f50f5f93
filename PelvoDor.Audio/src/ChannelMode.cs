/*
 * Enum of three choices, Both, Them and Me; default(ChannelMode) is Both.
 */
namespace PelvoDor.Audio;

public enum ChannelMode
{
    Both,
    Them,
    Me,
}
