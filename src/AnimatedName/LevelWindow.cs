/*
 * Stores recent levels with their times and returns the lowest and highest level within the last
 * given seconds, the new level included.
 */
namespace AnimatedName;

internal sealed class LevelWindow
{
    private readonly Queue<(float time, float level)> samples = new Queue<(float, float)>();

    internal (float low, float high) Push(float level, float now, float seconds)
    {
        // Entries are queued in push order, so the oldest ones are at the front.
        while (samples.TryPeek(out var sample) && now - sample.time > seconds)
            samples.Dequeue();
        samples.Enqueue((now, level));

        var low = level;
        var high = level;
        foreach (var sample in samples)
        {
            low = Math.Min(low, sample.level);
            high = Math.Max(high, sample.level);
        }

        return (low, high);
    }

    internal void Clear()
    {
        samples.Clear();
    }
}
