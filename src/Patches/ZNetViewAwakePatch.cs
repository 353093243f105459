using HarmonyLib;
using UnityEngine;

namespace Wispbone.Patches
{
    /// <summary>
    /// Fires for every instance as it gets its ZNetView: files it as a target, and an interior one
    /// with its dungeon's site as well.
    /// </summary>
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class ZNetViewAwakePatch
    {
        private static void Postfix(ZNetView __instance)
        {
            // A view without its ZDO has no prefab or position to go by.
            if (!__instance.IsValid())
            {
                return;
            }
            long start = Timings.Start();
            bool filed = false;
            try
            {
                ZDO zdo = __instance.GetZDO();
                Vector3 position = zdo.GetPosition();
                bool inInterior = Character.InInterior(position);
                filed = SourceRegistry.OnInstanceAdded(zdo, __instance, position, inInterior);
                if (inInterior && Sites.OnInteriorObject(zdo, __instance, position))
                {
                    filed = true;
                }
            }
            finally
            {
                Timings.Stop(Timings.ObjectLoad, start, count: filed ? 1 : 0);
            }
        }
    }
}
