/*
 * Two groups of tests. RuleTests builds the helper classes directly and checks what each call
 * returns, with no mod running. ModRuleTests inherits ModTest, so every test starts from the one
 * shared mod and leaves it reset. Those tests drive the mod through menu presses, the clipboard
 * and simulated frames, then read back the local player's tag, the saved frame list or the console
 * output.
 */
using AnimatedName.Utilities;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Xunit;
using static AnimatedName.Tests.ModHost;

namespace AnimatedName.Tests;

/// <summary>
/// The rules the jobs rest on, in the classes that hold them.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// A no-break space: the expected strings below use it wherever the scroller pads or shows a
    /// space.
    /// </summary>
    private const string B = "\u00A0";

    [Fact]
    public void ScrollingTextWrapsThroughTheGapInBothDirections()
    {
        // A scroller carries its position from one Render call to the next, so the order of these
        // calls matters.
        var scroller = new ScrollingText();
        // The first render after a restart stays at the start.
        Assert.Equal("abc" + B + B, scroller.Render("abc", 5, 1, 2, false, 1));
        // The second call with the same text moves one column: "abc" plus two pads loses its first
        // letter and gains a pad.
        Assert.Equal("bc" + B + B + B, scroller.Render("abc", 5, 1, 2, false, 1));
        // The cycle is the window of 5 plus the gap of 2: six more columns come back round.
        Assert.Equal("abc" + B + B, scroller.Render("abc", 5, 1, 2, false, 6));
        // With the fifth argument true, the expected text sits one column in, padded on both sides
        // to the window of 5.
        Assert.Equal(B + "abc" + B, scroller.Render("abc", 5, 1, 2, true, 1));
        // Lengths below the minimum are raised to 5 columns.
        Assert.Equal(B + "abc" + B, scroller.Render("abc", 1, 1, 2, true, 0));
    }

    [Fact]
    public void ScrollingTextScrollsEveryRowByTextElementsAndRestartsOnNewText()
    {
        var scroller = new ScrollingText();
        // This first render of new text stays at the start, so the next call is the first that
        // moves.
        scroller.Render("e\u0301 x\n\nyz", 5, 1, 0, false, 0);
        Assert.Equal(B + "x" + B + B + "e\u0301\n\nz" + B + B + B + "y", scroller.Render("e\u0301 x\n\nyz", 5, 1, 0, false, 1));
        // Different text restarts at the start, even though the step argument is 1.
        Assert.Equal("ab" + B + B + B, scroller.Render("ab", 5, 1, 0, false, 1));
        // Null text renders as an empty string.
        Assert.Equal("", scroller.Render(null, 5, 1, 0, false, 1));
    }

    [Fact]
    public void PitchSpectrumPutsASineInTheBandOfItsLogPosition()
    {
        var spectrum = new PitchSpectrum();
        // 4096 samples at 48 kHz are enough for Update to accept the block.
        Assert.True(spectrum.Update(Tone(1000, 0.5f, 4096), 4096, 48000));
        var bands = spectrum.GetBands(10, 1f, false, 0f).Take(10).ToArray();
        // The expected band comes from 1000 Hz's log position between 65 and 4000 Hz:
        // ln(15.38)/ln(61.54) ≈ 0.663, and times 10 bands that truncates to band 6.
        var expected = (int)(Math.Log(1000 / 65.0) / Math.Log(4000 / 65.0) * 10);
        Assert.Equal(expected, Array.IndexOf(bands, bands.Max()));
    }

    [Fact]
    public void PitchSpectrumRejectsShortSlowNonFiniteAndSilentInput()
    {
        var spectrum = new PitchSpectrum();
        // A block of 100 samples is rejected as too short.
        Assert.False(spectrum.Update(Tone(1000, 0.5f, 100), 100, 48000));
        // A sample rate of 1000 is rejected as too slow.
        Assert.False(spectrum.Update(Tone(1000, 0.5f, 4096), 4096, 1000));

        // Silence keeps the smoothed levels to decay; a non-finite sample drops them at once.
        Assert.True(spectrum.Update(Tone(1000, 0.5f, 4096), 4096, 48000));
        // Read once after a loud block, so that smoothed levels exist for the silent block to
        // keep.
        spectrum.GetBands(10, 1f, false, 0f);
        Assert.False(spectrum.Update(new float[4096], 4096, 48000));
        // After silence, with the second argument 0 and the last 1, some level is still above
        // zero, so silence did not clear them.
        Assert.Contains(spectrum.GetBands(10, 0f, false, 1f).Take(10), level => level > 0);
        var broken = Tone(1000, 0.5f, 4096);
        // A single NaN sample near the end is enough to reject the whole block and zero every
        // band.
        broken[4000] = float.NaN;
        Assert.False(spectrum.Update(broken, 4096, 48000));
        Assert.All(spectrum.GetBands(10, 0f, false, 1f), level => Assert.Equal(0f, level));
    }

    [Fact]
    public void PitchWaveformTapersTheEdgesAndHoldsACharacterNearAStepBoundary()
    {
        // The edge column is scaled to 0.2 while the middle column of 5 stays at full height.
        Assert.Equal(0.2f, PitchWaveform.Taper(0, 5), 5);
        Assert.Equal(1f, PitchWaveform.Taper(2, 5), 5);
        // The tapered ends drop the 1.0 levels to "-", and only the middle 1.0 stays at "|".
        Assert.Equal("-~|~-", PitchWaveform.Get(new[] { 1f, 0.5f, 1f, 0.5f, 1f }, 5, 1f, true));

        Assert.Equal("~", PitchWaveform.Get(new[] { 0.35f }, 1, 1f, false));
        // The last argument is the previous glyph. At 0.35 a previous "-" is held, although with
        // no previous glyph the same level gives "~".
        Assert.Equal("-", PitchWaveform.Get(new[] { 0.35f }, 1, 1f, false, "-"));
        Assert.Equal("~", PitchWaveform.Get(new[] { 0.37f }, 1, 1f, false, "-"));
        // Falling from "~", 0.32 still holds "~" and 0.30 finally drops to "-", so the boundary
        // has a band of hold on each side.
        Assert.Equal("~", PitchWaveform.Get(new[] { 0.32f }, 1, 1f, false, "~"));
        Assert.Equal("-", PitchWaveform.Get(new[] { 0.30f }, 1, 1f, false, "~"));
    }

    [Fact]
    public void GradientColoursParseFromTwoToSixteenHexTokens()
    {
        // Commas, semicolons, spaces and newlines all separate tokens, the "#" is optional and hex
        // digits are read in either case.
        Assert.True(WaveformGradient.TryParse("#FF0000, 00ff00;\n#0000FF", out var colors));
        Assert.Equal(new[] { 0xFF0000, 0x00FF00, 0x0000FF }, colors);
        Assert.True(WaveformGradient.TryParse(string.Join(" ", Enumerable.Repeat("#ABCDEF", 16)), out _));
        // Sixteen colours is the upper limit, and seventeen fail.
        Assert.False(WaveformGradient.TryParse(string.Join(" ", Enumerable.Repeat("#ABCDEF", 17)), out _));
        // A single colour fails, and a failed parse leaves the output list empty, not partly
        // filled.
        Assert.False(WaveformGradient.TryParse("#FF0000", out colors));
        Assert.Empty(colors);
        Assert.False(WaveformGradient.TryParse("#FF0000 #GG0000", out colors));
        Assert.Empty(colors);
        // The three-digit short form is not accepted.
        Assert.False(WaveformGradient.TryParse("#FF0000 #FFF", out _));
    }

    [Fact]
    public void GradientFormatBlendsStopsByPlaceInTheWholeWaveformAndLeavesBlanksPlain()
    {
        var stops = new[] { 0x000000, 0xFFFFFF };
        // The colours fit a cycle from black to white and back across the string. Index 0 of 4 is
        // black, 2 of 4 is white, and 3 of 4 is halfway back at 808080. The blank gets no tag.
        Assert.Equal("<color=#000000>|</color> <color=#FFFFFF>|</color><color=#808080>|</color>",
            WaveformGradient.Format("| ||", 0, 4, stops, 0));
        // Index 1 of 2 is 0.5, and the last argument of 0.25 moves it on to 0.75 of the cycle,
        // which is mid-grey.
        Assert.Equal("<color=#808080>|</color>", WaveformGradient.Format("||", 1, 1, stops, 0.25));
        // With the Off palette the selected glyph "b" comes back with no colour tag.
        Assert.Equal("b", WaveformGradient.Format("ab", 1, 1, WaveformGradient.GetStops(WaveformGradient.Palette.Off, stops), 0));
    }

    [Fact]
    public void WaveformSmoothingFollowsTimeAndSlowsOnlyTheRelease()
    {
        // A smoothing of 0 jumps straight to the target, and NaN smoothing behaves the same.
        Assert.Equal(1f, WaveformSmoothing.Step(0f, 1f, 0f, 0.016f));
        Assert.Equal(1f, WaveformSmoothing.Step(0f, 1f, float.NaN, 0.016f));
        // A smoothing of 0.2 over a 0.016 s step covers 1 − e^−0.16 ≈ 0.148 of the rise.
        Assert.Equal(1f - MathF.Exp(-0.16f), WaveformSmoothing.Step(0f, 1f, 0.2f, 0.016f), 5);
        // With the release flag set, a rise still jumps fully to the target.
        Assert.Equal(1f, WaveformSmoothing.Step(0f, 1f, 0f, 0.3f, true));
        // A fall from 1 to 0 over 0.3 s stops at e^−1 ≈ 0.368, even with a smoothing of 0.
        Assert.Equal(MathF.Exp(-1f), WaveformSmoothing.Step(1f, 0f, 0f, 0.3f, true), 5);
    }

    [Fact]
    public void LevelWindowKeepsTheRangeOfTheLastSeconds()
    {
        var window = new LevelWindow();
        // Push returns the (min, max) of the levels still inside the span.
        Assert.Equal((0.5f, 0.5f), window.Push(0.5f, 0f, 1f));
        Assert.Equal((0.2f, 0.5f), window.Push(0.2f, 0.5f, 1f));
        // At time 1.2 with a span of 1, the 0.5 pushed at time 0 has aged out, leaving 0.2 and
        // 0.4.
        Assert.Equal((0.2f, 0.4f), window.Push(0.4f, 1.2f, 1f));
        window.Clear();
        // After Clear, only the newly pushed level counts.
        Assert.Equal((0.9f, 0.9f), window.Push(0.9f, 1.3f, 1f));
    }
}

