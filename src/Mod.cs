/*
 * Turns the local player's Fusion nickname into an animated name tag, built each frame from one of
 * three modes: the plain nickname, a cycling frame list, or a scrolling text window. Initialize
 * creates the saved preferences, migrates a few older entries into newer ones, hooks Update to
 * Core.Update and builds the BoneMenu page through SetElements. Update runs only while enabled: it
 * advances the timers, may add a coloured voice waveform and typed chat, then writes the result to
 * the local player's "Nickname" metadata. Turning the mod off, or changing the Fusion nickname,
 * resets all animation state and writes the real nickname back.
 */
using AnimatedName;
using AnimatedName.Utilities;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using LabFusion.SDK.Metadata;
using LabFusion.Player;
using LabFusion.Preferences.Client;
using System.Text.Json;

public class Mod
{
    // Settings
    public static MelonPreferences_Entry<string> animationMode;
    /// <summary>
    /// Stored as display text in the "Animation Mode" preference, so the menu label and the saved
    /// value are the same string.
    /// </summary>
    const string None = "None";
    const string FrameByFrame = "Frame by frame";
    const string Scrolling = "Scrolling";
    /// <summary>
    /// The order here is the order the mode button cycles through.
    /// </summary>
    static readonly string[] AnimationModes = { None, FrameByFrame, Scrolling };

    static MelonPreferences_Entry<bool> enabled;

    static BoolElement enabledElement;
    static string fusionNickname;
    /// <summary>
    /// One scroller is shared by Update, the menu's Restart and Clear buttons and SetEnabled, so
    /// each of them restarts the same scroll position.
    /// </summary>
    readonly static ScrollingText scroller = new ScrollingText();
    static MelonPreferences_Entry<string> scrollText;
    static MelonPreferences_Entry<int> scrollLength;
    static MelonPreferences_Entry<float> scrollSpeed;
    static MelonPreferences_Entry<int> scrollGap;
    static MelonPreferences_Entry<ScrollDirection> scrollDirection;
    static Element scrollPreview;
    enum ScrollDirection
    {
        Left,
        Right
    }
    /// <summary>
    /// False until Initialize has created the entry, so Update and Shutdown do nothing before then.
    /// </summary>
    internal static bool IsEnabled => enabled?.Value == true;
    /// <summary>
    /// Holds the mode seen on the last Update; a difference resets the frame index, the timer and
    /// the scroller.
    /// </summary>
    static string previousMode;

    // Cycling frame by frame

    public static MelonPreferences_Entry<float> animationTimer;

    /// <summary>
    /// Frames for frame-by-frame mode; SetElements keeps this array between 1 and 1000 entries with
    /// no nulls.
    /// </summary>
    public static MelonPreferences_Entry<string[]> animationElements;
    public static MelonPreferences_Entry<float> testVolume;

    // Mic mode
    public static MelonPreferences_Entry<bool> micModeEnabled;
    public static MelonPreferences_Entry<float> smoothness;
    public static MelonPreferences_Entry<float> nameRangeWindow;

