/*
 * A plain stand-in for the one member of HarmonyX, the Harmony that BepInEx ships, that the
 * plug-in calls and Lib.Harmony lacks. Everything else is the real Lib.Harmony.
 */
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>
    /// Removes only the patches made under this instance's id.
    /// </summary>
    public static void UnpatchSelf(this Harmony harmony)
    {
        harmony.UnpatchAll(harmony.Id);
    }
}