/// <summary>
/// The rules that are reached through the running mod.
/// </summary>
public class ModRuleTests : ModTest
{

    /// <summary>
    /// Puts the text on the clipboard, pastes it and confirms the dialog that follows.
    /// </summary>
    private static void Paste(string text)
    {
        GUIUtility.systemCopyBuffer = text;
        Press("Paste (CB)");
        Menu.AnswerDialog(true);
    }

    [Fact]
    public void PasteReadsTheFrameListFormatAndClampsTheFrameCount()
    {
        // CRLF line endings in a copied frame list read back as the original "\n" breaks inside
        // each frame.
        Paste(Mod.CopyFrames(new[] { "a\nb", "c" }, true).Replace("\n", "\r\n"));
        Assert.Equal(new[] { "a\nb", "c" }, Mod.animationElements.Value);
        // A header followed by a malformed list falls back to one frame per line, header included.
        Paste("Animated Name Frames\n[\"x\"");
        Assert.Equal(new[] { "Animated Name Frames", "[\"x\"" }, Mod.animationElements.Value);
        // An empty list is clamped to one frame, which keeps its text.
        Paste("Animated Name Frames\n[]");
        Assert.Equal(new[] { "Animated Name Frames" }, Mod.animationElements.Value);
        // 1001 lines are clamped to the first 1000, so the last frame kept is "999".
        Paste(string.Join("\n", Enumerable.Range(0, 1001)));
        Assert.Equal(1000, Mod.animationElements.Value.Length);
        Assert.Equal("999", Mod.animationElements.Value[999]);
    }

