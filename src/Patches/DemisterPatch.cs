using HarmonyLib;
using UnityEngine;

namespace Wispbone.Patches
{
    /// <summary>
    /// Steers the ball of the local player's wisp light after the game's own follow has moved it: it
    /// hovers over a target within HoverDistance, leans out toward one farther off, and is left to the
    /// game when there is none. Then the ping.
    /// </summary>
    [HarmonyPatch(typeof(SE_Demister), "UpdateStatusEffect")]
    internal static class DemisterPatch
    {
        private const float HoverHeight = 2f;
        private const float Lean = 2.5f;

        /// <summary>
        /// Faster than the game's follow, so the ball holds its place against it.
        /// </summary>
        private const float Speed = 10f;

        private static void Postfix(SE_Demister __instance, float dt)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.Enabled.Value || __instance.m_ballInstance == null || __instance.m_character != player)
            {
                return;
            }
            long start = Timings.Start();
            try
            {
                Vector3 at = player.transform.position;
                Transform source = SourceTracker.GetNearest(at);
                if (source != null)
                {
                    float hover = Plugin.HoverDistance.Value;
                    Vector3 goal = hover > 0f && Vector3.Distance(at, source.position) <= hover
                        ? source.position + Vector3.up * HoverHeight
                        : at + __instance.m_offset + (source.position - at).normalized * Lean;
                    Transform ball = __instance.m_ballInstance.transform;
                    ball.position = Vector3.MoveTowards(ball.position, goal, Speed * dt);
                }
                // Every update, with no source too, so the ping falls quiet.
                WispPing.Update(player, source, dt);
            }
            finally
            {
                Timings.Stop(Timings.Wisp, start);
            }
        }
    }
}
