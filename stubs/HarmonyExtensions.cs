// Stand-in for UnpatchSelf(), which the mod loader's own Harmony build has and the served Lib.Harmony
// lacks: it hands on to UnpatchAll with the instance's own ID.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
