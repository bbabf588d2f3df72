/*
 * Turns a block of audio samples into a magnitude spectrum and then into a small set of smoothed,
 * log-spaced band levels for the pitch waveform. Update keeps the newest power-of-two run of
 * samples, removes their mean, applies a Hann window, and runs an in-place radix-2 FFT. It stores
 * the single-sided amplitudes. GetBands then reads those amplitudes together with the size and
 * rate recorded by the last Update, so the two are meant to be called in that order. Band levels
 * persist between calls so they can be smoothed over time.
 */
namespace AnimatedName;

/// <summary>
/// Fast Fourier transform analysis for the pitch waveform.
/// </summary>
internal sealed class PitchSpectrum
{
    internal const int MaxSamples = 4096;
    internal const double MinFrequency = 65;
    internal const double MaxFrequency = 4000;
    private const float ReferenceAmplitude = 0.04f;

    private readonly double[] real = new double[MaxSamples];
    private readonly double[] imaginary = new double[MaxSamples];
    private readonly float[] magnitudes = new float[MaxSamples / 2 + 1];
    private readonly float[] levels = new float[Waveform.MaxLength];
    private readonly float[] bandPower = new float[Waveform.MaxLength];
    private int size;
    private int rate;
    private int lastBandCount;
    private bool hasAudio;

    /// <summary>
    /// Clear also zeroes the smoothed levels, so bands drop at once. Silence keeps the levels, so
    /// they decay through smoothing.
    /// </summary>
    internal void Clear()
    {
        Array.Clear(magnitudes, 0, magnitudes.Length);
        Array.Clear(levels, 0, levels.Length);
        hasAudio = false;
    }

    internal void Silence()
    {
        Array.Clear(magnitudes, 0, magnitudes.Length);
        hasAudio = false;
    }

    internal bool Update(float[] samples, int count, int sampleRate, bool adaptiveRange = false)
    {
        // Missing data, a rate below 2000 or fewer than 128 samples reset all state.
        if (samples == null || sampleRate < 2000 || count < 128)
        {
            Clear();
            return false;
        }

        count = Math.Min(count, Math.Min(samples.Length, MaxSamples));
        if (count < 128)
        {
            Silence();
            return false;
        }

        // The largest power of two not above count is chosen: 1000 samples give a size of 512.
        size = 1;
        while (size * 2 <= count)
            size *= 2;
        rate = sampleRate;
        // The offset skips the oldest samples, so the newest ones are analyzed.
        var offset = count - size;

        var mean = 0.0;
        for (var i = 0; i < size; i++)
        {
            // One non-finite sample anywhere in the block discards the whole analysis.
            if (!float.IsFinite(samples[offset + i]))
            {
                Clear();
                return false;
            }

            mean += samples[offset + i];
        }

        mean /= size;
        var energy = 0.0;
        var windowGain = 0.0;
        for (var i = 0; i < size; i++)
        {
            var sample = samples[offset + i] - mean;
            energy += sample * sample;
            // A Hann window reduces spectral leakage. Size is at least 128 here, so size-1 is
            // never zero.
            var window = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (size - 1));
            real[i] = sample * window;
            imaginary[i] = 0;
            windowGain += window;
        }

        var threshold = adaptiveRange ? 1e-8 : 1e-6;
        // Energy divided by size is the mean square. Adaptive mode uses a lower threshold so that
        // quieter input is still analyzed.
        if (energy / size < threshold)
        {
            Silence();
            return false;
        }

        // Bit-reversal reordering for the iterative FFT: j is i with its bits reversed, stepped by
        // a reversed increment. For size 8, i=1 gives j=4.
        for (int i = 1, j = 0; i < size; i++)
        {
            var bit = size >> 1;
            for (; (j & bit) != 0; bit >>= 1)
                j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (real[i], real[j]) = (real[j], real[i]);
                (imaginary[i], imaginary[j]) = (imaginary[j], imaginary[i]);
            }
        }

        // Each stage merges pairs of half-length transforms. The twiddle factor is rotated by
        // complex multiplication instead of calling cos and sin for each butterfly.
        for (var length = 2; length <= size; length <<= 1)
        {
            var angle = -2 * Math.PI / length;
            var stepReal = Math.Cos(angle);
            var stepImaginary = Math.Sin(angle);
            for (var start = 0; start < size; start += length)
            {
                double localReal = 1;
                double localImaginary = 0;
                for (var i = 0; i < length / 2; i++)
                {
                    var even = start + i;
                    var odd = even + length / 2;
                    var oddReal = localReal * real[odd] - localImaginary * imaginary[odd];
                    var oddImaginary = localReal * imaginary[odd] + localImaginary * real[odd];
                    real[odd] = real[even] - oddReal;
                    imaginary[odd] = imaginary[even] - oddImaginary;
                    real[even] += oddReal;
                    imaginary[even] += oddImaginary;
                    var next = localReal * stepReal - localImaginary * stepImaginary;
                    localImaginary = localReal * stepImaginary + localImaginary * stepReal;
                    localReal = next;
                }
            }
        }

        // Bin 0, the mean, stays zero. Doubling gives a single-sided spectrum, and dividing by the
        // window gain makes a sine of amplitude A read about A at its bin.
        Array.Clear(magnitudes, 0, magnitudes.Length);
        for (var i = 1; i <= size / 2; i++)
            magnitudes[i] = (float)(2 * Math.Sqrt(real[i] * real[i] + imaginary[i] * imaginary[i]) / windowGain);
        hasAudio = true;
        return true;
    }

    internal float[] GetBands(int bandCount, float deltaTime, bool slowDecay, float smoothing = 0.25f)
    {
        bandCount = Math.Clamp(bandCount, 1, levels.Length);
        // When the band count changes, levels are reset so that old smoothing is not carried into
        // bands that now cover other frequencies.
        if (lastBandCount != bandCount)
            Array.Clear(levels, 0, levels.Length);
        lastBandCount = bandCount;

        Array.Clear(bandPower, 0, bandCount);
        // Using 0.48 of the rate keeps the analysis just below the Nyquist limit.
        var maximum = Math.Min(MaxFrequency, rate * 0.48);
        if (hasAudio && maximum > MinFrequency)
        {
            for (var i = 1; i <= size / 2; i++)
            {
                // At 48000 Hz with size 4096, bin i is about i times 11.7 Hz.
                var frequency = i * (double)rate / size;
                if (frequency < MinFrequency || frequency > maximum)
                    continue;

                // A bin's log position between the minimum and maximum frequency picks its band.
                // With 10 bands and a 4000 Hz top, 65 Hz goes to band 0, about 510 Hz to band 5,
                // and 4000 Hz is clamped to band 9.
                var band = Math.Min(bandCount - 1, (int)(Math.Log(frequency / MinFrequency) /
                    Math.Log(maximum / MinFrequency) * bandCount));
                bandPower[band] += magnitudes[i] * magnitudes[i];
            }
        }

        for (var i = 0; i < bandCount; i++)
        {
            // Two square roots compress the power into a display range, and values below 0.06 are
            // gated to zero.
            var normalized = MathF.Sqrt(MathF.Sqrt(bandPower[i] / 1.5f) / ReferenceAmplitude);
            if (normalized < 0.06f)
                normalized = 0;
            // Without audio the power is zero, so every band smooths down toward zero.
            levels[i] = WaveformSmoothing.Step(levels[i], normalized, smoothing, deltaTime, slowDecay);
        }

        // The returned array is reused on every call; only its first bandCount entries are
        // current.
        return levels;
    }
}
