/*
 * Drives the loaded mod through its BoneMenu pages as a person would and checks what comes out:
 * the local player's nickname tag after frames of 1/60 s (or a given length) fed with silence,
 * loud or tone samples, along with element labels, the clipboard, console output and values saved
 * in UserData/MelonPreferences.cfg. The helpers Press, Element, Frames, Tag, Saved, Output, Load
 * and Unload come from ModHost and the ModTest base. The menu, the nickname setting, the clipboard
 * and the preferences file are static or on disk, so the last test restores the file and the timer
 * in a finally block.
 */
using System.Reflection;
using BoneLib.BoneMenu;
using HarmonyLib;
using LabFusion.Preferences.Client;
using LabFusion.Voice.Unity;
using MelonLoader;
using UnityEngine;
using Xunit;
using static AnimatedName.Tests.ModHost;

namespace AnimatedName.Tests;

/// <summary>
/// One test for each job the mod offers, worked through its menu as a person would.
/// </summary>
public class JobTests : ModTest
{
    /// <summary>
    /// U+00A0 no-break space; the scrolling test expects ten of them after the pasted text.
    /// </summary>
    private const string Blank = "\u00A0";

    /// <summary>
    /// Harmony gives null patch info for a method that has no patches, so the count is 0 then; the
    /// loaded mod is expected to hold exactly one postfix on SendToSources.
    /// </summary>
    private static int VoiceHooks() => Harmony.GetPatchInfo(typeof(UnityVoiceReceiver)
        .GetMethod("SendToSources", BindingFlags.NonPublic | BindingFlags.Static))?.Postfixes.Count ?? 0;

    [Fact]
    public void LoadingBuildsAndOpensThePageAndUnloadingWritesTheNicknameBack()
    {
        // Exactly one link on the root page must lead to the mod's page.
        var link = Assert.Single(Page.Root.Elements.OfType<PageLinkElement>(), e => e.Page == Mod.Page);
        Assert.Equal("Animated Name", link.ElementName);
        Assert.Same(Mod.Page, Menu.CurrentPage);
        Assert.True(File.Exists("UserData/MelonPreferences.cfg"));
        Assert.Equal(1, VoiceHooks());
        // One press moves the mode from None to Frame by frame, and one frame then shows the first
        // frame.
        Press("Animation Mode");
        Frames(1);
        Assert.Equal("Your", Tag);

        // Unloading writes the nickname back and removes the voice postfix; reloading adds one,
        // not two.
        Unload();
        Assert.Equal("Player", Tag);
        Assert.Equal(0, VoiceHooks());
        Load();
        Assert.Equal(1, VoiceHooks());
    }

    [Fact]
    public void EnabledRebuildsTheTagEachFrameAndOffWritesTheNicknameBack()
    {
        Press("Animation Mode");
        // Thirteen frames are about 0.217 s, which is past the 0.2 s timer (the value the last
        // test restores), so the second frame shows.
        Frames(13);
        Assert.Equal("Name", Tag);
        Assert.Equal("Preview\nName", Element<FunctionElement>("Preview").ElementName);

        // Switching off writes the nickname back at once, and frames leave it there.
        Press("Enabled");
        Assert.Equal("Player", Tag);
        Frames(30);
        Assert.Equal("Player", Tag);
        // One frame after switching back on, the test expects the first frame again.
        Press("Enabled");
        Frames(1);
        Assert.Equal("Your", Tag);
    }

    [Fact]
    public void AnimationModeCyclesRelabelsAndIsSaved()
    {
        var mode = Element<FunctionElement>("Animation Mode");
        // The mode cycles Frame by frame, Scrolling, None; the label gets the mode after a line
        // break, and each press is saved.
        foreach (var expected in new[] { "Frame by frame", "Scrolling", "None" })
        {
            mode.Press();
            Assert.Equal("Animation Mode\n" + expected, mode.ElementName);
            Assert.Equal(expected, Saved("Animation Mode", ""));
        }
    }

