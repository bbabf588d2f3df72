/*
 * Stand-in for the one HarmonyX call the mod makes that Lib.Harmony lacks: the loader ships
 * HarmonyX, which can undo all of one instance's patches in one call.
 */
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
