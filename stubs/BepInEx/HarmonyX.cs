// Stand-in for the part of HarmonyX (the Harmony build BepInEx ships) that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
