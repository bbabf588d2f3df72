/*
 * Turns levels into glyphs, colours waveform strings with Unity rich-text colour tags blended
 * between palette stops, and smooths levels over time. Format skips the blank glyph from
 * WaveCharacters, and TryParse supplies the custom stops that GetStops returns for Palette.Custom.
 */
using System;

namespace AnimatedName;

internal static class WaveCharacters
{
    // Glyphs from silence to peak amplitude.
    internal const string Alphabet = " -~•Il|";

    internal static char FromLevel(float level)
    {
        if (!float.IsFinite(level))
            return Alphabet[0];
        // Only exactly 1 reaches the last glyph. Example: 0.5 × 6 = 3 gives '•'.
        var index = (int)Math.Floor(Math.Clamp(level, 0f, 1f) * (Alphabet.Length - 1));
        return Alphabet[index];
    }
}

internal static class WaveformGradient
{
    /// <summary>
    /// Off maps to an empty stop array, which Format treats as no colouring.
    /// </summary>
    internal enum Palette
    {
        Off,
        Rainbow,
        Ocean,
        Sunset,
        Custom
    }

    private static readonly int[] Rainbow =
        { 0xFF3030, 0xFFA000, 0xFFEC33, 0x32E85E, 0x28C9FF, 0x5143FF, 0xE43DFF };
    private static readonly int[] Ocean = { 0x1954DC, 0x20DCDB, 0xBEFAFF };
    private static readonly int[] Sunset = { 0x7137AD, 0xFF4885, 0xFF914D, 0xFFE99B };

    /// <summary>
    /// Returns the caller's custom array itself, not a copy.
    /// </summary>
    internal static int[] GetStops(Palette palette, int[] custom) => palette switch
    {
        Palette.Rainbow => Rainbow,
        Palette.Ocean => Ocean,
        Palette.Sunset => Sunset,
        Palette.Custom => custom,
        _ => Array.Empty<int>()
    };

    /// <summary>
    /// Accepts 2 to 16 tokens separated by whitespace, commas or semicolons, each six hex digits
    /// with an optional '#'. One bad token fails the whole parse and leaves colors empty.
    /// </summary>
    internal static bool TryParse(string text, out int[] colors)
    {
        var tokens = (text ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',', ';' },
            StringSplitOptions.RemoveEmptyEntries);
        colors = Array.Empty<int>();
        if (tokens.Length < 2 || tokens.Length > 16)
            return false;
        var parsed = new int[tokens.Length];
        for (var i = 0; i < tokens.Length; i++)
        {
            var hex = tokens[i].StartsWith('#') ? tokens[i].Substring(1) : tokens[i];
            if (hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.AllowHexSpecifier,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed[i]))
                return false;
        }
        colors = parsed;
        return true;
    }

    // Phase is measured within the complete displayed waveform, so a slice
    // keeps its colours continuous with the whole.
    internal static string Format(string waveform, int start, int count, int[] colors, double phase)
    {
        // With no stops, the slice is returned unchanged.
        if (colors.Length == 0 || count == 0)
            return waveform.Substring(start, count);
        // Each coloured glyph takes 24 characters: 15 for the opening tag, 1 for the glyph and 8
        // for the closing tag.
        var result = new System.Text.StringBuilder(count * 24);
        for (var index = start; index < start + count; index++)
        {
            if (waveform[index] == WaveCharacters.Alphabet[0])
            {
                result.Append(WaveCharacters.Alphabet[0]);
                continue;
            }

            // Position is phase plus the glyph's fraction of the full string, wrapped to one cycle
            // and scaled by the stop count. Example: 3 stops, phase 0.2, index 10 of 40 gives
            // (0.2+0.25) × 3 = 1.35, which blends stop 1 toward stop 2 by 0.35.
            var position = (phase + (double)index / waveform.Length) % 1d * colors.Length;
            var lower = (int)position;
            var first = colors[lower];
            // The modulo blends the last stop back into the first, so the gradient loops.
            var second = colors[(lower + 1) % colors.Length];
            var blend = position - lower;
            var color = 0;
            // Shifts 0, 8 and 16 interpolate the blue, green and red bytes separately, with
            // rounding.
            for (var shift = 0; shift <= 16; shift += 8)
            {
                var a = (first >> shift) & 0xFF;
                var b = (second >> shift) & 0xFF;
                color |= (int)Math.Round(a + (b - a) * blend) << shift;
            }
            result.Append("<color=#").Append(color.ToString("X6")).Append('>')
                .Append(waveform[index]).Append("</color>");
        }
        return result.ToString();
    }
}

// Frame-rate-independent exponential smoothing and optional slow release.
internal static class WaveformSmoothing
{
    /// <summary>
    /// The time constant is 0.5 × amount seconds; amount 0 returns target at once. Slow release
    /// keeps falls to at least 0.3 s. Example: amount 0.2 over 0.016 s gives rate 1−e^−0.16 ≈
    /// 0.148.
    /// </summary>
    internal static float Step(float current, float target, float amount, float seconds,
        bool slowRelease = false)
    {
        amount = float.IsFinite(amount) ? Math.Clamp(amount, 0f, 1f) : 0f;
        var timeConstant = 0.5f * amount;
        if (slowRelease && target < current)
            timeConstant = Math.Max(timeConstant, 0.3f);
        if (timeConstant <= 0f)
            return target;
        var rate = 1f - (float)Math.Exp(-Math.Max(0f, seconds) / timeConstant);
        return current + (target - current) * rate;
    }
}