    // Waveform
    public static MelonPreferences_Entry<bool> waveformEnabled;
    public static MelonPreferences_Entry<int> waveformLength;
    public static MelonPreferences_Entry<bool> waveformAdaptiveRange;
    public static MelonPreferences_Entry<float> waveformRangeWindow;
    public static MelonPreferences_Entry<bool> pitchSlowRelease;
    static MelonPreferences_Entry<AnimatedName.WaveformGradient.Palette> waveformPalette;
    static MelonPreferences_Entry<string> customGradient;
    static MelonPreferences_Entry<float> gradientSpeed;
    static int[] customColors;
    /// <summary>
    /// Gradient position as a fraction of one cycle, kept in [0, 1) by Update and shared with every
    /// FormatSegment call.
    /// </summary>
    static double gradientPhase;
    public static MelonPreferences_Entry<float> waveformMultiplier;
    public static MelonPreferences_Entry<float> waveformSpeed;
    public static MelonPreferences_Entry<float> waveformSmoothing;
    public static MelonPreferences_Entry<bool> waveformTaper;
    /// <summary>
    /// Bundles the waveform text with the colour stops once per frame, so the two or three
    /// FormatSegment calls in ApplyWaveformPosition use the same stops.
    /// </summary>
    private struct WaveformStyle { public string waveform; public int[] colors; }
    public enum WaveformType
    {
        Scrolling,
        Pitch
    }
    public static MelonPreferences_Entry<WaveformType> waveformType;
    public enum WaveformPosition
    {
        Right,
        Left,
        Above,
        Below,
        EitherSide
    }
    public static MelonPreferences_Entry<WaveformPosition> waveformPosition;
    /// <summary>
    /// Always a valid index into animationElements, because SetElements sets it back to 0 whenever
    /// the array is replaced.
    /// </summary>
    static int animationIndex;
    static float timer;
    /// <summary>
    /// Cached waveform text that Waveform.Get refreshes at a capped rate rather than every frame;
    /// an empty value forces a refresh.
    /// </summary>
    static string lastWaveform = "";
    static float waveformTimer;
    static Element previewElement;
    static Element[] menuNameElements;
    /// <summary>
    /// Marks clipboard text as a JSON frame list, so frames that contain line breaks survive a copy
    /// and paste.
    /// </summary>
    const string FrameClipboardHeader = "Animated Name Frames\n";

    public static Page Page { get; set; }

    // Methods

    public static void Initialize()
    {
        // Subscribing first is harmless because Update returns at once until the enabled entry
        // exists.
        Core.Update += Update;
        enabled = Core.PrefsCategory.CreateEntry("Mod Enabled", true);
        fusionNickname = ClientSettings.Nickname.Value;
        ClientSettings.Nickname.OnValueChanged += OnFusionNicknameChanged;
        VoicePitch.SetCaptureEnabled(IsEnabled);

        Page = Page.Root.CreatePage("Animated Name", Color.cyan);
        var legacyEnabled = Core.PrefsCategory.CreateEntry("Animated Name Enabled", false);
        // The older on/off entry only picks the default for the new mode entry: a name that was
        // animated before becomes frame by frame.
        animationMode = Core.PrefsCategory.CreateEntry("Animation Mode", legacyEnabled.Value ? FrameByFrame : None);
        // A stored mode that is not one of the three known strings falls back to None, so the mode
        // button's index lookup starts from a known value.
        if (System.Array.IndexOf(AnimationModes, animationMode.Value) < 0) animationMode.Value = None;
        scrollText = Core.PrefsCategory.CreateEntry("Scrolling Text", "");
        scrollLength = Core.PrefsCategory.CreateEntry("Scrolling Text Length", 15);
        scrollSpeed = Core.PrefsCategory.CreateEntry("Scrolling Text Speed", 5f);
        scrollGap = Core.PrefsCategory.CreateEntry("Scrolling Text Gap", 5);
        scrollDirection = Core.PrefsCategory.CreateEntry("Scrolling Text Direction", ScrollDirection.Left);
        
        animationElements = Core.PrefsCategory.CreateEntry("Animated Name Elements", new[] { "Your", "Name", "Here" });
        // Created before the waveform range entries below, because their defaults read its value.
        waveformType = Core.PrefsCategory.CreateEntry("Waveform Type", WaveformType.Scrolling);
        waveformPosition = Core.PrefsCategory.CreateEntry("Waveform Position", WaveformPosition.Right);
        TextChat.Initialize();

        testVolume = Core.PrefsCategory.CreateEntry("Test Volume", 0f);
        smoothness = Core.PrefsCategory.CreateEntry("Smoothness", 0.5f);
        var decay = Core.PrefsCategory.CreateEntry("Decay", 0.5f);
        // The older 0–1 Decay value maps onto 0.1–2 seconds as the default window, e.g. a decay of
        // 0.5 gives Lerp(0.1, 2, 0.5) = 1.05 seconds.
        nameRangeWindow = Core.PrefsCategory.CreateEntry("Name Range Window Seconds",
            Mathf.Lerp(0.1f, 2f, Mathf.Clamp01(decay.Value)));
        waveformEnabled = Core.PrefsCategory.CreateEntry("Waveform Enabled", false);
        waveformLength = Core.PrefsCategory.CreateEntry("Waveform Length", 10);
        var legacyWaveformDecay = Core.PrefsCategory.CreateEntry("Waveform Decay", false);
        // An older Waveform Decay setting carries over to whichever of the two newer options
        // matches the saved waveform type: adaptive range for Scrolling, slow release for Pitch.
        waveformAdaptiveRange = Core.PrefsCategory.CreateEntry("Waveform Adaptive Range",
            legacyWaveformDecay.Value && waveformType.Value == WaveformType.Scrolling);
        waveformRangeWindow = Core.PrefsCategory.CreateEntry("Waveform Range Window Seconds", 1f);
        pitchSlowRelease = Core.PrefsCategory.CreateEntry("Pitch Slow Release",
            legacyWaveformDecay.Value && waveformType.Value == WaveformType.Pitch);
        waveformPalette = Core.PrefsCategory.CreateEntry("Waveform Gradient", WaveformGradient.Palette.Off);
        customGradient = Core.PrefsCategory.CreateEntry("Waveform Custom Colors", "#FF3366 #8844FF #22CCFF");
        gradientSpeed = Core.PrefsCategory.CreateEntry("Waveform Gradient Speed", 0.5f);
        // Parses the saved custom colours at startup; the paste button keeps this array and the
        // saved text in step afterwards.
        WaveformGradient.TryParse(customGradient.Value, out customColors);
        waveformMultiplier = Core.PrefsCategory.CreateEntry("Waveform Multiplier", 1f);
        waveformSpeed = Core.PrefsCategory.CreateEntry("Waveform Speed", 1f);
        waveformSmoothing = Core.PrefsCategory.CreateEntry("Waveform Smoothing", 0.25f);
        waveformTaper = Core.PrefsCategory.CreateEntry("Pitch Edge Taper", true);
        // Builds the whole menu by going through SetElements, which also allocates
        // menuNameElements to match the saved frame count.
        SetElements(Mathf.Max(1, animationElements.Value.Length));
    }

