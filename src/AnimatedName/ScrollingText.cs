/*
 * Scrolls multi-line text through a fixed-width window, one Render call per frame. The text is
 * split into rows of text elements only when it changes, and a change restarts the scroll. Elapsed
 * time multiplied by speed moves a shared column offset that wraps within a cycle. Every row is
 * drawn through the same window. The rendered string is cached and rebuilt only when the offset,
 * width or cycle changes.
 */
using System.Text;

namespace AnimatedName;

internal sealed class ScrollingText
{
    internal const int MinLength = 5;
    internal const int MaxLength = 40;
    internal const float MinSpeed = 0.5f;
    internal const float MaxSpeed = 30;
    /// <summary>
    /// A non-breaking space is used so that padding and blank elements keep their width.
    /// </summary>
    private const string Space = "\u00A0";

    private string source = "";
    private string[][] rows = Array.Empty<string[]>();
    private int longestRow;
    private int offset;
    private double progress;
    private string frame;
    private (int offset, int length, int cycle) frameKey;

    internal void Restart()
    {
        offset = 0;
        progress = 0;
        frame = null;
    }

    internal string Render(string value, int length, float speed, int gap, bool moveRight, float elapsed)
    {
        if (value == null)
            value = "";
        if (source != value)
        {
            source = value;
            var lines = value.ReplaceLineEndings("\n").Split('\n');
            rows = new string[lines.Length][];
            longestRow = 0;
            for (var row = 0; row < lines.Length; row++)
            {
                var characters = new List<string>();
                var elements = System.Globalization.StringInfo.GetTextElementEnumerator(lines[row]);
                while (elements.MoveNext())
                {
                    var element = elements.GetTextElement();
                    // Whitespace elements become non-breaking spaces, so every column keeps a
                    // visible width.
                    characters.Add(string.IsNullOrWhiteSpace(element) ? Space : element);
                }

                rows[row] = characters.ToArray();
                longestRow = Math.Max(longestRow, characters.Count);
            }
            Restart();
        }

        if (value.Length == 0)
            return "";
        length = Math.Clamp(length, MinLength, MaxLength);
        gap = Math.Clamp(gap, 0, MaxLength);
        // The cycle is the wider of the window and the longest row, plus the gap. With width 10, a
        // longest row of 14 and a gap of 3, the cycle is 17, and positions 14 to 16 are blank.
        var cycle = Math.Max(length, longestRow) + gap;
        offset %= cycle;

        // The first render after a restart has no cached frame, so it shows offset 0 without
        // moving.
        if (frame != null && float.IsFinite(elapsed) && elapsed > 0)
        {
            speed = float.IsFinite(speed) ? Math.Clamp(speed, MinSpeed, MaxSpeed) : 5;
            // Fractional progress carries over. At speed 5 with 0.1 s frames, the offset moves one
            // column every second frame.
            progress += elapsed * speed;
            var whole = Math.Floor(progress);
            progress -= whole;
            var steps = (int)(whole % cycle);
            // Adding the cycle keeps the result non-negative when moving right.
            offset = (int)((offset + (moveRight ? -steps : steps) + (long)cycle) % cycle);
        }

        var key = (offset, length, cycle);
        if (frame != null && frameKey == key)
            return frame;

        var output = new StringBuilder();
        for (var row = 0; row < rows.Length; row++)
        {
            if (row > 0)
                output.Append('\n');
            var characters = rows[row];
            // An empty row adds nothing, but its newline is kept so later rows stay aligned.
            if (characters.Length == 0)
                continue;
            for (var column = 0; column < length; column++)
            {
                var sourceColumn = (offset + column) % cycle;
                output.Append(sourceColumn < characters.Length ? characters[sourceColumn] : Space);
            }
        }

        frameKey = key;
        return frame = output.ToString();
    }
}
