/*
 * Converts band levels into a string with one waveform character per column. Each level is scaled
 * by a clamped multiplier and, optionally, by a taper that is highest in the middle. When the
 * previous string has the same length, a character changes only once its level has clearly crossed
 * the next step, which stops flicker at step boundaries.
 */
namespace AnimatedName;

/// <summary>
/// Maps spectral frequency bands to waveform characters.
/// </summary>
internal static class PitchWaveform
{
    internal static int BandCount(int totalLength) => Math.Clamp(totalLength, 1, Waveform.MaxLength);

    internal static float Taper(int column, int length)
    {
        // With 5 columns the taper gives 0.2 at both ends and 1.0 in the center.
        return length <= 1 ? 1 : 0.2f + 0.8f * (float)Math.Sin(Math.PI * column / (length - 1));
    }

    internal static string Get(float[] bands, int totalLength, float multiplier,
        bool taper = true, string previous = null)
    {
        totalLength = BandCount(totalLength);
        // A NaN or infinite multiplier becomes 0, which draws flat columns.
        multiplier = float.IsFinite(multiplier) ? Math.Clamp(multiplier, 0f, 5f) : 0f;

        var characters = new char[totalLength];
        for (var column = 0; column < characters.Length; column++)
        {
            var level = bands != null && column < bands.Length ? bands[column] : 0f;
            level *= multiplier * (taper ? Taper(column, characters.Length) : 1f);
            var character = WaveCharacters.FromLevel(level);

            if (previous?.Length == characters.Length && character != previous[column])
            {
                var last = WaveCharacters.Alphabet.IndexOf(previous[column]);
                var current = WaveCharacters.Alphabet.IndexOf(character);
                var steps = WaveCharacters.Alphabet.Length - 1f;
                // A step up needs the level to pass the next boundary by 0.025, and a step down
                // needs it to fall 0.025 below the current one; otherwise the old character is
                // kept.
                if ((current > last && level < Math.Min(1, (last + 1) / steps + 0.025f)) ||
                    (current < last && level > last / steps - 0.025f))
                {
                    character = previous[column];
                }
            }

            characters[column] = character;
        }

        return new string(characters);
    }
}