    internal static void Shutdown()
    {
        ClientSettings.Nickname.OnValueChanged -= OnFusionNicknameChanged;
        Core.Update -= Update;
        // Writes the real nickname back only if the mod was driving the name tag.
        if (IsEnabled)
            RestoreFusionNickname();
    }

    static void OnFusionNicknameChanged(string nickname)
    {
        // Ignores reports of the nickname already recorded.
        if (nickname == fusionNickname)
            return;

        fusionNickname = nickname;
        // A nickname change while the mod is running switches the mod off, which writes the new
        // nickname to the tag; otherwise only the preview label changes.
        if (IsEnabled)
            SetEnabled(false);
        else
            UpdatePreview(nickname);
    }

    /// <summary>
    /// Expects BuildMenu to have run, since enabledElement and scrollPreview are written unchecked.
    /// The shared steps run for both states; only disabling goes on to clear state and restore the
    /// nickname.
    /// </summary>
    static void SetEnabled(bool value)
    {
        enabled.Value = value;
        enabledElement.Value = value;
        VoicePitch.SetCaptureEnabled(value);
        TextChat.Reset();
        Core.SavePreferences();
        // Enabling leaves counters in place; Update resets them anyway when it sees a mode change.
        if (value) return;

        animationIndex = 0;
        timer = 0f;
        waveformTimer = 0f;
        lastWaveform = "";
        gradientPhase = 0d;
        scroller.Restart();
        MicVolume.Reset();
        Waveform.Reset();
        scrollPreview.ElementName = "Preview";
        RestoreFusionNickname();
    }

