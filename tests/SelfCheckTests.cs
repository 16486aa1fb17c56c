using Xunit;

namespace POV.Tests;

/// <summary>The self-test's sound measures, on tones made here.</summary>
public class SelfCheckTests
{
    // The samples of a mono 16-bit WAV as floats, read past its 44-byte header.
    static float[] Samples(string wav)
    {
        var bytes = File.ReadAllBytes(wav);
        var samples = new float[(bytes.Length - 44) / 2];
        for (var i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(bytes, 44 + i * 2) / 32768f;
        return samples;
    }

    [Theory]
    [InlineData(1000, 10)]   // the 1 kHz tone lasts ten seconds, the others three
    [InlineData(440, 3)]
    public void A_tone_file_holds_its_pitch_at_a_quiet_level(double hz, int seconds)
    {
        var folder = Path.Combine(Path.GetTempPath(), "pov-tone-" + Guid.NewGuid().ToString("N"));
        try
        {
            var samples = Samples(SelfCheck.Tone(folder, hz));
            Assert.Equal(48000 * seconds, samples.Length);
            // 0.15 of full scale is 20 × log10(0.15) ≈ -16.5 dB.
            Assert.InRange(SelfCheck.Db(SelfCheck.Goertzel(samples, 48000, hz)), -17, -16);
            // A tone 220 Hz away is not heard in it.
            Assert.True(SelfCheck.Db(SelfCheck.Goertzel(samples, 48000, hz + 220)) < -60);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Loudness_tells_each_tone_of_a_mix_apart_at_8_kHz()
    {
        // Half a second at 8000 Hz: 440 Hz at half scale, 880 Hz at a hundredth.
        var mix = new float[4000];
        for (var i = 0; i < mix.Length; i++)
            mix[i] = (float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / 8000) + 0.01 * Math.Sin(2 * Math.PI * 880 * i / 8000));
        Assert.InRange(SelfCheck.Loudness(mix, 440), -6.5, -5.5);   // 20 × log10(0.5) ≈ -6 dB
        Assert.InRange(SelfCheck.Loudness(mix, 880), -41, -39);     // 20 × log10(0.01) = -40 dB
        Assert.True(SelfCheck.Loudness(mix, 1320) < -70);
        // Nothing at all is very quiet, not minus infinity.
        Assert.Equal(-200, SelfCheck.Loudness(new float[800], 440));
        Assert.Equal(-200, SelfCheck.Loudness([], 440));
    }
}
