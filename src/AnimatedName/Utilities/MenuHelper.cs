/*
 * Extension methods that create BoneMenu elements bound to MelonPreferences entries. Each method
 * finds or creates the entry and starts the element at the entry's value. On every change it
 * writes the entry, saves the category to file, and then runs the callback through
 * InvokeActionSafe, so the callback sees the stored value. The internal overloads pass
 * Core.PrefsCategory into the public overloads, which take the category as a parameter.
 */
using System;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace AnimatedName.Utilities;

public static class MenuHelper
{
    /// <summary>
    /// Passing Core.PrefsCategory as the fifth argument selects the public overload that takes a
    /// category.
    /// </summary>
    internal static IntElement CreateIntPref(this Page page, string name, Color color,
        ref MelonPreferences_Entry<int> value, int increment, int minValue, int maxValue,
        Action<int> callback = null, string prefName = null, int prefDefaultValue = 0) =>
        CreateIntPref(page, name, color, ref value, Core.PrefsCategory,
            increment, minValue, maxValue, callback, prefName, prefDefaultValue);

    internal static FloatElement CreateFloatPref(this Page page, string name, Color color,
        ref MelonPreferences_Entry<float> value, float increment, float minValue, float maxValue,
        Action<float> callback = null, string prefName = null, float prefDefaultValue = 0f) =>
        CreateFloatPref(page, name, color, ref value, Core.PrefsCategory,
            increment, minValue, maxValue, callback, prefName, prefDefaultValue);

    internal static BoolElement CreateBoolPref(this Page page, string name, Color color,
        ref MelonPreferences_Entry<bool> value, Action<bool> callback = null,
        string prefName = null, bool prefDefaultValue = false) =>
        CreateBoolPref(page, name, color, ref value, Core.PrefsCategory, callback,
            prefName, prefDefaultValue);

    internal static EnumElement CreateEnumPref<T>(this Page page, string name, Color color,
        ref MelonPreferences_Entry<T> value, Action<System.Enum> callback = null,
        string prefName = null, System.Enum prefDefaultValue = null) where T : System.Enum =>
        CreateEnumPref(page, name, color, ref value, Core.PrefsCategory, callback,
            prefName, prefDefaultValue);

    internal static StringElement CreateStringPref(this Page page, string name, Color color,
        ref MelonPreferences_Entry<string> value, Action<string> callback = null,
        string prefName = null, string prefDefaultValue = null) =>
        CreateStringPref(page, name, color, ref value, Core.PrefsCategory, callback,
            prefName, prefDefaultValue);

    public static IntElement CreateIntPref(this Page page, string name, Color color,
        ref MelonPreferences_Entry<int> value,
        MelonPreferences_Category prefCategory,
        int increment,
        int minValue,
        int maxValue,
        Action<int> callback = null,
        string prefName = null,
        int prefDefaultValue = 0)
    {
        // The entry name defaults to the display name, so two elements with the same name share
        // one entry.
        prefName ??= name;
        // The ref is assigned only when the entry is created. If the category already has the
        // entry, the caller's value must already refer to it, because it is read straight after.
        if (!prefCategory.HasEntry(prefName))
            value = prefCategory.CreateEntry(prefName, prefDefaultValue);

        // Lambdas cannot capture ref parameters, so the entry is copied to a local for the change
        // handler.
        var prefValue = value;
        // Increment, minimum and maximum go straight to the element; this code does not clamp the
        // stored value to them.
        return page.CreateInt(name, color, prefValue.Value, increment, minValue, maxValue,
            x =>
            {
                prefValue.Value = x;
                // Saves on every change, so each step of the control writes the file.
                prefCategory.SaveToFile(false);
                callback?.InvokeActionSafe(x);
            });
    }

    public static FloatElement CreateFloatPref(this Page page, string name, Color color,
        ref MelonPreferences_Entry<float> value,
        MelonPreferences_Category prefCategory,
        float increment,
        float minValue,
        float maxValue,
        Action<float> callback = null,
        string prefName = null,
        float prefDefaultValue = 0f)
    {
        prefName ??= name;
        if (!prefCategory.HasEntry(prefName))
            value = prefCategory.CreateEntry(prefName, prefDefaultValue);

        var prefValue = value;
        return page.CreateFloat(name, color, prefValue.Value, increment, minValue, maxValue,
            x =>
            {
                prefValue.Value = x;
                prefCategory.SaveToFile(false);
                callback?.InvokeActionSafe(x);
            });
    }

    public static BoolElement CreateBoolPref(this Page page, string name, Color color,
        ref MelonPreferences_Entry<bool> value,
        MelonPreferences_Category prefCategory,
        Action<bool> callback = null,
        string prefName = null,
        bool prefDefaultValue = false)
    {
        prefName ??= name;
        if (!prefCategory.HasEntry(prefName))
            value = prefCategory.CreateEntry(prefName, prefDefaultValue);

        var prefValue = value;
        return page.CreateBool(name, color, prefValue.Value, x =>
        {
            prefValue.Value = x;
            prefCategory.SaveToFile(false);
            callback?.InvokeActionSafe(x);
        });
    }

    /// <summary>
    /// The default is cast to T when the entry is created, and each changed System.Enum value is
    /// cast back to T before it is stored.
    /// </summary>
    public static EnumElement CreateEnumPref<T>(this Page page, string name, Color color,
        ref MelonPreferences_Entry<T> value,
        MelonPreferences_Category prefCategory,
        Action<System.Enum> callback = null,
        string prefName = null,
        System.Enum prefDefaultValue = null) where T : System.Enum
    {
        prefName ??= name;
        if (!prefCategory.HasEntry(prefName))
            value = prefCategory.CreateEntry(prefName, (T)(prefDefaultValue ?? default(T)));

        var prefValue = value;
        return page.CreateEnum(name, color, prefValue.Value, x =>
        {
            prefValue.Value = (T)x;
            prefCategory.SaveToFile(false);
            callback?.InvokeActionSafe(x);
        });
    }

    public static StringElement CreateStringPref(this Page page, string name, Color color,
        ref MelonPreferences_Entry<string> value,
        MelonPreferences_Category prefCategory,
        Action<string> callback = null,
        string prefName = null,
        string prefDefaultValue = null)
    {
        prefName ??= name;
        if (!prefCategory.HasEntry(prefName))
            value = prefCategory.CreateEntry(prefName, prefDefaultValue);

        var prefValue = value;
        // The string element is seeded the same way, and its value is assigned from the entry
        // again after creation.
        var element = page.CreateString(name, color, prefValue.Value, x =>
        {
            prefValue.Value = x;
            prefCategory.SaveToFile(false);
            callback?.InvokeActionSafe(x);
        });
        element.Value = value.Value;

        return element;
    }
}