    // Menu
    static void BuildMenu()
    {
        enabledElement = Page.CreateBool("Enabled", Color.cyan, IsEnabled, SetEnabled);
        TextChat.BuildMenu(Page);
        previewElement = Page.CreateFunction($"Preview\n{ClientSettings.Nickname.Value}", Color.white, null);
        Element modeSelector = null;
        // modeSelector is declared as null first so this lambda can capture it and relabel its own
        // button.
        modeSelector = Page.CreateFunction($"Animation Mode\n{animationMode.Value}", Color.white, () =>
        {
            // Moves to the next mode and wraps around, e.g. Scrolling (index 2) becomes (2 + 1) %
            // 3 = 0, None.
            int index = (System.Array.IndexOf(AnimationModes, animationMode.Value) + 1) % AnimationModes.Length;
            animationMode.Value = AnimationModes[index];
            modeSelector.ElementName = $"Animation Mode\n{animationMode.Value}";
            Core.SavePreferences();
        });
        BuildScrollingMenu(Page.CreatePage("Scrolling Text", Color.cyan));
        BuildWaveformMenu(Page.CreatePage("Waveform", Color.cyan));
        MenuHelper.CreateBoolPref(Page, "Mic Reactive Mode", Color.white, ref micModeEnabled, null, null, false);
        MenuHelper.CreateFloatPref(Page, "Name Range Window (s)", Color.white, ref nameRangeWindow, 0.1f, 0.1f, 2f, null, "Name Range Window Seconds", 0f);
        MenuHelper.CreateFloatPref(Page, "Name Animation Smoothing", Color.white, ref smoothness, 0.05f, 0f, 1f, null, "Smoothness", 0.5f);
        MenuHelper.CreateFloatPref(Page, "Test Volume", Color.white, ref testVolume, 0.05f, 0f, 1f, null, "Test Volume", 0f);
        MenuHelper.CreateFloatPref(Page, "Timer (s)", Color.white, ref animationTimer, 0.1f, 0.1f, 5f, null, "Animated Name Timer", 0.2f);
        NameGenerator.Initialize(Page);
        Page.CreateFunction("Paste (CB)", Color.white, () =>
        {
            Menu.DisplayDialog("Paste Elements", "Replace all frames with the clipboard? Plain text uses one frame per line. Paste into an individual frame to keep its line breaks.", null, () =>
            {
                if (AnimatedName.Utilities.Clipboard.ContainsText())
                {
                    var frames = ReadFrames(AnimatedName.Utilities.Clipboard.GetText());
                    // SetElements rebuilds the page and menuNameElements first, so SetElement
                    // below has buttons to relabel. An empty frame list is clamped to one frame,
                    // which keeps its old text.
                    SetElements(frames.Length);
                    // Also bounded by animationElements because SetElements caps the count at
                    // 1000.
                    for (int i = 0; i < animationElements.Value.Length && i < frames.Length; i++)
                        SetElement(i, frames[i]);
                    Core.SavePreferences();
                }
            });
        }
        );
        // Changing the count rebuilds the whole page, which is why the frame buttons below can be
        // created with fixed indices.
        Page.CreateInt("Elements (CB)", Color.white, animationElements.Value.Length, 1, 1, 1000, SetElements);
        for (int i = 0; i < animationElements.Value.Length; i++)
        {
            // Copies the loop variable so each button's lambda keeps its own frame index.
            int index = i;
            menuNameElements[i] = Page.CreateFunction($"{index}: {animationElements.Value[index]}", Color.white, () =>
            {
                if (AnimatedName.Utilities.Clipboard.ContainsText())
                {
                    SetElement(index, AnimatedName.Utilities.Clipboard.GetText());
                    Core.SavePreferences();
                }
            });
        }
    }

    /// <summary>
    /// Plain mode joins frames with newlines, which ReadFrames splits back one frame per line, e.g.
    /// ["a", "b\nc"] comes back as three frames; multiline mode keeps the breaks inside the JSON
    /// array.
    /// </summary>
    internal static string CopyFrames(string[] frames, bool multiline)
        => multiline
            ? FrameClipboardHeader + JsonSerializer.Serialize(frames)
            : string.Join("\n", frames);

    static string[] ReadFrames(string text)
    {
        // Line endings are normalised before the header check, so clipboard text with CRLF endings
        // still matches the "\n" in the header.
        text = text.ReplaceLineEndings("\n");
        if (text.StartsWith(FrameClipboardHeader, System.StringComparison.Ordinal))
        {
            try
            {
                // JSON that decodes to null gives an empty list, which SetElements then clamps to
                // one frame.
                return JsonSerializer.Deserialize<string[]>(text[FrameClipboardHeader.Length..]) ?? System.Array.Empty<string>();
            }
            catch (JsonException)
            {
            }
        }

        // Malformed JSON after the header also ends up here, so the header line becomes the first
        // frame.
        return text.Split('\n');
    }

