using System.Reflection;
using BoneLib.BoneMenu;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using Xunit;

// The mod keeps its state in statics, so the tests share one started mod and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnimatedName.Tests;

/// <summary>
/// Starts the mod once, as the loader does, from an empty UserData folder, and works it as the
/// host does: frames, the local player's tag and the menu.
/// </summary>
internal static class ModHost
{
    private static MelonMod mod;

    internal static MelonMod Start()
    {
        if (mod != null)
            return mod;
        var folder = Directory.CreateTempSubdirectory("animated-name-tests");
        Directory.SetCurrentDirectory(folder.FullName);
        Load();
        PlayerIDManager.LocalID = new PlayerID();
        return mod;
    }

    private static void Load()
    {
        var info = typeof(Core).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        mod = (MelonMod)Activator.CreateInstance(info.SystemType, nonPublic: true);
        mod.OnInitializeMelon();
    }

    /// <summary>
    /// Unloads the mod and loads it again from what it saved, as a restart of the game does.
    /// </summary>
    internal static void Restart()
    {
        mod.OnDeinitializeMelon();
        Load();
    }

    internal static void Frames(int count, float[] voice = null)
    {
        for (var i = 0; i < count; i++)
        {
            Time.unscaledDeltaTime = 1f / 60f;
            Time.unscaledTime += 1f / 60f;
            LabFusion.Voice.VoiceInfo.VoiceManager.GetReceiver().ReceiveFrame(voice ?? Array.Empty<float>());
            mod.OnUpdate();
        }
    }

    internal static string Tag => PlayerIDManager.LocalID.Metadata.Metadata.GetMetadata("Nickname");

    /// <summary>
    /// The element whose name starts with the given text, on the mod's page or a page linked
    /// from it by the given link names.
    /// </summary>
    internal static T Element<T>(string name, params string[] pages) where T : Element
    {
        var page = Mod.Page;
        foreach (var link in pages)
            page = page.Elements.OfType<PageLinkElement>().Single(e => e.ElementName == link).Page;
        return page.Elements.OfType<T>().First(e => e.ElementName.StartsWith(name, StringComparison.Ordinal));
    }

    internal static void Press(string name, params string[] pages) => Element<Element>(name, pages).Press();
}
