/// <summary>
/// Builds the waveform text, one character per column, from microphone volume or from voice pitch
/// bands, depending on the waveform type setting. In volume mode each call smooths the current
/// level and shifts it into a history of MaxLength samples, with the newest sample at the end, then
/// draws the most recent columns. In pitch mode it maps VoicePitch band levels through
/// PitchWaveform. Both modes keep state between calls and share one LevelWindow, so Get is meant to
/// run once per displayed frame. Reset returns everything to the state of the first call.
/// </summary>
internal static class Waveform
{
    internal const int MaxLength = 30;
    private static float smoothedVolume;
    private static string previousPitch;
    private static readonly float[] samples = new float[MaxLength];
    private static int recordedSamples;
    private static float lastSampleTime = float.NaN;
    private static readonly AnimatedName.LevelWindow levelWindow = new AnimatedName.LevelWindow();
    private static readonly float[] adjustedBands = new float[MaxLength];

    public static string Get()
    {
        if (!Mod.waveformEnabled.Value)
            return "";
        var now = UnityEngine.Time.unscaledTime;
        var adaptive = Mod.waveformAdaptiveRange.Value;
        // The adaptive window is held between a quarter second and eight seconds, whatever the
        // setting says.
        var seconds = UnityEngine.Mathf.Clamp(Mod.waveformRangeWindow.Value, 0.25f, 8f);

        if (Mod.waveformType.Value == Mod.WaveformType.Pitch)
            return GetPitch(now, adaptive, seconds);

        var volume = UnityEngine.Mathf.Clamp01(MicVolume.RawVolume);
        // Just after Reset there is no previous timestamp, so the frame delta is used as the
        // elapsed time.
        var deltaTime = float.IsNaN(lastSampleTime) ? UnityEngine.Time.unscaledDeltaTime : now - lastSampleTime;
        lastSampleTime = now;
        smoothedVolume = AnimatedName.WaveformSmoothing.Step(
            smoothedVolume, volume, Mod.waveformSmoothing.Value, deltaTime);
        Array.Copy(samples, 1, samples, 0, samples.Length - 1);
        samples[samples.Length - 1] = smoothedVolume;
        recordedSamples = Math.Min(recordedSamples + 1, samples.Length);

        float low;
        float high;
        if (!adaptive)
        {
            high = 1f;
            low = 0f;
        }
        else
        {
            (low, high) = levelWindow.Push(smoothedVolume, now, seconds);
        }
        // The floor avoids dividing by zero when the window holds one flat level. With low 0.1 and
        // high 0.5, a sample of 0.3 maps to 0.5 before the multiplier is applied.
        var range = Math.Max(0.005f, high - low);
        var multiplier = Mod.waveformMultiplier.Value;
        var totalLength = UnityEngine.Mathf.Clamp(Mod.waveformLength.Value, 1, samples.Length);
        var characters = new char[totalLength];
        for (var i = 0; i < totalLength; i++)
        {
            var sampleIndex = samples.Length - totalLength + i;
            // Columns older than the recorded history stay blank. With 10 columns and 3 recorded
            // samples, only the last 3 columns are drawn.
            if (sampleIndex < samples.Length - recordedSamples)
            {
                characters[i] = ' ';
                continue;
            }

            characters[i] = AnimatedName.WaveCharacters.FromLevel((samples[sampleIndex] - low) / range * multiplier);
        }

        return new string(characters);
    }

    private static string GetPitch(float now, bool adaptive, float seconds)
    {
        var bandCount = AnimatedName.PitchWaveform.BandCount(Mod.waveformLength.Value);
        var bands = AnimatedName.VoicePitch.GetBands(
            bandCount, Mod.pitchSlowRelease.Value, Mod.waveformSmoothing.Value);
        if (adaptive)
        {
            var bandPeak = 0f;
            for (var i = 0; i < bandCount; i++)
                bandPeak = Math.Max(bandPeak, bands[i]);
            var (_, rollingPeak) = levelWindow.Push(bandPeak, now, seconds);
            // Only the rolling peak is used, and it is floored at 0.2 so that near-silence is not
            // stretched to full height.
            var range = Math.Max(0.2f, rollingPeak);
            for (var i = 0; i < bandCount; i++)
                adjustedBands[i] = bands[i] / range;
            bands = adjustedBands;
        }

        // The previous string is passed only while smoothing is on, which lets PitchWaveform keep
        // characters steady between frames.
        return previousPitch = AnimatedName.PitchWaveform.Get(
            bands, bandCount, Mod.waveformMultiplier.Value, Mod.waveformTaper.Value,
            Mod.waveformSmoothing.Value > 0f ? previousPitch : null);
    }

    public static void Reset()
    {
        Array.Clear(samples, 0, samples.Length);
        levelWindow.Clear();
        recordedSamples = 0;
        smoothedVolume = 0f;
        lastSampleTime = float.NaN;
        previousPitch = null;
    }
}