    static void BuildScrollingMenu(Page page)
    {
        scrollPreview = page.CreateFunction("Preview", Color.white, null);
        page.CreateFunction("Paste Text (CB)", Color.white, () =>
        {
            if (!AnimatedName.Utilities.Clipboard.ContainsText()) return;

            // Line endings are normalised so the scroller sees only "\n" breaks.
            scrollText.Value = AnimatedName.Utilities.Clipboard.GetText().ReplaceLineEndings("\n");
            scroller.Restart();
            Core.SavePreferences();
        });
        MenuHelper.CreateIntPref(page, "Scrolling Text Length", Color.white, ref scrollLength, 1, ScrollingText.MinLength, ScrollingText.MaxLength, null, null, 0);
        MenuHelper.CreateFloatPref(page, "Speed (characters/s)", Color.white, ref scrollSpeed, 0.5f, ScrollingText.MinSpeed, ScrollingText.MaxSpeed, null, "Scrolling Text Speed", 0f);
        MenuHelper.CreateEnumPref(page, "Direction", Color.white, ref scrollDirection, null, "Scrolling Text Direction", null);
        MenuHelper.CreateIntPref(page, "Loop Gap", Color.white, ref scrollGap, 1, 0, ScrollingText.MaxLength, null, "Scrolling Text Gap", 0);
        page.CreateFunction("Restart", Color.white, scroller.Restart);
        page.CreateFunction("Clear Text", Color.white, () =>
        {
            scrollText.Value = "";
            scroller.Restart();
            Core.SavePreferences();
        });
    }

    static void BuildWaveformMenu(Page page)
    {
        MenuHelper.CreateBoolPref(page, "Enabled", Color.white, ref waveformEnabled, null, "Waveform Enabled", false);
        // The types, taper and adaptive range keep different internal state, so changing them
        // resets the waveform.
        MenuHelper.CreateEnumPref(page, "Waveform Type", Color.white, ref waveformType, (_) => Waveform.Reset(), null, null);
        MenuHelper.CreateEnumPref(page, "Waveform Position", Color.white, ref waveformPosition, null, null, null);
        MenuHelper.CreateFloatPref(page, "Waveform Speed", Color.white, ref waveformSpeed, 0.25f, 0.1f, 5f, null, null, 0f);
        MenuHelper.CreateFloatPref(page, "Waveform Multiplier", Color.white, ref waveformMultiplier, 0.25f, 0.5f, 5f, null, null, 0f);
        MenuHelper.CreateFloatPref(page, "Waveform Smoothing", Color.white, ref waveformSmoothing, 0.1f, 0f, 1f, null, null, 0f);
        MenuHelper.CreateIntPref(page, "Waveform Length", Color.white, ref waveformLength, 1, 5, Waveform.MaxLength, null, null, 0);
        MenuHelper.CreateBoolPref(page, "Adaptive Range", Color.white, ref waveformAdaptiveRange, v => Waveform.Reset(), "Waveform Adaptive Range", false);
        MenuHelper.CreateFloatPref(page, "Range Window (s)", Color.white, ref waveformRangeWindow, 0.25f, 0.25f, 8f, null, "Waveform Range Window Seconds", 0f);
        MenuHelper.CreateBoolPref(page, "Slow Pitch Release", Color.white, ref pitchSlowRelease, null, "Pitch Slow Release", false);
        MenuHelper.CreateBoolPref(page, "Pitch Edge Taper", Color.white, ref waveformTaper, _ => Waveform.Reset(), null, false);
        MenuHelper.CreateEnumPref(page, "Gradient", Color.white, ref waveformPalette, null, "Waveform Gradient", null);
        MenuHelper.CreateFloatPref(page, "Gradient Speed (cycles/s)", Color.white, ref gradientSpeed, 0.1f, 0f, 5f, null, "Waveform Gradient Speed", 0f);
        page.CreateFunction("Paste Custom Colors (CB)", Color.white, () =>
        {
            string text = AnimatedName.Utilities.Clipboard.GetText();
            // Invalid text leaves both the saved string and customColors as they were.
            if (!WaveformGradient.TryParse(text, out int[] colors))
            { Notifications.Notify("Copy 2–16 RGB hex colors, such as #FF3366 #22CCFF.", "Waveform Gradient", 2f); return; }
            // The raw clipboard text is what gets saved; Initialize parses it again on the next
            // start.
            customGradient.Value = text;
            customColors = colors;
            Core.SavePreferences();
            Notifications.Notify("Colors saved. Select Custom in Gradient to use them.", "Waveform Gradient", 2f);
        });
    }