    [Fact]
    public void TextChatWrapsAtTheWrapLengthAndRestartsCountingAtLineBreaks()
    {
        Element<IntElement>("Wrap Length", "Text Chat").Set(5);
        var message = Element<StringElement>("Message");
        // The spaces round the message are trimmed and CRLF counts as a line break.
        message.Set("  abcdefgh\r\nabcde ");
        Frames(1);
        // "abcdefgh" wraps after 5 characters. The line break then restarts the count, so the
        // second "abcde" fits on one line. The quoted message sits above the nickname.
        Assert.Equal("\"abcde\nfgh\nabcde\"\nPlayer", Tag);
    }

    [Fact]
    public void NameGeneratorFollowsItsDirectionAndKeepsLineBreaksInTheFrameList()
    {
        // Button names are matched by prefix, so this finds the rainbow button by its label's
        // start.
        var rainbow = "<color=#FF0000>S";
        var name = Element<StringElement>("Name", "Name Generator (CB)");
        name.Set("abc");
        // Reversing the direction turns the rainbow's red, green, blue into blue, red, green for
        // "abc".
        Press("Direction", "Name Generator (CB)");
        Press(rainbow, "Name Generator (CB)");
        Assert.Equal("<color=#0000FF>a</color><color=#FF0000>b</color><color=#00FF00>c</color>",
            GUIUtility.systemCopyBuffer.Split('\n')[1]);
        // Pressing again puts the direction back before the next step.
        Press("Direction", "Name Generator (CB)");

        GUIUtility.systemCopyBuffer = "a\r\nb";
        // The pasted name keeps its line break. Each row is coloured on its own, and the frames
        // step the colours.
        Press("Paste Name (CB)", "Name Generator (CB)");
        Press(rainbow, "Name Generator (CB)");
        Assert.Equal(Mod.CopyFrames(new[]
        {
            "<color=#FF0000>a</color>\n<color=#00FFFF>b</color>",
            "<color=#00FFFF>a</color>\n<color=#FF0000>b</color>"
        }, true), GUIUtility.systemCopyBuffer);

        name.Set("");
        // An empty name copies nothing, so no "Copied" message reaches the console.
        Assert.DoesNotContain("Copied", Output(() => Press(rainbow, "Name Generator (CB)")));
    }

