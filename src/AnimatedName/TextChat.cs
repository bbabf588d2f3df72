/*
 * Runs a short-lived text message with a typing indicator. Initialize creates the preferences and
 * hooks Update once; it must run before BuildMenu or any getter, because the entries are null
 * until then. Submitting the menu's Message field formats and wraps the text and starts a
 * countdown. Update counts the countdown down and clears the message when it ends. Update also
 * polls the field, so a non-blank edit starts the animated typing indicator. Other code reads the
 * message and indicator through the public getters.
 */
namespace AnimatedName;

internal static class TextChat
{
    public static MelonLoader.MelonPreferences_Entry<bool> enabled;
    public static MelonLoader.MelonPreferences_Entry<float> messageDuration;
    public static MelonLoader.MelonPreferences_Entry<bool> characterScaling;
    public static MelonLoader.MelonPreferences_Entry<float> durationPerCharacter;
    public static MelonLoader.MelonPreferences_Entry<int> wrapLength;
    public static MelonLoader.MelonPreferences_Entry<bool> typingIndicator;
    public static MelonLoader.MelonPreferences_Entry<float> typingSpeed;

    private static BoneLib.BoneMenu.StringElement messageInput;

    private static string currentMessage = "";
    /// <summary>
    /// The message counts as shown only while this is above zero; HasMessage and GetDisplayText
    /// both rely on it.
    /// </summary>
    private static float messageTimer = 0f;

    private static bool typing = false;
    private static float typingTimer = 0f;
    private static int typingIndex = 0;
    /// <summary>
    /// The field value seen last, so that only real edits start the typing indicator.
    /// </summary>
    private static string lastInputValue = "";

    private static readonly string[] TypingFrames = new[] { "typing.", "typing..", "typing..." };

    private static bool initialized = false;

    public static void Initialize()
    {
        // The guard stops preferences from being created twice and Update from being subscribed
        // more than once.
        if (initialized)
            return;

        initialized = true;

        enabled = Core.PrefsCategory.CreateEntry<bool>("Text Chat Enabled", true);
        messageDuration = Core.PrefsCategory.CreateEntry<float>("Message Duration", 5f);
        characterScaling = Core.PrefsCategory.CreateEntry<bool>("Character Duration Scaling", true);
        durationPerCharacter = Core.PrefsCategory.CreateEntry<float>("Duration Per Character", 0.1f);
        wrapLength = Core.PrefsCategory.CreateEntry<int>("Wrap Length", 15);
        typingIndicator = Core.PrefsCategory.CreateEntry<bool>("Typing Indicator", true);
        typingSpeed = Core.PrefsCategory.CreateEntry<float>("Typing Animation Speed", 0.35f);

        Core.Update += Update;
    }

    public static void BuildMenu(BoneLib.BoneMenu.Page parentPage)
    {
        // SendMessage runs when the field's value is submitted.
        messageInput = parentPage.CreateString(
            "Message",
            UnityEngine.Color.white,
            "",
            SendMessage);

        lastInputValue = "";

        BoneLib.BoneMenu.Page page = parentPage.CreatePage("Text Chat", UnityEngine.Color.white);

        AnimatedName.Utilities.MenuHelper.CreateBoolPref(
            page,
            "Enabled",
            UnityEngine.Color.white,
            ref enabled,
            value =>
            {
                // Turning chat off drops both the indicator and any message that is showing.
                if (!value)
                {
                    StopTyping();
                    ClearMessage();
                }
            },
            "Text Chat Enabled",
            true);

        AnimatedName.Utilities.MenuHelper.CreateBoolPref(
            page,
            "Typing Indicator",
            UnityEngine.Color.white,
            ref typingIndicator,
            value =>
            {
                if (!value)
                    StopTyping();
            });

        AnimatedName.Utilities.MenuHelper.CreateFloatPref(
            page,
            "Message Duration",
            UnityEngine.Color.white,
            ref messageDuration,
            0.1f,
            0.1f,
            60f);

        AnimatedName.Utilities.MenuHelper.CreateBoolPref(
            page,
            "Character Duration Scaling",
            UnityEngine.Color.white,
            ref characterScaling);

        AnimatedName.Utilities.MenuHelper.CreateFloatPref(
            page,
            "Duration Per Character",
            UnityEngine.Color.white,
            ref durationPerCharacter,
            0.1f,
            0.1f,
            5f);

        AnimatedName.Utilities.MenuHelper.CreateIntPref(
            page,
            "Wrap Length",
            UnityEngine.Color.white,
            ref wrapLength,
            1,
            1,
            100);

        AnimatedName.Utilities.MenuHelper.CreateFloatPref(
            page,
            "Typing Animation Speed",
            UnityEngine.Color.white,
            ref typingSpeed,
            0.05f,
            0.05f,
            5f);

        page.CreateFunction(
            "Clear Current Message",
            UnityEngine.Color.white,
            ClearMessage);
    }

