using System.Collections.Generic;
using UnityEngine;

namespace Wispbone
{
    internal static class SourceTracker
    {
        private const float ScanInterval = 1f;

        private static float _nextScan;
        private static Target _nearest;
        // Whether the player was inside a dungeon at the last scan. A crossing forces the next scan,
        // so that targets from the other side aren't carried over.
        private static bool _wasInside;

        /// <summary>
        /// The nearest source, refreshed about once a second, or sooner when the current one is gone
        /// or no longer wanted, or the player enters or leaves a dungeon.
        /// </summary>
        public static Transform GetNearest(Vector3 from)
        {
            // Measured each call, not only at scans, so crossing into or out of a dungeon is
            // caught on the same frame.
            bool inside = Character.InInterior(from);
            bool stale = _nearest != null && (!_nearest.IsAlive || !_nearest.IsWanted);
            if (Time.time >= _nextScan || stale || inside != _wasInside)
            {
                _wasInside = inside;
                // Set before the scan so the next regular scan is one second after this one,
                // whatever triggered it.
                _nextScan = Time.time + ScanInterval;
                _nearest = Scan(from);
            }
            // Checked again here because a target can die between scans; null means nothing to
            // point at.
            return _nearest != null && _nearest.IsAlive ? _nearest.Point : null;
        }

        private static Target Scan(Vector3 from)
        {
            SourceTable.EnsureBuilt();
            if (ZNetScene.instance == null || !SourceTable.TracksAnything)
            {
                return null;
            }
            // Inside a dungeon only that dungeon's targets are scanned.
            bool inside = Character.InInterior(from);
            // Inside a dungeon the world-wide registry is never read.
            var targets = inside ? Sites.InsideTargetsAt(from) : SourceRegistry.Targets;
            int targetCount = targets == null ? 0 : targets.Count;
            // Reset here so the counters after each search tell how many chests that search
            // re-read.
            ChestTarget.Reads = 0;
            int chestsReread = 0;
            long start = Timings.Start();
            try
            {
                float range = Plugin.Range.Value;
                Target best = null;
                float bestDistance = float.MaxValue;
                if (targets != null)
                {
                    FindNearest(targets, from, range, ref best, ref bestDistance);
                }
                // Taken before the location search, whose own chest reads go to DungeonCheck
                // instead.
                chestsReread = ChestTarget.Reads;
                if (!inside)
                {
                    FindNearestLocation(from, range, ref best, ref bestDistance);
                }
                return best;
            }
            finally
            {
                Timings.Stop(Timings.Scan, start, items: targetCount, count: chestsReread);
            }
        }

        /// <summary>
        /// Removes dead targets as it goes: a container that no longer exists or a drop bag that has
        /// been picked up is never useful again.
        /// </summary>
        private static void FindNearest(List<Target> targets, Vector3 from, float range,
            ref Target best, ref float bestDistance)
        {
            // Walks backwards so RemoveAt doesn't skip the element after each removal.
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                var target = targets[i];
                if (!target.IsAlive)
                {
                    targets.RemoveAt(i);
                    continue;
                }
                float distance = Vector3.Distance(from, target.Point.position);
                // Strictly less than both range and the best so far, so on a tie the target met
                // first keeps the place.
                if (distance >= range || distance >= bestDistance || !target.IsWanted)
                {
                    continue;
                }
                best = target;
                bestDistance = distance;
            }
        }

        /// <summary>
        /// Outside a dungeon, placed locations are checked as well.
        /// </summary>
        private static void FindNearestLocation(Vector3 from, float range,
            ref Target best, ref float bestDistance)
        {
            int readsBefore = ChestTarget.Reads;
            long start = Timings.Start();
            int dungeons = 0;
            try
            {
                // Sites.FindNearest returns how many dungeons it had to look inside; they are
                // reported as "dungeons looked inside".
                dungeons = Sites.FindNearest(from, range, ref best, ref bestDistance);
            }
            finally
            {
                Timings.Stop(Timings.DungeonCheck, start,
                    count: dungeons, count2: ChestTarget.Reads - readsBefore);
            }
        }
    }
}
