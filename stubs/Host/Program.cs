/*
 * Stand-in for the game and its mod loader, which can't be had here. It loads the mod as the
 * loader does, runs frames at 60 per second, plays a raw sample file as the local microphone, and
 * reads one command a line from standard input so that a person (or a here-doc) can work the
 * mod's BoneMenu pages. Type "help" for the commands.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using BoneLib.BoneMenu;
using LabFusion.Player;
using LabFusion.Preferences.Client;
using LabFusion.Voice;
using MelonLoader;
using UnityEngine;

// Unity measures unscaledDeltaTime and unscaledTime itself and offers them read-only; here each
// frame lasts exactly 1/60 s. Time moves only when a frames command runs, and with 800 samples a
// frame at the receiver's 48000 Hz the voice file keeps pace with that time. Past the file's end
// each frame gets an empty slice, which leaves the amplitude at 0.
const float FrameTime = 1f / 60f;
const int SamplesPerFrame = 800;
const string Help = "show | press N | set N VALUE | type N TEXT | back | yes | no | clip [TEXT] | nick NAME | join | leave | voice FILE | frames N | quit";

var info = typeof(Core).Assembly.GetCustomAttribute<MelonInfoAttribute>()
    ?? throw new InvalidOperationException("The mod's assembly has no MelonInfo registration.");
Console.WriteLine($"Loading {info.Name} {info.Version} by {info.Author}");
var mod = (MelonMod)Activator.CreateInstance(info.SystemType, nonPublic: true);
mod.OnInitializeMelon();

float[] voice = Array.Empty<float>();
var voicePosition = 0;
string lastTag = null;

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (Console.IsInputRedirected)
        Console.WriteLine($"> {line}");
    var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0)
        continue;
    if (parts[0] == "quit")
        break;
    try
    {
        Run(parts[0], parts.Length > 1 ? line[(line.IndexOf(' ') + 1)..] : "", parts);
    }
    catch (Exception exception) when (exception is FormatException or ArgumentException or IndexOutOfRangeException or InvalidCastException or IOException)
    {
        Console.WriteLine($"error: {exception.Message}");
    }
}

mod.OnDeinitializeMelon();

void Run(string command, string rest, string[] parts)
{
    switch (command)
    {
        case "show":
            Show();
            break;
        case "press":
            ElementAt(parts[1]).Press();
            break;
        case "set":
            Set(ElementAt(parts[1]), parts.Length > 2 ? parts[2] : "");
            break;
        case "type":
            ((StringElement)ElementAt(parts[1])).Value = parts.Length > 2 ? parts[2] : "";
            break;
        case "back":
            Menu.OpenPage(Menu.CurrentPage.Parent ?? Menu.CurrentPage);
            break;
        case "yes":
        case "no":
            Menu.AnswerDialog(command == "yes");
            break;
        case "clip":
            if (parts.Length > 1)
                GUIUtility.systemCopyBuffer = rest.Replace("\\n", "\n");
            else
                Console.WriteLine($"clipboard: {Escape(GUIUtility.systemCopyBuffer)}");
            break;
        case "nick":
            ClientSettings.Nickname.Value = rest;
            break;
        case "join":
            PlayerIDManager.LocalID = new PlayerID();
            PlayerIDManager.LocalID.Metadata.Metadata.TrySetMetadata("Nickname", ClientSettings.Nickname.Value);
            break;
        case "leave":
            PlayerIDManager.LocalID = null;
            lastTag = null;
            break;
        case "voice":
            voice = MemoryMarshal.Cast<byte, float>(File.ReadAllBytes(rest)).ToArray();
            voicePosition = 0;
            Console.WriteLine($"playing {voice.Length} samples ({voice.Length / 48000f:0.##} s)");
            break;
        case "frames":
            for (var frame = int.Parse(parts[1], CultureInfo.InvariantCulture); frame > 0; frame--)
                RunFrame();
            break;
        default:
            Console.WriteLine(Help);
            break;
    }
}

void RunFrame()
{
    Time.unscaledDeltaTime = FrameTime;
    Time.unscaledTime += FrameTime;
    var count = Math.Min(SamplesPerFrame, voice.Length - voicePosition);
    VoiceInfo.VoiceManager.GetReceiver().ReceiveFrame(voice[voicePosition..(voicePosition + count)]);
    voicePosition += count;
    mod.OnUpdate();
    var tag = PlayerIDManager.LocalID?.Metadata.Metadata.GetMetadata("Nickname");
    if (tag != null && tag != lastTag)
        Console.WriteLine($"tag: {Escape(tag)}");
    lastTag = tag;
}

Element ElementAt(string index) => Menu.CurrentPage.Elements[int.Parse(index, CultureInfo.InvariantCulture)];

void Set(Element element, string value)
{
    switch (element)
    {
        case IntElement number:
            number.Set(int.Parse(value, CultureInfo.InvariantCulture));
            break;
        case FloatElement number:
            number.Set(float.Parse(value, CultureInfo.InvariantCulture));
            break;
        case BoolElement toggle:
            toggle.Set(bool.Parse(value));
            break;
        case EnumElement choice:
            choice.Set((Enum)Enum.Parse(choice.Value.GetType(), value, ignoreCase: true));
            break;
        case StringElement text:
            text.Set(value);
            break;
        default:
            Console.WriteLine("error: that element takes no value; use press");
            break;
    }
}

void Show()
{
    Console.WriteLine($"== {Menu.CurrentPage.Name}");
    var elements = Menu.CurrentPage.Elements;
    for (var i = 0; i < elements.Count; i++)
    {
        var value = elements[i] switch
        {
            PageLinkElement => " >",
            BoolElement toggle => $" = {toggle.Value}",
            IntElement number => $" = {number.Value}",
            FloatElement number => $" = {number.Value.ToString(CultureInfo.InvariantCulture)}",
            EnumElement choice => $" = {choice.Value}",
            StringElement text => $" = \"{Escape(text.Value)}\"",
            _ => ""
        };
        Console.WriteLine($"{i}: {Escape(elements[i].ElementName)}{value}");
    }
    if (Menu.OpenDialog != null)
        Console.WriteLine($"dialog: {Menu.OpenDialog.Title}: {Menu.OpenDialog.Message} (yes/no)");
}

static string Escape(string text) => (text ?? "").Replace("\n", "\\n");
