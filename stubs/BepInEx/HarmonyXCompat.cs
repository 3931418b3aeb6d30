// Stand-in for HarmonyX (the Harmony that BepInEx 5 ships): its Harmony.UnpatchSelf(), which Lib.Harmony lacks,
// handed on to Lib.Harmony's UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
