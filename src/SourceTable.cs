/*
 * Turns the Tracked and IgnoredSources name lists into hash sets that the rest of the mod queries
 * by prefab hash. These sets record which prefabs are sources, which objects were named directly,
 * which items are tracked, which containers and locations are ignored and which locations are
 * tracked. Rebuild clears every set and, once PrefabIndex has been built, fills them in BuildTable
 * from the index's items, objects, droppers, swaps, interiors and locations, then reseeds
 * SourceRegistry. MarkDirty only records when an edit happened; EnsureBuilt, called from the scan,
 * rebuilds once edits have been quiet for SettleTime seconds.
 */
using System.Collections.Generic;
using System.Linq;

namespace Wispbone
{
    internal static class SourceTable
    {
        /// <summary>
        /// Hashes of every source prefab that IgnoredSources does not match; SourceNames maps the
        /// same hashes back to their prefab names for display.
        /// </summary>
        private static readonly HashSet<int> SourceHashes =
            new HashSet<int>();
        private static readonly Dictionary<int, string> SourceNames =
            new Dictionary<int, string>();
        /// <summary>
        /// The subset of source hashes whose prefab was named directly in Tracked, as opposed to
        /// prefabs that only drop, or break into, something tracked.
        /// </summary>
        private static readonly HashSet<int> TrackedObjects =
            new HashSet<int>();
        /// <summary>
        /// Compared ignoring case, so IsTrackedItem matches whatever case the caller uses.
        /// </summary>
        private static readonly HashSet<string> TrackedItems =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys from PrefabIndex.Interiors whose name matches IgnoredSources; pickables are never
        /// added.
        /// </summary>
        private static readonly HashSet<int> IgnoredContainers =
            new HashSet<int>();
        /// <summary>
        /// A location matching both lists lands only in IgnoredLocations, because BuildTable checks
        /// the ignored list first.
        /// </summary>
        private static readonly HashSet<int> TrackedLocations = new HashSet<int>();
        private static readonly HashSet<int> IgnoredLocations = new HashSet<int>();

        /// <summary>
        /// Seconds without a further MarkDirty before EnsureBuilt will rebuild.
        /// </summary>
        private const float SettleTime = 1f;

        private static bool _dirty;
        private static float _lastEdit;

        public static bool IsSource(int prefabHash) => SourceHashes.Contains(prefabHash);

        /// <summary>
        /// Unknown hashes fall back to "#" followed by the number, so a name is always returned.
        /// </summary>
        public static string SourceName(int prefabHash) =>
            SourceNames.TryGetValue(prefabHash, out var name) ? name : ("#" + prefabHash);

        public static bool IsTrackedObject(int prefabHash) => TrackedObjects.Contains(prefabHash);

        public static bool IsTrackedItem(string item) => TrackedItems.Contains(item);

        public static bool TracksItems => TrackedItems.Count > 0;

        public static bool IsIgnoredContainer(int prefabHash) =>
            IgnoredContainers.Contains(prefabHash);

        /// <summary>
        /// Whether a location is a target: tracked by name, or any with a portal while FindDungeons
        /// is on. Ignored locations never are.
        /// </summary>
        public static bool IsLocationTarget(int locationHash, bool hasPortal)
        {
            if (IgnoredLocations.Contains(locationHash))
            {
                return false;
            }
            return TrackedLocations.Contains(locationHash)
                || (hasPortal && Plugin.FindDungeons.Value);
        }

        public static bool IsIgnoredLocation(int locationHash) =>
            IgnoredLocations.Contains(locationHash);

        /// <summary>
        /// True whenever FindDungeons is on, even with every set empty, so the scan still runs and
        /// can find portal locations.
        /// </summary>
        public static bool TracksAnything =>
            SourceHashes.Count > 0 || TrackedItems.Count > 0 || TrackedLocations.Count > 0
            || Plugin.FindDungeons.Value;

        /// <summary>
        /// Only notes the time; the rebuild waits until edits have settled.
        /// </summary>
        public static void MarkDirty()
        {
            _dirty = true;
            // Each edit pushes this time forward, so a burst of edits leads to a single rebuild.
            _lastEdit = UnityEngine.Time.realtimeSinceStartup;
        }

        // Called by the scan rather than started as a timer.
        public static void EnsureBuilt()
        {
            // Example: edits at 10.0 s and 10.6 s of real time rebuild on the first call at or
            // after 11.6 s; calls before that return without doing anything.
            if (_dirty && UnityEngine.Time.realtimeSinceStartup - _lastEdit >= SettleTime)
            {
                Rebuild();
            }
        }

