using HarmonyLib;

namespace Wispbone.Patches
{
    /// <summary>
    /// Fires when the world starts: warms up the mod's methods, clears the known sites and builds
    /// the prefab index and the source table.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    internal static class ZoneSystemStartPatch
    {
        /// <summary>
        /// Order matters: known sites are cleared before the index is built, and the index comes
        /// before the table.
        /// </summary>
        private static void Postfix()
        {
            WarmUp.Run();
            Sites.Clear();
            // The index goes first because the table is built from it.
            PrefabIndex.Build();
            SourceTable.Rebuild();
        }
    }

    [HarmonyPatch(typeof(LocationProxy), "SpawnLocation")]
    internal static class LocationProxySpawnPatch
    {
        private static void Postfix(LocationProxy __instance, bool __result)
        {
            // A location that didn't spawn has nothing to record.
            if (!__result)
            {
                return;
            }
            long start = Timings.Start();
            bool dungeon = false;
            bool portal = false;
            try
            {
                Sites.OnLocationSpawned(__instance, out dungeon, out portal);
            }
            finally
            {
                Timings.Stop(Timings.LocationLoad, start,
                    count: dungeon ? 1 : 0, count2: portal ? 1 : 0);
            }
        }
    }
}
