using System.Reflection;
using BoneLib.BoneMenu;
using LabFusion.Player;
using LabFusion.Preferences.Client;
using MelonLoader;
using UnityEngine;
using Xunit;

// The mod keeps its state in statics, so the tests share one started mod and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnimatedName.Tests;

/// <summary>
/// Starts the mod once, as the loader does, from an empty UserData folder, with the local player
/// joined, and works it as the host does: frames, the local player's tag and the menu.
/// </summary>
internal static class ModHost
{
    private static MelonMod mod;

    internal static void Start()
    {
        if (mod != null)
            return;
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("animated-name-tests").FullName);
        Load();
        PlayerIDManager.LocalID = new PlayerID();
    }

    internal static void Load()
    {
        var info = typeof(Core).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        mod = (MelonMod)Activator.CreateInstance(info.SystemType, nonPublic: true);
        mod.OnInitializeMelon();
    }

    internal static void Unload() => mod.OnDeinitializeMelon();

    /// <summary>
    /// Runs frames of the given length, handing the microphone the given samples each frame.
    /// </summary>
    internal static void Frames(int count, float[] voice = null, float seconds = 1f / 60f)
    {
        for (var i = 0; i < count; i++)
        {
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            LabFusion.Voice.VoiceInfo.VoiceManager.GetReceiver().ReceiveFrame(voice ?? Array.Empty<float>());
            mod.OnUpdate();
        }
    }

    /// <summary>
    /// A sine at 48 kHz, by default one frame (1/60 s) long; 240 Hz fits four whole cycles in a
    /// frame, so frames join up.
    /// </summary>
    internal static float[] Tone(float frequency, float amplitude, int count = 800) =>
        Enumerable.Range(0, count).Select(i => amplitude * MathF.Sin(2 * MathF.PI * frequency * i / 48000)).ToArray();

    /// <summary>
    /// One frame of full-scale level.
    /// </summary>
    internal static readonly float[] Loud = Enumerable.Repeat(1f, 800).ToArray();

    internal static string Tag => PlayerIDManager.LocalID.Metadata.Metadata.GetMetadata("Nickname");

    /// <summary>
    /// The first element of type T whose name starts with the given text, on the mod's page or
    /// on a page reached from it through the given links.
    /// </summary>
    internal static T Element<T>(string name, params string[] pages) where T : Element
    {
        var page = Mod.Page;
        foreach (var link in pages)
            page = page.Elements.OfType<PageLinkElement>().Single(e => e.ElementName == link).Page;
        return page.Elements.OfType<T>().First(e => e.ElementName.StartsWith(name, StringComparison.Ordinal));
    }

    internal static void Press(string name, params string[] pages) => Element<Element>(name, pages).Press();

    /// <summary>
    /// What the saved preferences file holds for an entry, as the next start reads it.
    /// </summary>
    internal static T Saved<T>(string entry, T fallback) =>
        MelonPreferences.CreateCategory("Animated Name").CreateEntry(entry, fallback).Value;

    internal static string Output(Action action)
    {
        var previous = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }
        return writer.ToString();
    }

    /// <summary>
    /// Puts the mod back as the tests find it: on, mode None, the default frames, no waveform,
    /// chat on with no message, no scrolling text, the nickname "Player" and an empty clipboard.
    /// </summary>
    internal static void Reset()
    {
        Menu.AnswerDialog(false);
        ClientSettings.Nickname.Value = "Player";
        if (!Mod.IsEnabled)
            Element<BoolElement>("Enabled").Set(true);
        Element<BoolElement>("Enabled", "Text Chat").Set(true);
        TextChat.Reset();
        Mod.animationMode.Value = "None";
        Mod.micModeEnabled.Value = false;
        Mod.animationTimer.Value = 0.2f;
        Mod.waveformEnabled.Value = false;
        Mod.waveformType.Value = Mod.WaveformType.Scrolling;
        Mod.waveformPosition.Value = Mod.WaveformPosition.Right;
        Mod.waveformSmoothing.Value = 0.25f;
        Mod.waveformLength.Value = 10;
        TextChat.wrapLength.Value = 15;
        Element<EnumElement>("Gradient", "Waveform").Set(WaveformGradient.Palette.Off);
        Press("Clear Text", "Scrolling Text");
        Mod.animationElements.Value = new[] { "Your", "Name", "Here" };
        // Rebuilds the page, relabelling every button from the values above.
        Element<IntElement>("Elements (CB)").Set(3);
        GUIUtility.systemCopyBuffer = "";
        Frames(1);
    }
}

/// <summary>
/// A test that works the shared mod and leaves it as it found it.
/// </summary>
public abstract class ModTest : IDisposable
{
    protected ModTest() => ModHost.Start();

    public void Dispose() => ModHost.Reset();
}