        public static void Rebuild()
        {
            // Everything is cleared before the index check, so without an index every query
            // answers as if nothing were tracked instead of answering from the old lists.
            _dirty = false;
            SourceHashes.Clear();
            SourceNames.Clear();
            TrackedObjects.Clear();
            TrackedItems.Clear();
            IgnoredContainers.Clear();
            TrackedLocations.Clear();
            IgnoredLocations.Clear();
            // Before the world index exists there are no names to match against; the registry is
            // still reseeded, against the now empty table.
            if (!PrefabIndex.Built)
            {
                SourceRegistry.Reseed();
                return;
            }
            long start = Timings.Start();
            try
            {
                // The table is filled before Reseed, so the registry sees the new sets; the timing
                // records how many source hashes resulted.
                BuildTable();
                SourceRegistry.Reseed();
            }
            finally
            {
                Timings.Stop(Timings.Rebuild, start, items: SourceHashes.Count);
            }
        }

        private static void BuildTable()
        {
            var tracked = new NameMatcher(Plugin.Tracked.Value);
            var ignored = new NameMatcher(Plugin.IgnoredSources.Value);
            // An entry that matches everything is warned about and dropped, so it selects no
            // items, objects or locations and LogMatches never reports it.
            tracked.Entries.RemoveAll(entry =>
            {
                if (entry.MatchesEverything)
                {
                    ModLog.Warning($"Skipping '{entry.Text}' in Tracked: it would make everything a "
                        + "target.");
                }
                return entry.MatchesEverything;
            });
            // Both sets compare case-insensitively, so the later Contains checks against drop
            // lists and source keys ignore case.
            var trackedItems = new HashSet<string>(
                PrefabIndex.Items.Where(tracked.IsMatch), System.StringComparer.OrdinalIgnoreCase);
            var trackedObjects = new HashSet<string>(
                PrefabIndex.Objects.Where(tracked.IsMatch), System.StringComparer.OrdinalIgnoreCase);
            // Keyed by prefab name; each Source gathers the tracked items it can yield and a Kind
            // saying how. A tracked item is first its own source, lying on the ground.
            var sources = new Dictionary<string, Source>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var item in trackedItems)
            {
                sources[item] = new Source { Kind = "on the ground" };
                sources[item].Items.Add(item);
            }
            // A dropper becomes a source once any of its lists holds a tracked item. Its Kind
            // comes from the first such list, and later lists only add items.
            foreach (var dropper in PrefabIndex.Droppers)
            {
                foreach (var list in dropper.Lists)
                {
                    foreach (var item in list.Items)
                    {
                        if (!trackedItems.Contains(item))
                        {
                            continue;
                        }
                        if (!sources.TryGetValue(dropper.Name, out var source))
                        {
                            sources[dropper.Name] = source =
                                new Source { Kind = list.Kind };
                        }
                        source.Items.Add(item);
                    }
                }
            }
            // A named object is its own source whether or not anything drops from it. With drops it
            // keeps them.
            foreach (var name in trackedObjects)
            {
                // A named object that is already a source keeps its drop kind and items; otherwise
                // it gets an empty item set.
                if (!sources.ContainsKey(name))
                {
                    sources[name] = new Source { Kind = "tracked by ID" };
                }
            }
            // Before the ignored filter rather than after it, so that ignoring the broken rock doesn't
            // also tell the intact one to ignore itself.
            bool again = true;
            // Passes repeat until one adds nothing, so chains resolve. If A breaks into B, B
            // breaks into C, and only C is a source, one pass adds B and a later pass adds A. Each
            // intact prefab takes a copy of the items of the first broken form listed in Becomes
            // that is a source.
            while (again)
            {
                again = false;
                foreach (var swap in PrefabIndex.Swaps)
                {
                    // An intact prefab that is already a source is left alone. Because of this
                    // check a pass never adds the same key twice, which lets the loop end.
                    if (sources.ContainsKey(swap.Intact))
                    {
                        continue;
                    }
                    foreach (var becomes in swap.Becomes)
                    {
                        if (!sources.TryGetValue(becomes, out var broken))
                        {
                            continue;
                        }
                        var source = new Source { Kind = "breakable, becomes " + becomes };
                        source.Items.UnionWith(broken.Items);
                        sources[swap.Intact] = source;
                        again = true;
                        break;
                    }
                }
            }
            // Ignored names are left out only here, after all sources and swaps have been worked
            // out.
            foreach (var pair in sources)
            {
                if (ignored.IsMatch(pair.Key))
                {
                    continue;
                }
                // Names are stored by GetStableHashCode, so lookups must use the same hash of the
                // prefab name.
                int hash = pair.Key.GetStableHashCode();
                SourceHashes.Add(hash);
                SourceNames[hash] = pair.Key;
                if (trackedObjects.Contains(pair.Key))
                {
                    TrackedObjects.Add(hash);
                }
            }
            // Every matched item is kept even when all of its sources are ignored, so
            // IsTrackedItem still answers true for it.
            TrackedItems.UnionWith(trackedItems);
            foreach (var entry in PrefabIndex.Interiors)
            {
                if (entry.Value.Kind != PrefabIndex.Kind.Pickable && ignored.IsMatch(entry.Value.Name))
                {
                    IgnoredContainers.Add(entry.Key);
                }
            }
            foreach (var entry in PrefabIndex.Locations)
            {
                // Checked before the tracked list, so being ignored wins over being tracked.
                if (ignored.IsMatch(entry.Value))
                {
                    IgnoredLocations.Add(entry.Key);
                }
                else if (tracked.IsMatch(entry.Value))
                {
                    TrackedLocations.Add(entry.Key);
                }
            }
            // Runs last because its summary reads the counts of TrackedObjects and SourceHashes.
            LogMatches(tracked, ignored, trackedItems, trackedObjects, sources);
        }