    [Fact]
    public void FramesAdvanceEveryTimerAtLeastATenthOfASecondCatchingUpAfterALongFrame()
    {
        Press("Animation Mode");
        // 11 frames (about 0.183 s) fall short of 0.2 s, and 13 pass it. The 0.45 s frame then
        // starts from the about 0.017 s already counted: 0.467 s holds two intervals of 0.2 s.
        Frames(11);
        Assert.Equal("Your", Tag);
        Frames(2);
        Assert.Equal("Name", Tag);
        // 0.45 s covers two intervals: Name moves two frames on, wrapping to Your.
        Frames(1, seconds: 0.45f);
        Assert.Equal("Your", Tag);
        // What is left over (about 0.067 s) counts towards the next interval.
        Frames(9);
        Assert.Equal("Name", Tag);

        // Timer (s) goes no lower than 0.1 in the menu, and no lower in force either.
        Mod.animationTimer.Value = 0f;
        // At 0.1 s, the leftover 0.017 s plus six frames (0.1 s) gives one step, Name to Here. A
        // timer of 0 would step every frame and end on Name.
        Frames(6);
        Assert.Equal("Here", Tag);
    }

    [Fact]
    public void FramesAreCountedPastedOneByOneAndReplacedFromTheClipboard()
    {
        // The list grows to five frames, and the two new ones hold Name.
        Element<IntElement>("Elements (CB)").Set(5);
        Assert.Equal(new[] { "Your", "Name", "Here", "Name", "Name" }, Mod.animationElements.Value);
        // Pasting into frame 1 turns CRLF into a plain line break and saves the list at once.
        GUIUtility.systemCopyBuffer = "Hi\r\nyou";
        Press("1: ");
        Assert.Equal("1: Hi\nyou", Element<FunctionElement>("1: ").ElementName);
        Assert.Equal(new[] { "Your", "Hi\nyou", "Here", "Name", "Name" }, Saved("Animated Name Elements", new string[0]));

        GUIUtility.systemCopyBuffer = "A\nB";
        // Paste (CB) asks first: the list is unchanged until the dialog is confirmed, and then
        // each clipboard line becomes one frame.
        Press("Paste (CB)");
        Assert.Equal(new[] { "Your", "Hi\nyou", "Here", "Name", "Name" }, Mod.animationElements.Value);
        Menu.AnswerDialog(true);
        Assert.Equal(new[] { "A", "B" }, Mod.animationElements.Value);
        Assert.Equal("1: B", Element<FunctionElement>("1: ").ElementName);
    }

    [Fact]
    public void MicReactiveModePicksTheFrameByTheSmoothedVoiceLevel()
    {
        Press("Animation Mode");
        Element<BoolElement>("Mic Reactive Mode").Set(true);
        // After 30 silent frames the level is at the bottom, so the first frame shows; 30 loud
        // frames reach the last one.
        Frames(30);
        Assert.Equal("Your", Tag);
        Frames(30, Loud);
        Assert.Equal("Here", Tag);
        // Smoothing 0.5 halves the level in one silent frame: the middle of the window's range.
        Frames(1);
        Assert.Equal("Name", Tag);
        // Thirty more silent frames bring the level back down to the first frame.
        Frames(30);
        Assert.Equal("Your", Tag);
    }

    [Fact]
    public void ScrollingModeScrollsThePastedTextAndFallsBackToTheNickname()
    {
        GUIUtility.systemCopyBuffer = "Hello";
        Press("Paste Text (CB)", "Scrolling Text");
        Press("Animation Mode");
        // A second press reaches Scrolling.
        Press("Animation Mode");
        Frames(1);
        Assert.Equal("Hello" + string.Concat(Enumerable.Repeat(Blank, 10)), Tag);
        Assert.Equal("Preview\n" + Tag, Element<FunctionElement>("Preview", "Scrolling Text").ElementName);
        // Five characters a second: one column every twelve frames.
        Frames(12);
        Assert.StartsWith("ello" + Blank, Tag);

        // With no text left, the nickname shows.
        Press("Clear Text", "Scrolling Text");
        Frames(1);
        Assert.Equal("Player", Tag);
    }

