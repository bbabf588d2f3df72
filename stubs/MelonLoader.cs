/*
 * Stand-in for the mod loader's API that the mod uses: the MelonMod base class with its logger,
 * the MelonInfo registration the loader reads, and preferences kept as TOML in
 * UserData/MelonPreferences.cfg under the working folder. The host stand-in (stubs/Host) plays
 * the loader itself.
 */
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
    {
        SystemType = type;
        Name = name;
        Version = version;
        Author = author;
    }

    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }
}

public abstract class MelonMod
{
    protected MelonMod()
    {
        LoggerInstance = new MelonLogger(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);
    }

    public MelonLogger LoggerInstance { get; }

    public virtual void OnInitializeMelon() { }
    public virtual void OnDeinitializeMelon() { }
    public virtual void OnUpdate() { }
}

/// <summary>
/// Prints each message to the console behind the mod's name.
/// </summary>
public sealed class MelonLogger
{
    private readonly string name;

    internal MelonLogger(string name) => this.name = name;

    public void Msg(string message) => Console.WriteLine($"[{name}] {message}");
    public void Msg(ConsoleColor color, string message) => Msg(message);
    public void Warning(string message) => Console.WriteLine($"[{name}] [Warning] {message}");
    public void Error(string message) => Console.WriteLine($"[{name}] [Error] {message}");
}

public static class MelonPreferences
{
    internal static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

    /// <summary>
    /// The category starts from what the file saved under its name, if anything.
    /// </summary>
    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        var saved = File.Exists(FilePath) && TomlParser.ParseFile(FilePath).TryGetValue(identifier, out var table)
            ? table as TomlTable
            : null;
        return new MelonPreferences_Category(identifier, saved);
    }
}

public sealed class MelonPreferences_Category
{
    private readonly string identifier;
    private readonly TomlTable saved;
    private readonly List<MelonPreferences_Entry> entries = new List<MelonPreferences_Entry>();

    internal MelonPreferences_Category(string identifier, TomlTable saved)
    {
        this.identifier = identifier;
        this.saved = saved;
    }

    /// <summary>
    /// Starts at the saved value where the file holds one of type T, else at the default.
    /// </summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
    {
        var value = default_value;
        if (saved != null && saved.TryGetValue(identifier, out var stored))
        {
            try
            {
                value = TomletMain.To<T>(stored);
            }
            catch (Exception)
            {
                // A value of another type keeps the default.
            }
        }

        var entry = new MelonPreferences_Entry<T>(identifier, value);
        entries.Add(entry);
        return entry;
    }

    public bool HasEntry(string identifier) => entries.Exists(entry => entry.Identifier == identifier);

    /// <summary>
    /// Writes this category's entries into the file, keeping any other category the file holds.
    /// </summary>
    public void SaveToFile(bool printmsg = true)
    {
        var path = MelonPreferences.FilePath;
        var document = File.Exists(path) ? TomlParser.ParseFile(path) : TomlDocument.CreateEmpty();
        var table = new TomlTable();
        foreach (var entry in entries)
            table.PutValue(entry.Identifier, entry.ToToml());
        document.Entries[identifier] = table;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, document.SerializedValue);
        if (printmsg)
            Console.WriteLine($"Saved preferences: {path}");
    }
}

public abstract class MelonPreferences_Entry
{
    internal MelonPreferences_Entry(string identifier) => Identifier = identifier;

    internal string Identifier { get; }

    internal abstract TomlValue ToToml();
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    internal MelonPreferences_Entry(string identifier, T value) : base(identifier) => Value = value;

    public T Value { get; set; }

    internal override TomlValue ToToml() => TomletMain.ValueFrom(typeof(T), Value);
}
