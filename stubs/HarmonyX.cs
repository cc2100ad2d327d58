// Stand-in for the one member of HarmonyX (the Harmony that the mod loader ships) that the plug-in
// calls and Lib.Harmony lacks: UnpatchSelf removes this instance's patches.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