    [Fact]
    public void VolumeWaveformDrawsTheNewestLevelAtTheEnd()
    {
        Element<BoolElement>("Enabled", "Waveform").Set(true);
        // With smoothing 0, one loud frame draws a full bar in the last of ten columns after the
        // name.
        Element<FloatElement>("Waveform Smoothing", "Waveform").Set(0f);
        Frames(1, Loud);
        // Columns older than the recorded history stay blank.
        Assert.Equal("Player" + new string(' ', 9) + "|", Tag);
        // A silent frame moves the bar one column left and draws a space for its own level.
        Frames(1);
        Assert.Equal("Player" + new string(' ', 8) + "| ", Tag);
    }

    [Fact]
    public void PitchWaveformShowsTheVoiceAndFallsBackToBlanksAfterIt()
    {
        Element<BoolElement>("Enabled", "Waveform").Set(true);
        Element<EnumElement>("Waveform Type", "Waveform").Set(Mod.WaveformType.Pitch);
        Frames(30, Tone(240, 0.3f));
        Assert.Matches("^Player.*[-~•Il|]", Tag);
        Frames(60);
        // Sixty frames after the tone stops, all ten columns are blank.
        Assert.Equal("Player" + new string(' ', 10), Tag);
    }

    [Fact]
    public void GradientColoursTheGlyphsAndCustomColorsAreCheckedBeforeSaving()
    {
        Element<BoolElement>("Enabled", "Waveform").Set(true);
        Element<FloatElement>("Waveform Smoothing", "Waveform").Set(0f);
        Element<EnumElement>("Gradient", "Waveform").Set(WaveformGradient.Palette.Custom);
        GUIUtility.systemCopyBuffer = "#FF0000";
        // One colour is refused with a message, and the saved default of three colours stays.
        var refused = Output(() => Press("Paste Custom Colors (CB)", "Waveform"));
        Assert.Contains("Copy 2–16 RGB hex colors", refused);
        Assert.Equal("#FF3366 #8844FF #22CCFF", Saved("Waveform Custom Colors", ""));

        GUIUtility.systemCopyBuffer = "#102030 #102030";
        // Two equal colours are accepted, and each glyph is wrapped in a rich-text color tag.
        Press("Paste Custom Colors (CB)", "Waveform");
        Assert.Equal("#102030 #102030", Saved("Waveform Custom Colors", ""));
        Frames(1, Loud);
        Assert.EndsWith("<color=#102030>|</color>", Tag);
    }

    [Fact]
    public void TextChatShowsTypingThenTheMessageForItsDuration()
    {
        var message = Element<StringElement>("Message");
        message.Value = "he";
        // Chat sees the edit in the frame after the tag is written, so it shows a frame later.
        Frames(2);
        Assert.Equal("typing.\nPlayer", Tag);
        // Twenty-four frames after the edit, a second dot shows.
        Frames(22);
        Assert.Equal("typing..\nPlayer", Tag);
        // Erasing the field stops the indicator.
        message.Value = "";
        Frames(2);
        Assert.Equal("Player", Tag);

        // Set submits the text, unlike typing, and the message shows quoted above the nickname.
        Assert.Contains("Message sent.", Output(() => message.Set("hello")));
        Frames(1);
        Assert.Equal("\"hello\"\nPlayer", Tag);
        // Typing hides the shown message, and erasing the field brings it back.
        message.Value = "x";
        Frames(2);
        Assert.Equal("typing.\nPlayer", Tag);
        message.Value = "";
        Frames(2);
        Assert.Equal("\"hello\"\nPlayer", Tag);
        // Five seconds plus 0.1 s for each of the five characters.
        Frames(321);
        Assert.Equal("\"hello\"\nPlayer", Tag);
        // Counted from Set, 326 frames (about 5.43 s) are under 5.5 s and 336 frames (5.6 s) are
        // past it.
        Assert.Contains("Message ended.", Output(() => Frames(10)));
        Assert.Equal("Player", Tag);
        // A message of only spaces shows nothing.
        message.Set("  ");
        Frames(1);
        Assert.Equal("Player", Tag);
    }