    [Fact]
    public void WaveformPositionPlacesTheGlyphsAroundTheMiddleLineOfTheName()
    {
        Paste(Mod.CopyFrames(new[] { "a\nb\nc" }, true));
        // One press changes the mode away from the None that Reset leaves, so the pasted frame is
        // shown.
        Press("Animation Mode");
        Element<BoolElement>("Enabled", "Waveform").Set(true);
        // Zero smoothing lets full-scale input reach full height at once, so ten loud frames fill
        // all 5 glyphs.
        Element<FloatElement>("Waveform Smoothing", "Waveform").Set(0f);
        Element<IntElement>("Waveform Length", "Waveform").Set(5);
        Frames(10, Loud);
        // The default Right position puts the glyphs after the middle row, "b".
        Assert.Equal("a\nb|||||\nc", Tag);
        var position = Element<EnumElement>("Waveform Position", "Waveform");
        // EitherSide splits the 5 glyphs as 2 before the middle row and 3 after it.
        foreach (var (where, tag) in new[]
        {
            (Mod.WaveformPosition.Left, "a\n|||||b\nc"),
            (Mod.WaveformPosition.Above, "|||||\na\nb\nc"),
            (Mod.WaveformPosition.Below, "a\nb\nc\n|||||"),
            (Mod.WaveformPosition.EitherSide, "a\n||b|||\nc")
        })
        {
            position.Set(where);
            // One frame after a position change is enough for the tag to show the new layout.
            Frames(1, Loud);
            Assert.Equal(tag, Tag);
        }
    }

    [Fact]
    public void EnumPreferenceWithoutADefaultStartsAtTheFirstValue()
    {
        MelonPreferences_Entry<Mod.WaveformType> entry = null;
        // No default is given, so the entry is created holding the enum's first value.
        var element = Page.Root.CreatePage("Enum Test", Color.white, createLink: false)
            .CreateEnumPref("Type", Color.white, ref entry, MelonPreferences.CreateCategory("Enum Test"));
        Assert.Equal(Mod.WaveformType.Scrolling, entry.Value);
        Assert.Equal(Mod.WaveformType.Scrolling, element.Value);
    }

    [Fact]
    public void VoicePitchCapturesSamplesOnlyWhileTheModIsOn()
    {
        // 240 Hz fits whole cycles into each frame, so the tone runs on smoothly from frame to
        // frame.
        var tone = Tone(240, 0.3f);
        // Reset leaves the mod on, so this press turns it off.
        Press("Enabled");
        Frames(10, tone);
        // Update is called directly to analyse whatever samples the frames captured.
        VoicePitch.Update();
        Assert.All(VoicePitch.GetBands(10, false, 0f).Take(10), level => Assert.Equal(0f, level));

        // A second press turns the mod back on, and the same tone now gives nonzero bands.
        Press("Enabled");
        Frames(10, tone);
        VoicePitch.Update();
        Assert.Contains(VoicePitch.GetBands(10, false, 0f).Take(10), level => level > 0);
    }
}
