// Stand-in for HarmonyX (BepInEx's fork of Harmony, not served): its UnpatchSelf, handed on to Lib.Harmony.
namespace HarmonyLib{public static class HarmonyX{public static void UnpatchSelf(this Harmony harmony)=>harmony.UnpatchAll(harmony.Id);}}
