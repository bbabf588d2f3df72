/*
 * Thin wrappers over Unity's system copy buffer; ContainsText treats both null and empty as no
 * text.
 */
using UnityEngine;

namespace AnimatedName.Utilities;

public class Clipboard
{
    internal static void SetText(string text)
    {
        GUIUtility.systemCopyBuffer = text;
    }

    internal static bool ContainsText()
    {
        return !string.IsNullOrEmpty(GUIUtility.systemCopyBuffer);
    }

    internal static string GetText()
    {
        return GUIUtility.systemCopyBuffer;
    }
}