    private static void SendMessage(string message)
    {
        // Submissions are ignored while the mod or the chat is disabled.
        if (!Mod.IsEnabled || !enabled.Value)
            return;

        // Blank input only stops the indicator and leaves any current message in place.
        if (string.IsNullOrWhiteSpace(message))
        {
            StopTyping();
            lastInputValue = "";
            return;
        }

        message = message.Trim();
        currentMessage = FormatMessage(message);
        messageTimer = UnityEngine.Mathf.Max(0.1f, messageDuration.Value);

        // Duration is based on the trimmed text before wrapping. A 5 s base, with 0.1 s per
        // character, gives 5.5 s for "hello".
        if (characterScaling.Value)
            messageTimer += message.Length * UnityEngine.Mathf.Max(0.1f, durationPerCharacter.Value);

        StopTyping();
        // The tracked value and the field are both set empty, so clearing the field is not seen as
        // a new edit.
        lastInputValue = "";

        if (messageInput != null)
            messageInput.Value = "";

        AnimatedName.Utilities.Notifications.NotifySuccess(
            "Message sent.",
            "Text Chat",
            2f);
    }

    private static string FormatMessage(string message)
    {
        // Wrapping counts UTF-16 characters, and the quotes are not counted. With a limit of 5,
        // "abcdefgh" becomes "abcde", a newline, then "fgh", all in quotes.
        int limit = UnityEngine.Mathf.Max(1, wrapLength.Value);

        var result = new System.Text.StringBuilder();
        result.Append("\"");

        int currentLineLength = 0;

        for (int i = 0; i < message.Length; i++)
        {
            char c = message[i];

            if (c == '\r')
                continue;

            if (c == '\n')
            {
                result.Append("\n");
                currentLineLength = 0;
                continue;
            }

            // The break is inserted only before a further character, so a line never ends in an
            // empty wrap.
            if (currentLineLength >= limit)
            {
                result.Append("\n");
                currentLineLength = 0;
            }

            result.Append(c);
            currentLineLength++;
        }

        result.Append("\"");

        return result.ToString();
    }

    /// <summary>
    /// Input is checked before the animation advances, so an edit restarts the indicator on the
    /// same frame.
    /// </summary>
    private static void Update()
    {
        if (!Mod.IsEnabled)
            return;

        // While chat is off, the indicator is stopped every frame but the timer is left alone.
        if (!enabled.Value)
        {
            StopTyping();
            return;
        }

        UpdateInputState();
        UpdateTyping();

        if (messageTimer > 0f)
        {
            // Unscaled time keeps the countdown independent of game time scaling.
            messageTimer -= UnityEngine.Time.unscaledDeltaTime;

            // ClearMessage also empties the field and shows a notification.
            if (messageTimer <= 0f)
                ClearMessage();
        }
    }

    private static void UpdateInputState()
    {
        if (messageInput == null)
            return;

        string current = messageInput.Value ?? "";

        if (current == lastInputValue)
            return;

        lastInputValue = current;

        // Each non-blank edit calls BeginTyping, which restarts the animation at its first frame.
        if (!string.IsNullOrWhiteSpace(current))
        {
            BeginTyping();
        }
        else if (typing)
        {
            StopTyping();
        }
    }

    private static void UpdateTyping()
    {
        if (!typing)
            return;

        if (!typingIndicator.Value)
            return;

        typingTimer += UnityEngine.Time.unscaledDeltaTime;

        float speed = UnityEngine.Mathf.Max(0.05f, typingSpeed.Value);

        // At 0.35 the dots advance about every 0.35 s and loop back to one dot. Any overshoot past
        // the interval is dropped.
        if (typingTimer >= speed)
        {
            typingTimer = 0f;
            typingIndex = (typingIndex + 1) % TypingFrames.Length;
        }
    }

    /// <summary>
    /// The indicator does not start while the mod, the chat or the indicator setting is off.
    /// </summary>
    public static void BeginTyping()
    {
        if (!Mod.IsEnabled || !enabled.Value)
            return;

        if (!typingIndicator.Value)
            return;

        typing = true;
        typingTimer = 0f;
        typingIndex = 0;
    }

    private static void StopTyping()
    {
        typing = false;
        typingTimer = 0f;
        typingIndex = 0;
    }

    public static string GetTypingText()
    {
        if (!typing)
            return "";

        if (!typingIndicator.Value)
            return "";

        return TypingFrames[typingIndex];
    }

    public static bool IsTyping()
    {
        // Unlike GetTypingText, this also returns false while chat is disabled.
        return enabled.Value && typing && typingIndicator.Value;
    }

    public static string GetDisplayText()
    {
        if (!enabled.Value)
            return "";

        if (messageTimer <= 0f)
            return "";

        return currentMessage;
    }

    public static bool HasMessage()
    {
        return enabled.Value && messageTimer > 0f;
    }

    private static void ClearMessage()
    {
        // This is read before Reset empties the message, so "Message ended." appears only when a
        // message was showing, including one whose timer Update has just run down.
        bool wasDisplayed = currentMessage.Length > 0;
        Reset();
        if (Mod.IsEnabled && wasDisplayed)
            AnimatedName.Utilities.Notifications.Notify("Message ended.", "Text Chat", 2f);
    }

    /// <summary>
    /// Clears the message, the indicator and the input field without any notification.
    /// </summary>
    internal static void Reset()
    {
        currentMessage = "";
        messageTimer = 0f;

        StopTyping();
        lastInputValue = "";

        if (messageInput != null)
            messageInput.Value = "";
    }
}