    // Update
    internal static void Update()
    {
        if (!IsEnabled)
            return;

        // Compared against previousMode every frame, so a mode change from the menu resets the
        // animation on the next Update.
        string mode = animationMode.Value;
        if (previousMode != mode)
        {
            previousMode = mode;
            animationIndex = 0;
            timer = 0f;
            scroller.Restart();
        }
        bool frames = mode == FrameByFrame;
        bool scrolling = mode == Scrolling;
        bool waveform = waveformEnabled.Value;
        // Reads the microphone only when mic-reactive frames or the waveform need it.
        if ((frames && micModeEnabled.Value) || waveform)
            MicVolume.Update();

        if (frames)
        {
            if (micModeEnabled.Value)
                animationIndex = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(MicVolume.Current) * animationElements.Value.Length), 0, animationElements.Value.Length - 1);
            else
            {
                // Unscaled time keeps the animation running when the game's time scale is slowed
                // or paused.
                timer += Time.unscaledDeltaTime;
                float interval = Mathf.Max(0.1f, animationTimer.Value);
                if (timer >= interval)
                {
                    // Catches up on skipped intervals after a long frame, e.g. a timer of 0.5 with
                    // an interval of 0.2 advances by 2 frames and keeps 0.1 for the next step.
                    animationIndex = (animationIndex + Mathf.FloorToInt(timer / interval)) % animationElements.Value.Length;
                    timer %= interval;
                }
            }
        }
        // Rendered in every mode so the menu preview stays current, but it only advances (non-zero
        // delta) while Scrolling is the active mode.
        string scrolled = scroller.Render(scrollText.Value, scrollLength.Value, scrollSpeed.Value,
            scrollGap.Value, scrollDirection.Value == ScrollDirection.Right, scrolling ? Time.unscaledDeltaTime : 0f);
        if (scrollPreview != null)
            scrollPreview.ElementName = $"Preview\n{(scrolled.Length == 0 ? "(paste text)" : scrolled)}";

        // The nickname is the fallback, including in Scrolling mode when there is no text to
        // scroll.
        string name = ClientSettings.Nickname.Value ?? "";
        if (frames)
            name = animationElements.Value[animationIndex];
        else if (scrolling && scrolled.Length > 0)
            name = scrolled;
        if (waveform)
        {
            waveformTimer += Time.unscaledDeltaTime;
            gradientPhase = (gradientPhase + Time.unscaledDeltaTime * Mathf.Clamp(gradientSpeed.Value, 0f, 5f)) % 1d;
            // Gives 40 refreshes a second at speed 1, e.g. speed 2 gives 0.0125 s between
            // refreshes.
            float updateInterval = (1f / 40f) / Mathf.Clamp(waveformSpeed.Value, 0.1f, 5f);
            if (waveformTimer >= updateInterval || lastWaveform.Length == 0)
            {
                waveformTimer %= updateInterval;
                lastWaveform = Waveform.Get();
            }
            name = ApplyWaveformPosition(name, lastWaveform);
        }
        else
        {
            // Clearing the cache and the waveform state means a later re-enable starts fresh
            // instead of showing an old frame.
            waveformTimer = 0f;
            lastWaveform = "";
            Waveform.Reset();
        }
        SetNametag(name);
    }

    static void SetNametag(string name)
    {
        string display = name;
        // Text being typed takes priority over a finished message; either goes on its own line
        // above the name.
        if (TextChat.IsTyping())
            display = TextChat.GetTypingText() + "\n" + name;
        else if (TextChat.HasMessage())
            display = TextChat.GetDisplayText() + "\n" + name;

        // LocalID is null outside a session, so only the menu preview updates then.
        NetworkMetadata metadata = PlayerIDManager.LocalID?.Metadata.Metadata;
        // Writes only when the text changed, so an unchanged tag is not written again every frame.
        if (metadata != null && metadata.GetMetadata("Nickname") != display)
            metadata.TrySetMetadata("Nickname", display);
        UpdatePreview(display);
    }

    static void RestoreFusionNickname()
    {
        string nickname = ClientSettings.Nickname.Value;
        // Writes the plain nickname back, undoing what SetNametag wrote.
        PlayerIDManager.LocalID?.Metadata.Metadata.TrySetMetadata("Nickname", nickname);
        UpdatePreview(nickname);
    }

    static void UpdatePreview(string name)
    {
        if (previewElement != null)
            previewElement.ElementName = $"Preview\n{name}";
    }

    static string ApplyWaveformPosition(string name, string waveform)
    {
        var position = waveformPosition.Value;
        // The colour stops are fetched once here and shared by all segments of this frame.
        var style = new WaveformStyle { waveform = waveform, colors = WaveformGradient.GetStops(waveformPalette.Value, customColors) };
        if (position == WaveformPosition.Above) return FormatSegment(0, style.waveform.Length, ref style) + "\n" + name;
        if (position == WaveformPosition.Below) return name + "\n" + FormatSegment(0, style.waveform.Length, ref style);
        var lines = name.ReplaceLineEndings("\n").Split('\n');
        // Side positions attach to the middle line of a multi-line name, e.g. index 1 for both 2
        // and 3 lines, so typed chat placed above does not shift the waveform off the name.
        int line = lines.Length / 2;
        // With EitherSide an odd-length waveform puts the extra character on the right, e.g.
        // length 7 splits into 3 left and 4 right.
        int mid = style.waveform.Length / 2;
        lines[line] = position == WaveformPosition.Left ? FormatSegment(0, style.waveform.Length, ref style) + lines[line] : position == WaveformPosition.EitherSide ? FormatSegment(0, mid, ref style) + lines[line] + FormatSegment(mid, style.waveform.Length - mid, ref style) : lines[line] + FormatSegment(0, style.waveform.Length, ref style);
        return string.Join("\n", lines);
    }
    /// <summary>
    /// Passes the segment's start offset with the full waveform text, so the colouring of each half
    /// is based on its place in the whole waveform.
    /// </summary>
    static string FormatSegment(int start, int count, ref WaveformStyle style) => WaveformGradient.Format(style.waveform, start, count, style.colors, gradientPhase);

    static void SetElement(int index, string text)
    {
        // Precondition: index is within both animationElements and menuNameElements; null text
        // becomes an empty frame.
        animationElements.Value[index] = (text ?? "").ReplaceLineEndings("\n");
        menuNameElements[index].ElementName = $"{index}: {animationElements.Value[index]}";
    }

    static void SetElements(int elements)
    {
        // Clamped to 1–1000 so Update's modulo and index lookups never meet an empty frame array.
        elements = Mathf.Clamp(elements, 1, 1000);
        var newElements = new string[elements];
        for (int i = 0; i < newElements.Length; i++)
        {
            if (i < animationElements.Value.Length) newElements[i] = animationElements.Value[i];
            // New slots, and any null kept from the old array, become "Name", e.g. growing [Your,
            // Name, Here] to 5 gives [Your, Name, Here, Name, Name].
            newElements[i] ??= "Name";
        }
        animationElements.Value = newElements;
        // Reset so a shrunk array is never read past its end by Update.
        animationIndex = 0;
        timer = 0f;
        waveformTimer = 0f;
        lastWaveform = "";
        // The page is cleared and rebuilt in full, then reopened so the menu shows the new frame
        // buttons at once.
        Page.RemoveAll();
        menuNameElements = new Element[elements];
        BuildMenu();
        Menu.OpenPage(Page);
    }
}
