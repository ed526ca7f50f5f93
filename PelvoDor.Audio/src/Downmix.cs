/*
 * Enum of two downmix choices, Average and First; default is Average.
 */
namespace PelvoDor.Audio;

public enum Downmix
{
    Average,
    First,
}
