/*
 * Checks that each Synth sound is a mono 44.1 kHz clip of the expected length, kept within -1..1
 * and ending near silence, and that Beep leaves an exact silent gap between its tones.
 */
using System;
using UnityEngine;
using Xunit;

namespace PoopMod.Tests;

public class SynthTests
{
    private static float[] Samples(AudioClip clip)
    {
        var data = new float[clip.samples];
        clip.GetData(data, 0);
        return data;
    }

    [Theory]
    [InlineData("Plop", 0.28f)]
    [InlineData("Clink", 0.5f)]
    [InlineData("Rupture", 1.1f)]
    [InlineData("Drip", 0.18f)]
    [InlineData("Zap", 0.24f)]
    [InlineData("Beep", 0.30f)]
    [InlineData("Fart", 0.8f)]
    [InlineData("Patch", 1.0f)]
    public void EachSoundIsAMonoClipWithinRangeThatFadesOut(string sound, float duration)
    {
        // Calls the static parameterless Synth method named by the test data, so each sound name
        // must match a method name.
        var clip = (AudioClip)typeof(Synth).GetMethod(sound)!.Invoke(null, null)!;
        var data = Samples(clip);
        // The clip length is the duration in samples, rounded up in float arithmetic as the builder does.
        Assert.Equal((1, 44100, (int)MathF.Ceiling(duration * 44100)), (clip.channels, clip.frequency, clip.samples));
        Assert.All(data, v => Assert.InRange(v, -1f, 1f));
        Assert.InRange(Math.Abs(data[^1]), 0f, 0.005f);
    }

    [Fact]
    public void BeepIsSilentBetweenItsTwoTones()
    {
        var data = Samples(Synth.Beep());
        Assert.Contains(data[..3000], v => v != 0f);
        // At 44100 Hz this gap covers about 70 to 129 ms, with 100 samples of margin on each side
        // of the tones.
        Assert.All(data[3100..5700], v => Assert.Equal(0f, v));
        Assert.Contains(data[5800..8800], v => v != 0f);
    }
}
