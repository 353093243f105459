/*
 * Plays a sound-only ping at the player, more often the nearer the source. Update adds each
 * frame's delta to a timer. Once the timer passes an interval, interpolated between the finder's
 * close and distant frequencies by distance as a fraction of Range, it plays the near, medium or
 * far list. EnsureInitialized builds those lists once from the first SE_Finder in ObjectDB; if
 * that fails, the ping stays off.
 */
using System.Linq;
using UnityEngine;

namespace Wispbone
{
    /// <summary>
    /// The wisp's own ping: the Wishbone finder's ping effects, keeping only those that are sound
    /// without particles, played at the player more often the nearer the source is.
    /// </summary>
    internal static class WispPing
    {
        private static bool _initialized;
        private static EffectList _near;
        private static EffectList _medium;
        private static EffectList _far;
        /// <summary>
        /// Defaults until Initialize copies the finder's own frequencies.
        /// </summary>
        private static float _closeInterval = 1f;
        private static float _distantInterval = 5f;

        private static float _timer;

        public static void Update(Player player, Transform source, float dt)
        {
            float distance = source != null
                ? Vector3.Distance(player.transform.position, source.position) : 0f;
            // The timer is reset whenever the ping is silent, so the first ping after it resumes
            // waits a full interval.
            if (!Plugin.Ping.Value || source == null || distance <= Plugin.PingSilentWithin.Value
                || !EnsureInitialized())
            {
                _timer = 0f;
                return;
            }
            // Example: with the default intervals, Range 50 and the source 20 away give a fraction
            // of 0.4, an interval of Lerp(1, 5, 0.4) = 2.6 s and the medium list.
            var rangeFraction = Mathf.Clamp01(distance / Plugin.Range.Value);
            _timer += dt;
            if (_timer < Mathf.Lerp(_closeInterval, _distantInterval, rangeFraction))
            {
                return;
            }
            _timer = 0f;
            // Below 0.2 of range plays near, below 0.6 plays medium, farther plays far.
            var effects = rangeFraction < 0.2f ? _near : rangeFraction < 0.6f ? _medium : _far;
            long start = Timings.Start();
            try
            {
                effects.Create(player.transform.position, player.transform.rotation,
                    player.transform, 1f, -1, default(ZDOID));
            }
            finally
            {
                Timings.Stop(Timings.Ping, start);
            }
        }

        private static bool EnsureInitialized()
        {
            // Tried once, as soon as the ObjectDB exists.
            if (_initialized)
            {
                // Once tried, a null _near means the attempt failed; it is never retried.
                return _near != null;
            }
            // Returns without marking the attempt, so it is tried again on each call until the
            // ObjectDB exists.
            if (ObjectDB.instance == null)
            {
                return false;
            }
            _initialized = true;
            long start = Timings.Start();
            try
            {
                return Initialize();
            }
            finally
            {
                Timings.Stop(Timings.Ping, start);
            }
        }

        private static bool Initialize()
        {
            var finder = ObjectDB.instance.m_StatusEffects.OfType<SE_Finder>().FirstOrDefault();
            if (finder == null)
            {
                ModLog.Warning("Couldn't find the Wishbone's finder effect; the ping is disabled.");
                return false;
            }
            _closeInterval = finder.m_closeFrequency;
            _distantInterval = finder.m_distantFrequency;
            _near = SoundOnly(finder.m_pingEffectNear, "near");
            _medium = SoundOnly(finder.m_pingEffectMed, "medium");
            _far = SoundOnly(finder.m_pingEffectFar, "far");
            // The ping is disabled only when all three lists are empty; a single empty list just
            // plays nothing in its band.
            if (_near.m_effectPrefabs.Length + _medium.m_effectPrefabs.Length
                + _far.m_effectPrefabs.Length == 0)
            {
                ModLog.Warning("The Wishbone's ping has no sound-only effect to borrow; "
                    + "the ping is disabled.");
                _near = null;
            }
            return _near != null;
        }

        private static EffectList SoundOnly(EffectList source, string label)
        {
            // A missing list or missing effects give an empty list rather than null.
            var all = source?.m_effectPrefabs ?? new EffectList.EffectData[0];
            // Keeps prefabs with a ZSFX anywhere in their children, inactive ones included, and no
            // ParticleSystem.
            var sounds = all.Where(e => e != null && e.m_prefab != null
                && e.m_prefab.GetComponentInChildren<ZSFX>(true) != null
                && e.m_prefab.GetComponentInChildren<ParticleSystem>(true) == null).ToArray();
            // The log names every effect prefab and marks those left out as skipped.
            var kept = string.Join(", ", all.Where(e => e != null && e.m_prefab != null)
                .Select(e => e.m_prefab.name + (sounds.Contains(e) ? "" : " (skipped)")).ToArray());
            ModLog.Info($"Ping {label}: " + kept);
            return new EffectList { m_effectPrefabs = sounds };
        }
    }
}