    [Fact]
    public void TextChatStaysOffAfterARestart()
    {
        Press("Enabled", "Text Chat");
        // Switching off is saved, so after the restart typing shows nothing.
        Assert.False(Saved("Text Chat Enabled", true));
        Unload();
        Load();
        Assert.False(Element<BoolElement>("Enabled", "Text Chat").Value);
        Element<StringElement>("Message").Value = "hi";
        Frames(1);
        Assert.Equal("Player", Tag);
    }

    [Fact]
    public void NameGeneratorCopiesRainbowFramesThatPasteAnimates()
    {
        var name = Element<StringElement>("Name", "Name Generator (CB)");
        name.Set("ab");
        // Red and cyan are hues 0 and 1/2. Each copied line is one frame, with the colours swapped
        // between the two letters.
        var copied = Output(() => Press("<color=#FF0000>S", "Name Generator (CB)"));
        Assert.Contains("Copied to clipboard!", copied);
        Assert.Equal("<color=#FF0000>a</color><color=#00FFFF>b</color>\n<color=#00FFFF>a</color><color=#FF0000>b</color>",
            GUIUtility.systemCopyBuffer);

        Press("Paste (CB)");
        Menu.AnswerDialog(true);
        Press("Animation Mode");
        Frames(1);
        Assert.Equal("<color=#FF0000>a</color><color=#00FFFF>b</color>", Tag);
    }

    [Fact]
    public void ANicknameChangeTurnsTheModOffAndWhileOffOnlyThePreviewFollows()
    {
        Press("Animation Mode");
        Frames(1);
        // A nickname change switches Enabled off and writes the new name into the tag.
        ClientSettings.Nickname.Value = "Neo";
        Assert.False(Element<BoolElement>("Enabled").Value);
        Assert.Equal("Neo", Tag);

        // While off, the tag keeps Neo and only the preview follows the nickname.
        ClientSettings.Nickname.Value = "Trinity";
        Frames(1);
        Assert.Equal("Neo", Tag);
        Assert.Equal("Preview\nTrinity", Element<FunctionElement>("Preview").ElementName);
    }

    [Fact]
    public void PreferencesSavedOnChangeHoldAfterARestartAndOlderEntriesPickTheNewDefaults()
    {
        Element<FloatElement>("Timer (s)").Set(0.5f);
        Unload();
        Load();
        Assert.Equal(0.5f, Element<FloatElement>("Timer (s)").Value);

        var saved = File.ReadAllText("UserData/MelonPreferences.cfg");
        Unload();
        // The file holds only older entry names; the test expects the values checked below after
        // loading it.
        File.WriteAllText("UserData/MelonPreferences.cfg",
            "[\"Animated Name\"]\n\"Animated Name Enabled\" = true\nDecay = 0.0\n\"Waveform Decay\" = true\n\"Waveform Type\" = \"Pitch\"\n");
        Load();
        try
        {
            Assert.Equal("Animation Mode\nFrame by frame", Element<FunctionElement>("Animation Mode").ElementName);
            Assert.Equal(0.1f, Element<FloatElement>("Name Range Window (s)").Value);
            Assert.True(Element<BoolElement>("Slow Pitch Release", "Waveform").Value);
            Assert.False(Element<BoolElement>("Adaptive Range", "Waveform").Value);
        }
        finally
        {
            // Restores the saved file and the 0.2 s timer so that later tests start from the same
            // preferences.
            Unload();
            File.WriteAllText("UserData/MelonPreferences.cfg", saved);
            Load();
            Element<FloatElement>("Timer (s)").Set(0.2f);
        }
    }
}
