/*
 * Stand-in for the UnityEngine types the mod uses: the game engine can't be had here. Time is set
 * by the host stand-in each frame, and GUIUtility's copy buffer is an in-memory clipboard.
 */
namespace UnityEngine;

public class Object
{
}

public class AudioClip : Object
{
    internal AudioClip(int frequency) => this.frequency = frequency;

    public int frequency { get; }
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color cyan => new Color(0f, 1f, 1f);
    public static Color white => new Color(1f, 1f, 1f);

    /// <summary>
    /// Hue, saturation and value in 0..1 to RGB: the hue picks one of six sectors of the colour
    /// wheel, e.g. 0 is red, 1/3 green and 2/3 blue.
    /// </summary>
    public static Color HSVToRGB(float H, float S, float V)
    {
        var h = (H - MathF.Floor(H)) * 6f;
        var sector = (int)h % 6;
        var f = h - MathF.Floor(h);
        var p = V * (1f - S);
        var q = V * (1f - S * f);
        var t = V * (1f - S * (1f - f));
        return sector switch
        {
            0 => new Color(V, t, p),
            1 => new Color(q, V, p),
            2 => new Color(p, V, t),
            3 => new Color(p, q, V),
            4 => new Color(t, p, V),
            _ => new Color(V, p, q)
        };
    }
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}

public static class Mathf
{
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
    public static int RoundToInt(float f) => (int)MathF.Round(f);
}

public static class Time
{
    public static float unscaledDeltaTime { get; set; }
    public static float unscaledTime { get; set; }
}

public static class GUIUtility
{
    public static string systemCopyBuffer { get; set; } = "";
}