        private static void LogMatches(NameMatcher tracked, NameMatcher ignored,
            HashSet<string> trackedItems, HashSet<string> trackedObjects,
            Dictionary<string, Source> sources)
        {
            // Only entries that survived the match-everything filter are reported.
            foreach (var entry in tracked.Entries)
            {
                // Matched against the item's family as well as its ID.
                var items = trackedItems
                    .Where(item => entry.IsMatch(item, NameMatcher.Family(item)))
                    .OrderBy(item => item, System.StringComparer.OrdinalIgnoreCase).ToList();
                var objects = Matches(entry, trackedObjects, ignored);
                var locations = Matches(entry, PrefabIndex.Locations.Values, ignored);
                // An entry that matches no tracked item, tracked object or indexed location is
                // probably a mistyped ID.
                if (items.Count == 0 && objects.Count == 0 && locations.Count == 0)
                {
                    ModLog.Warning($"No item, object or location called '{entry.Text}'. Check the "
                        + "ID in Tracked.");
                }
                if (objects.Count > 0)
                {
                    ModLog.Info($"Objects matching '{entry.Text}': " + string.Join(", ", objects));
                }
                if (locations.Count > 0)
                {
                    ModLog.Info($"Locations matching '{entry.Text}': " + string.Join(", ", locations));
                }
                foreach (var item in items)
                {
                    // Lists every source of the item, ignored ones included and marked, with the
                    // Kind showing how each yields it.
                    var which = sources.Where(s => s.Value.Items.Contains(item))
                        .Select(s => s.Key + " (" + s.Value.Kind + ")"
                            + (ignored.IsMatch(s.Key) ? " [ignored]" : ""))
                        .ToArray();
                    ModLog.Info($"Sources of {item}: " + string.Join(", ", which));
                }
            }
            // The object and source counts leave out ignored prefabs, while the item count does
            // not.
            string carried = trackedItems.Count > 0
                ? ", world chests and pickups holding any of them" : "";
            string dungeons = Plugin.FindDungeons.Value ? ", plus every dungeon (FindDungeons)" : "";
            ModLog.Info($"Tracking {trackedItems.Count} items, {TrackedObjects.Count} object types, "
                + $"{SourceHashes.Count} source types{carried}, "
                + $"and {TrackedLocations.Count} location types{dungeons}.");
        }

        /// <summary>
        /// Sorted case-insensitively; ids that IgnoredSources matches are kept but suffixed with
        /// "[ignored]".
        /// </summary>
        private static List<string> Matches(NameMatcher.Entry entry,
            IEnumerable<string> ids, NameMatcher ignored) =>
            ids.Where(id => entry.IsMatch(id, NameMatcher.Family(id)))
                .OrderBy(id => id, System.StringComparer.OrdinalIgnoreCase)
                .Select(id => ignored.IsMatch(id) ? id + " [ignored]" : id).ToList();

        /// <summary>
        /// One candidate source under construction: the tracked items it yields and a short text
        /// saying how.
        /// </summary>
        private sealed class Source
        {
            public readonly HashSet<string> Items =
                new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            public string Kind;
        }
    }
}
