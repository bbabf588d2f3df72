/*
 * Adds a menu page where the user sets a name, by typing or pasting it, and picks a scroll
 * direction. A button then turns that name into rainbow animation frames. Each visible text
 * element is wrapped in a color tag, and hues are spread evenly around the color wheel. Each frame
 * shifts the hue assignment by one position, and the frames are passed to Mod.CopyFrames, whose
 * result goes to the clipboard. The name and direction are static fields that the menu callbacks
 * write and the generator reads.
 */
using System.Text;

namespace AnimatedName;

internal class NameGenerator
{
    private static string name = string.Empty;
    private static Direction direction = Direction.RightToLeft;

    private enum Direction
    {
        LeftToRight,
        RightToLeft
    }

    internal static void Initialize(BoneLib.BoneMenu.Page page)
    {
        var animatedNamePage = page.CreatePage("Name Generator (CB)", UnityEngine.Color.white, 0, true);
        // The variable is declared before it is assigned so that the callback lambda can refer to
        // its own element.
        BoneLib.BoneMenu.StringElement nameElement = null!;
        nameElement = animatedNamePage.CreateString("Name", UnityEngine.Color.white, string.Empty, x =>
        {
            name = x;
            nameElement.Value = x;
        });

        animatedNamePage.CreateFunction("Paste Name (CB)", UnityEngine.Color.white, () =>
        {
            if (AnimatedName.Utilities.Clipboard.ContainsText())
            {
                // Line endings are normalized so that later checks find multi-line names by
                // looking for "\n" alone.
                name = AnimatedName.Utilities.Clipboard.GetText().ReplaceLineEndings("\n");
                nameElement.Value = name;
            }
        });

        animatedNamePage.CreateEnum("Direction", UnityEngine.Color.white, direction, x => direction = (Direction)x);
        animatedNamePage.CreateFunction("<color=#FF0000>S<color=#FF5A00>c<color=#FFB400>r<color=#EFFF00>o<color=#95FF00>l<color=#3BFF00>l<color=#00FF1E>i<color=#00FF78>n<color=#00FFD2>g <color=#0077FF>R<color=#001DFF>a<color=#3C00FF>i<color=#9500FF>n<color=#F000FF>b<color=#FF00B3>o<color=#FF0059>w</color>",
                                        UnityEngine.Color.white, () =>
        {
            var frames = GenerateScrollingName();
            // An empty name yields no frames, so nothing is copied and no notification is shown.
            if (frames.Length == 0)
                return;
            AnimatedName.Utilities.Clipboard.SetText(global::Mod.CopyFrames(
                frames, name.ReplaceLineEndings("\n").Contains('\n')));
            AnimatedName.Utilities.Notifications.Notify(AnimatedName.Utilities.Notifications.Copied);
        });
    }

    private static string[] GenerateScrollingName()
    {
        // Splitting into text elements keeps emoji and combining marks whole, so each one gets a
        // single color.
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator((name ?? "").ReplaceLineEndings("\n"));

        var textElements = new List<string>();
        while (enumerator.MoveNext())
            textElements.Add(enumerator.GetTextElement());

        var length = textElements.Count(cell => cell != "\n");
        var rainbowCharPrefixes = new string[length];
        for (var i = 0; i < length; i++)
        {
            // Hues are spread evenly. With 4 visible elements they are 0, 0.25, 0.5 and 0.75.
            var color = UnityEngine.Color.HSVToRGB(i / (float)length, 1, 1);
            rainbowCharPrefixes[i] = $"<color=#{ToHtmlStringRGB(color)}>";
        }

        // The offset repeats after length frames, so that many frames form a full loop, capped at
        // 1000.
        var frames = new string[Math.Min(length, 1000)];
        for (var frameId = 0; frameId < frames.Length; frameId++)
        {
            StringBuilder textBuilder = new StringBuilder();
            var nonNewlineCharId = 0;
            // With a positive offset, element k in frame f gets color (k+f) mod length, so each
            // color moves one element to the left per frame.
            var rainbowOffset = direction == Direction.RightToLeft ? frameId : -frameId;
            foreach (var chr in textElements)
            {
                if (chr == "\n")
                {
                    // Newlines do not advance the color index, so the gradient continues across
                    // lines.
                    textBuilder.Append('\n');
                    continue;
                }

                var rainbowCharId = Mod(nonNewlineCharId + rainbowOffset, length);
                textBuilder.Append(rainbowCharPrefixes[rainbowCharId])
                           .Append(chr)
                           .Append("</color>");

                nonNewlineCharId++;
            }

            frames[frameId] = textBuilder.ToString();
        }

        return frames;
    }

    /// <summary>
    /// The result is never negative, unlike %: Mod(-1, 4) gives 3.
    /// </summary>
    private static int Mod(int num, int mod) => ((num % mod) + mod) % mod;

    /// <summary>
    /// Converts a <see cref="UnityEngine.Color"/> to a hex string that would be used in a BoneMenu element.
    /// </summary>
    public static string ToHtmlStringRGB(UnityEngine.Color color)
    {
        UnityEngine.Color32 color32 = new UnityEngine.Color32(
            (byte)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(color.r * 255f), 0, 255),
            (byte)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(color.g * 255f), 0, 255),
            (byte)UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(color.b * 255f), 0, 255),
            byte.MaxValue);

        // The result is six uppercase hex digits without '#'; the caller adds it.
        return $"{color32.r:X2}{color32.g:X2}{color32.b:X2}";
    }
}
