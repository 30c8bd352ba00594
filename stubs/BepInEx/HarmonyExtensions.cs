// Stand-in for HarmonyX's Harmony.UnpatchSelf, not the real BepInEx: Lib.Harmony 2.4.3 lacks it, and BepInEx ships HarmonyX.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only the patches this Harmony instance applied.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
