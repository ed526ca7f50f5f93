namespace PelvoDor.Audio;

/// <summary>Tones for notification sounds.</summary>
public static class Tones
{
    private const double SampleRate = 48000;

    /// <summary>A plain sine tone, without fades.</summary>
    public static float[] Tone(double frequency, double amplitude, double seconds)
    {
        // Truncated to whole samples: 0.5 s gives 24000.
        float[] samples = new float[(int)(SampleRate * seconds)];

        for(int index = 0; index < samples.Length; index += 1)
            samples[index] = (float)(amplitude * Math.Sin((2 * Math.PI * frequency * index) / SampleRate));

        return samples;
    }

    /// <summary>A two-note chime: 880 Hz, joined 150 ms later by 1318.5 Hz, 0.9 s in all.</summary>
    public static float[] Chime()
    {
        // 150 ms at 48 kHz.
        int delay = 7200;
        // 0.9 s at 48 kHz.
        float[] samples = new float[43200];

        for(int index = 0; index < samples.Length; index += 1)
        {
            float first = Bell(880, index / SampleRate);
            float second = index < delay ? 0 : Bell(1318.5, (index - delay) / SampleRate);

            // Each voice peaks at 0.1, so the sum stays within ±0.2.
            samples[index] = first + second;
        }

        return samples;
    }

    /// <summary>One chime voice: a 5 ms attack and an exponential decay.</summary>
    private static float Bell(double frequency, double time)
    {
        // The attack ramps linearly over 240 samples; at 0.9 s, e^(−7 × 0.9) leaves under 0.2% of
        // the level.
        return (float)(Amplitude * Math.Min(time / 0.005, 1) * Math.Exp(-time * 7)
            * Math.Sin(2 * Math.PI * frequency * time));
    }

    /// <summary>Peak amplitude of a chime voice.</summary>
    private const double Amplitude = 0.1;
}
