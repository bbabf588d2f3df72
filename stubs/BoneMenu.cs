/*
 * Stand-in for BoneLib's BoneMenu: the pages and elements the mod builds, and the open page and
 * dialog. The game draws these in VR; here the host stand-in lists them and works them as a person
 * would through Press, Set, a string's Value, and AnswerDialog. Setting an element's Value from
 * code never runs its callback.
 */
using UnityEngine;

namespace BoneLib.BoneMenu;

public class Page
{
    private readonly List<Element> elements = new List<Element>();

    private Page(string name, Page parent)
    {
        Name = name;
        Parent = parent;
    }

    public static Page Root { get; } = new Page("Root", null);

    public string Name { get; }
    public Page Parent { get; }
    public IReadOnlyList<Element> Elements => elements;

    /// <summary>
    /// The new page is reached through a link element added to this page; maxElements is the
    /// game's page size and changes nothing here.
    /// </summary>
    public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
    {
        var page = new Page(name, this);
        if (createLink)
            elements.Add(new PageLinkElement(name, color, page));
        return page;
    }

    public FunctionElement CreateFunction(string name, Color color, Action callback) =>
        Add(new FunctionElement(name, color, callback));

    public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) =>
        Add(new BoolElement(name, color, startValue, callback));

    public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback) =>
        Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));

    public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
        Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

    public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) =>
        Add(new EnumElement(name, color, startValue, callback));

    public StringElement CreateString(string name, Color color, string startValue, Action<string> callback) =>
        Add(new StringElement(name, color, startValue, callback));

    public void RemoveAll() => elements.Clear();

    private T Add<T>(T element) where T : Element
    {
        elements.Add(element);
        return element;
    }
}

public static class Menu
{
    public sealed record Dialog(string Title, string Message, Action Confirm, Action Cancel);

    public static Page CurrentPage { get; private set; } = Page.Root;
    public static Dialog OpenDialog { get; private set; }

    public static void OpenPage(Page page) => CurrentPage = page;

    public static void DisplayDialog(string title, string message, UnityEngine.Object icon, Action confirmAction, Action cancelAction = null) =>
        OpenDialog = new Dialog(title, message, confirmAction, cancelAction);

    /// <summary>
    /// Closes the open dialog and runs the action of the answer given.
    /// </summary>
    public static void AnswerDialog(bool confirm)
    {
        var dialog = OpenDialog;
        OpenDialog = null;
        (confirm ? dialog?.Confirm : dialog?.Cancel).InvokeActionSafe();
    }
}

public abstract class Element
{
    /// <summary>
    /// The colour only tints the element in the game, so it isn't kept.
    /// </summary>
    protected Element(string name, Color color) => ElementName = name;

    public string ElementName { get; set; }

    /// <summary>
    /// What a press on the element does in the game's menu.
    /// </summary>
    public abstract void Press();
}

public sealed class PageLinkElement : Element
{
    internal PageLinkElement(string name, Color color, Page page) : base(name, color) => Page = page;

    public Page Page { get; }

    public override void Press() => Menu.OpenPage(Page);
}

public sealed class FunctionElement : Element
{
    private readonly Action callback;

    internal FunctionElement(string name, Color color, Action callback) : base(name, color) => this.callback = callback;

    public override void Press() => callback.InvokeActionSafe();
}

/// <summary>
/// An element holding a value that a person sets, which runs its callback.
/// </summary>
public abstract class ValueElement<T> : Element
{
    private readonly Action<T> callback;

    internal ValueElement(string name, Color color, T value, Action<T> callback) : base(name, color)
    {
        Value = value;
        this.callback = callback;
    }

    public T Value { get; set; }

    public virtual void Set(T value)
    {
        Value = value;
        callback.InvokeActionSafe(Value);
    }
}

public sealed class BoolElement : ValueElement<bool>
{
    internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color, value, callback) { }

    public override void Press() => Set(!Value);
}

/// <summary>
/// A number that steps by its increment and stays within its range.
/// </summary>
public abstract class NumberElement<T> : ValueElement<T> where T : struct, System.Numerics.INumber<T>
{
    internal NumberElement(string name, Color color, T value, T increment, T minValue, T maxValue, Action<T> callback)
        : base(name, color, value, callback)
    {
        Increment = increment;
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T Increment { get; }
    public T MinValue { get; }
    public T MaxValue { get; }

    public override void Press() => Set(Value + Increment);

    public override void Set(T value) => base.Set(T.Clamp(value, MinValue, MaxValue));
}

public sealed class IntElement : NumberElement<int>
{
    internal IntElement(string name, Color color, int value, int increment, int minValue, int maxValue, Action<int> callback)
        : base(name, color, value, increment, minValue, maxValue, callback) { }
}

public sealed class FloatElement : NumberElement<float>
{
    internal FloatElement(string name, Color color, float value, float increment, float minValue, float maxValue, Action<float> callback)
        : base(name, color, value, increment, minValue, maxValue, callback) { }
}

public sealed class EnumElement : ValueElement<Enum>
{
    internal EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color, value, callback) { }

    /// <summary>
    /// Moves to the next value of the enum, wrapping after the last.
    /// </summary>
    public override void Press()
    {
        var values = Enum.GetValues(Value.GetType());
        Set((Enum)values.GetValue((Array.IndexOf(values, Value) + 1) % values.Length));
    }
}

/// <summary>
/// Typing changes Value alone; Set types the text and submits it.
/// </summary>
public sealed class StringElement : ValueElement<string>
{
    internal StringElement(string name, Color color, string value, Action<string> callback) : base(name, color, value, callback) { }

    /// <summary>
    /// A press only focuses the field in the game.
    /// </summary>
    public override void Press() { }
}
