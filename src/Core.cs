/*
 * Registers the mod with MelonLoader. On load it creates the preferences category, starts voice
 * pitch tracking, initialises Mod and then saves the preferences, and it shuts these down in
 * reverse order on unload. Each frame it raises a static Update event. MicVolume turns the live
 * receiver amplitude into a smoothed level in Current, scaled to 0..1 against the recent minimum
 * and maximum.
 */
using BoneLib;
using MelonLoader;
using System;
using System.Diagnostics;
using UnityEngine;

[assembly: MelonInfo(typeof(Core), AnimatedName.BuildInfo.Name, AnimatedName.BuildInfo.Version, AnimatedName.BuildInfo.Author, AnimatedName.BuildInfo.DownloadLink)]

public class Core : MelonMod
{
    /// <summary>
    /// Set in the constructor so the static log helpers can reach LoggerInstance; calling them
    /// before construction would dereference null.
    /// </summary>
    internal static Core Instance;

    internal static MelonPreferences_Category PrefsCategory { get; private set; }

    public static BoneLib.BoneMenu.Page RootPage { get; private set; }

    public static event Action Update;

    private Core()
    {
        Instance = this;
    }

    public override void OnInitializeMelon()
    {
        PrefsCategory = MelonPreferences.CreateCategory("Animated Name");

        AnimatedName.VoicePitch.Initialize();

        Mod.Initialize();

        SavePreferences();
    }

    public override void OnDeinitializeMelon()
    {
        Mod.Shutdown();
        AnimatedName.VoicePitch.Shutdown();
    }

    public override void OnUpdate() => Update.InvokeActionSafe();

    internal static void SavePreferences() => PrefsCategory.SaveToFile(false);

    public static void Log(object message) => Instance.LoggerInstance.Msg(message?.ToString() ?? "null");
    public static void Log(object message, ConsoleColor color) => Instance.LoggerInstance.Msg(color, message?.ToString() ?? "null");
    public static void Warn(object message) => Instance.LoggerInstance.Warning(message?.ToString() ?? "null");
    public static void Error(object message) => Instance.LoggerInstance.Error(message?.ToString() ?? "null");

    [Conditional("DEBUG")]
    internal static void DebugLog(object message) => Log(message);
    [Conditional("DEBUG")]
    internal static void DebugWarn(object message) => Warn(message);
    [Conditional("DEBUG")]
    internal static void DebugError(object message) => Error(message);
}

internal static class MicVolume
{
    private static readonly AnimatedName.LevelWindow levelWindow = new AnimatedName.LevelWindow();

    public static float Current = 0f;
    public static float RawVolume = 0f;

    private static float smoothed = 0f;

    internal static void Reset()
    {
        smoothed = RawVolume = Current = 0f;
        levelWindow.Clear();
    }

    public static void Update()
    {
        // Stays 0 when there is no voice manager or the receiver is not a UnityVoiceReceiver.
        float micVol = 0f;

        if (LabFusion.Voice.VoiceInfo.VoiceManager != null)
        {
            if (LabFusion.Voice.VoiceInfo.VoiceManager.GetReceiver() is LabFusion.Voice.Unity.UnityVoiceReceiver receiver)
                micVol = receiver.GetVoiceAmplitude();
        }

        RawVolume = micVol;

        AnimatedName.VoicePitch.Update();

        // Capping at 0.99 keeps alpha above 0, so the level always moves. Raising to deltaTime*60
        // keeps decay per second frame-rate independent: with 0.9, alpha is 0.1 at 60 fps and 0.19
        // at 30 fps.
        float clampedSmoothness = Mathf.Min(Mathf.Clamp01(Mod.smoothness.Value), 0.99f);
        float alpha = 1f - Mathf.Pow(clampedSmoothness, Time.unscaledDeltaTime * 60f);
        smoothed = Mathf.Lerp(smoothed, micVol, alpha);

        var (min, max) = levelWindow.Push(smoothed, Time.unscaledTime, Mathf.Clamp(Mod.nameRangeWindow.Value, 0.1f, 2f));
        // The 0.001 floor avoids dividing by zero on a flat window; with min 0.2, max 0.6 and
        // smoothed 0.4, Current is 0.5.
        Current = Mathf.Clamp01((smoothed - min) / Mathf.Max(0.001f, max - min));
    }
}
