using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Wispbone
{
    /// <summary>
    /// The locations spawned so far, one per zone, with what has loaded inside each dungeon. So
    /// every question "is this dungeon one of the targets?" asks is a dictionary lookup instead
    /// of a trip around the instances: the wisp asks it at every scan, and the report asks it
    /// every second for every dungeon, which is the same hundred sites over and over.
    /// </summary>
    internal static class Sites
    {
        /// <summary>
        /// One record per zone, holding the dungeon revealed there and what has loaded inside it. A
        /// second marker revealed in the same zone overwrites Marker, Portal and the rest.
        /// </summary>
        private sealed class Site
        {
            public ZNetView Marker;
            public int LocationHash;
            public bool HasInterior;
            /// <summary>The portal that leads inside, found once on spawn and cached.</summary>
            public Transform Portal;
            public Target PortalTarget;
            public float SpawnedAt;
            public bool Announced;
            public bool IsLoaded
            {
                get { return Marker != null && Marker.IsValid(); }
            }
            /// <summary>Tracked interiors that are alive, pruned by whoever looks at the list.</summary>
            public readonly List<Target> InsideTargets = new List<Target>();
            /// <summary>Every dungeon instance ticked through, by ID, for the report.</summary>
            public readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
            /// <summary>The same, but the ZNetViews, for looking at what is inside now.</summary>
            public readonly List<ZNetView> Inside = new List<ZNetView>();
            /// <summary>
            /// Starts at float.MinValue so the quiet-time check passes for a dungeon where no
            /// instance has been seen yet.
            /// </summary>
            public float LastNewInside = float.MinValue;
            /// <summary>
            /// -1 is a count Seen can never have, so the first report is never suppressed, and the
            /// "more has loaded" note is left off it.
            /// </summary>
            public int ReportedCount = -1;
        }

        /// <summary>
        /// Keyed by zone, so every lookup is one hash probe. Entries are created on first use by
        /// Get and only removed by Tick.
        /// </summary>
        private static readonly Dictionary<Vector2s, Site> All = new Dictionary<Vector2s, Site>();

        private const float TickInterval = 1f;
        private const float ReportQuietTime = 5f;

        /// <summary>
        /// Starts at zero, so the first Tick in a session runs at once.
        /// </summary>
        private static float _nextTick;

        public static void Clear()
        {
            All.Clear();
        }

        /// <summary>
        /// Called when a location spawns with its marker, one location per zone. The wisp's
        /// search looks only here, so each location is classified once, here.
        /// </summary>
        public static void OnLocationSpawned(LocationProxy proxy, out bool hasInterior, out bool portalFound)
        {
            // Out parameters must be assigned before the early returns below.
            hasInterior = portalFound = false;

            ZNetView marker = proxy.m_nview;
            if (marker == null || !marker.IsValid())
            {
                return;
            }

            GameObject instance = proxy.m_instance;
            if (instance == null)
            {
                return;
            }

            Location location = instance.GetComponent<Location>();
            // Creates the site if this zone has none yet, for example when interior objects loaded
            // before the marker.
            Site site = Get(ZoneSystem.GetZone(proxy.transform.position));
            site.Marker = marker;
            site.LocationHash = marker.GetZDO().GetInt(ZDOVars.s_location);
            site.HasInterior = location != null && location.m_hasInterior;
            // Only dungeons have a portal to lead them to; a location without an interior is
            // approached at its center on foot.
            site.Portal = site.HasInterior ? FindPortal(instance) : null;
            // The wisp is led to the portal, not the location's marker. The marker is still
            // the fallback, for the center of a dungeonless location.
            site.PortalTarget = new Target(
                marker, site.Portal != null ? site.Portal : marker.transform, LocationName(site));
            // Restarts the report's quiet time from this revealing.
            site.SpawnedAt = Time.time;

            // Instances carry over between revealings of a still-loaded zone, and they are
            // counted by zone, not seen from this site, so one left in from before a stage
            // change would read as this dungeon's.
            site.Inside.RemoveAll(v => v == null || !v.IsValid());

            hasInterior = site.HasInterior;
            portalFound = site.Portal != null;
            Announce(site);
        }

        /// <summary>
        /// An interior object is indexed by the dungeon it is inside, which is the same
        /// zone. Returns false for an object outside any dungeon.
        /// </summary>
        public static bool OnInteriorObject(ZDO zdo, ZNetView view, Vector3 position)
        {
            if (!PrefabIndex.Interiors.ContainsKey(zdo.GetPrefab()))
            {
                return false;
            }

            Site site = Get(ZoneSystem.GetZone(position));
            site.Inside.Add(view);
            // HashSet.Add is false for an ID already seen. A reloaded instance therefore neither
            // restarts the quiet time nor raises the count.
            if (site.Seen.Add(zdo.m_uid))
            {
                site.LastNewInside = Time.time;
            }
            return true;
        }

        /// <summary>
        /// A tracked object inside a dungeon, filed with that dungeon's site as soon as it loads
        /// rather than waiting for the next reseed.
        /// </summary>
        public static void AddInsideTarget(Vector3 position, Target target)
        {
            // This can create a site for a zone with no marker. Such a site is never loaded, and
            // Tick drops it once its lists are empty.
            Get(ZoneSystem.GetZone(position)).InsideTargets.Add(target);
        }

        public static void ClearInsideTargets()
        {
            foreach (Site site in All.Values)
            {
                site.InsideTargets.Clear();
            }
        }

        /// <summary>The tracked interiors in that dungeon, or null if that zone has none.</summary>
        public static List<Target> InsideTargetsAt(Vector3 position)
        {
            Site site;
            // This is the site's own list, not a copy. Changes made by the caller are seen here.
            return All.TryGetValue(ZoneSystem.GetZone(position), out site) ? site.InsideTargets : null;
        }

        /// <summary>
        /// Finds the wisps' target: the nearest loaded dungeon entrance it should go to. A
        /// dungeon is a target when its location is tracked, or when it holds a tracked item.
        /// </summary>
        public static int FindNearest(Vector3 from, float range, ref Target best, ref float bestDistance)
        {
            // Counts only the dungeons whose contents had to be walked, not every site visited.
            int dungeons = 0;
            foreach (Site site in All.Values)
            {
                if (!site.IsLoaded || site.PortalTarget == null || !site.PortalTarget.IsAlive)
                {
                    continue;
                }
                float distance = Vector3.Distance(from, site.PortalTarget.Point.position);
                // Strict comparison against the incoming bestDistance. A tie keeps the earlier
                // best, and the caller can seed bestDistance with a candidate found elsewhere.
                if (distance >= range || distance >= bestDistance)
                {
                    continue;
                }

                bool wanted = SourceTable.IsLocationTarget(site.LocationHash, site.Portal != null);
                // An ignored location is never wanted for its contents, though it can still be
                // wanted by IsLocationTarget above.
                if (!wanted && site.Portal != null && !SourceTable.IsIgnoredLocation(site.LocationHash))
                {
                    dungeons++;
                    wanted = HasTrackedInside(site);
                }
                if (!wanted)
                {
                    continue;
                }
                best = site.PortalTarget;
                bestDistance = distance;
            }
            return dungeons;
        }

        public static void AnnounceTrackedLocations()
        {
            foreach (Site site in All.Values)
            {
                if (site.IsLoaded)
                {
                    Announce(site);
                }
            }
        }

        /// <summary>
        /// Drops zones that have no dungeon, nothing inside and no loaded marker, so the table
        /// does not grow without bound over a long session.
        /// </summary>
        public static void Tick()
        {
            // Runs at most once per TickInterval, and not at all while there is no scene.
            if (Time.time < _nextTick || ZNetScene.instance == null)
            {
                return;
            }
            _nextTick = Time.time + TickInterval;

            // The table is built before the IsLocationTarget and IsIgnoredLocation checks reached
            // from Describe.
            SourceTable.EnsureBuilt();

            long started = Timings.Start();
            int reports = 0;
            try
            {
            // Keys are collected and removed after the loop, because removing from a Dictionary
            // while enumerating it throws.
            List<Vector2s> emptyZones = null;
            foreach (KeyValuePair<Vector2s, Site> pair in All)
            {
                Site site = pair.Value;
                // A site without an interior is only pruned. A site with an interior is never
                // removed here.
                if (!site.HasInterior)
                {
                    if (!site.IsLoaded && site.Seen.Count == 0 && site.InsideTargets.Count == 0)
                    {
                        if (emptyZones == null)
                        {
                            emptyZones = new List<Vector2s>();
                        }
                        emptyZones.Add(pair.Key);
                    }
                    continue;
                }

                // The report waits until instances stop appearing, so count and listing
                // arrive together instead of seconds apart.
                if (!Plugin.LogDungeons.Value || reports > 0 || !site.IsLoaded
                    || site.Seen.Count == site.ReportedCount
                    || Time.time - site.SpawnedAt < ReportQuietTime
                    || Time.time - site.LastNewInside < ReportQuietTime)
                {
                    continue;
                }
                ModLog.Info(Describe(site));
                site.ReportedCount = site.Seen.Count;
                reports++;
            }
            if (emptyZones != null)
            {
                foreach (Vector2s zone in emptyZones)
                {
                    All.Remove(zone);
                }
            }
            }
            finally
            {
                // In finally, so the timing is recorded even when building a report throws.
                Timings.Stop(Timings.Report, started, count: reports);
            }
        }

        private static Site Get(Vector2s zone)
        {
            Site site;
            if (!All.TryGetValue(zone, out site))
            {
                All[zone] = site = new Site();
            }
            return site;
        }

        /// <summary>
        /// The portal that is up here, not down there: a dungeon has portals down inside it
        /// that point back out, and those are never what a wisp means to lead to.
        /// </summary>
        private static Transform FindPortal(GameObject instance)
        {
            // Returns the first qualifying teleport, in GetComponentsInChildren order.
            foreach (Teleport teleport in instance.GetComponentsInChildren<Teleport>())
            {
                if (teleport.m_targetPoint != null
                    && !Character.InInterior(teleport.transform.position)
                    && Character.InInterior(teleport.m_targetPoint.transform.position))
                {
                    return teleport.transform;
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the dungeon holds a tracked item, by walking the targets the classifier
        /// collected there. Interior items are synced when the player is close and destroyed
        /// when they leave, so the list holds what is loaded now, which is what decides.
        /// </summary>
        private static bool HasTrackedInside(Site site)
        {
            List<Target> inside = site.InsideTargets;
            // Walks backwards so RemoveAt does not shift an unvisited entry into the current
            // index.
            for (int i = inside.Count - 1; i >= 0; i--)
            {
                Target target = inside[i];
                if (!target.IsAlive)
                {
                    inside.RemoveAt(i);
                    continue;
                }
                if (target.IsWanted)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Announce(Site site)
        {
            // Only a tracked location with no interior is announced, and only once per site.
            // Announced is never reset, so a later Reseed does not repeat it.
            if (site.HasInterior || site.Announced
                || !SourceTable.IsLocationTarget(site.LocationHash, false))
            {
                return;
            }

            site.Announced = true;
            Vector3 at = site.Marker.transform.position;
            ModLog.Info(string.Format("Tracked location {0} at ({1:0}, {2:0}) has no portal, so the wisp goes to its center.",
                LocationName(site), at.x, at.z));
        }

        private static string LocationName(Site site)
        {
            string name;
            // An unknown hash is shown as "#" followed by the number.
            return PrefabIndex.Locations.TryGetValue(site.LocationHash, out name)
                ? name : string.Format("#{0}", site.LocationHash);
        }

        /// <summary>
        /// One line on what is inside a dungeon once it has loaded, so listing the sources the
        /// targets come from answers itself: why the wisp is, or isn't, drawn to a dungeon.
        /// Reported once five seconds have passed
        /// without the dungeon gaining an instance, so it lands with the count instead of
        /// seconds behind it.
        /// </summary>
        private static string Describe(Site site)
        {
            Vector3 at = site.Marker.transform.position;
            // The distance is measured from the marker to the portal. A portal 40 m down the
            // entrance path reads "portal found 40 m from its center".
            string portal = site.Portal != null
                ? string.Format("portal found {0:0} m from its center", Vector3.Distance(at, site.Portal.position))
                : "no portal found";
            // Targets whose instance is gone stay in the list until something looks at it, which
            // for a dungeon the wisp never searched is the report itself.
            site.InsideTargets.RemoveAll(t => !t.IsAlive);
            // Two wanted pickups named "Ruby (Ruby)" become one entry, "Ruby (Ruby) x2".
            string[] wanted = site.InsideTargets.Where(t => t.IsWanted)
                // Two objects of one kind are listed once, with a count.
                .GroupBy(t => t.Describe())
                .OrderBy(g => g.Key)
                .Select(g => g.Count() > 1 ? string.Format("{0} x{1}", g.Key, g.Count()) : g.Key)
                .ToArray();
            string status;
            if (SourceTable.IsLocationTarget(site.LocationHash, site.Portal != null))
            {
                status = "a target (tracked by ID, or FindDungeons)";
            }
            else if (site.Portal != null && wanted.Length > 0
                && !SourceTable.IsIgnoredLocation(site.LocationHash))
            {
                status = "a target (tracked items inside)";
            }
            else
            {
                status = "not a target";
            }
            string list = wanted.Length > 0 ? string.Join(", ", wanted) : "nothing";
            // Set once the site has been reported before, since ReportedCount stays -1 until then.
            string grew = site.ReportedCount >= 0 ? " More has loaded since the last report." : "";
            return string.Format("Dungeon {0} at ({1:0}, {2:0}): {3}; {4}.{5} ",
                    LocationName(site), at.x, at.z, portal, status, grew)
                + "Tracked inside: " + list + ". Loaded inside: " + DescribeInside(site) + ".";
        }

        /// <summary>
        /// The instances that are inside the dungeon right now, worked out from their ZDOs
        /// rather than from the targets the wisps collect, so it reports what the zone is
        /// doing and not only what the Tracked setting asks for.
        /// </summary>
        private static string DescribeInside(Site site)
        {
            // Views whose instance was destroyed since they were added are dropped before
            // counting.
            site.Inside.RemoveAll(v => v == null || !v.IsValid());

            var chests = new SortedDictionary<string, Group>();
            var pickups = new SortedDictionary<string, Group>();
            var pickables = new SortedDictionary<string, Group>();
            foreach (ZNetView view in site.Inside)
            {
                ZDO zdo = view.GetZDO();
                PrefabIndex.Interior interior;
                if (!PrefabIndex.Interiors.TryGetValue(zdo.GetPrefab(), out interior))
                {
                    continue;
                }

                switch (interior.Kind)
                {
                        // A chest knows what it holds: the same inventory the classifier reads.
                        case PrefabIndex.Kind.Chest:
                        {
                            Group group = GroupFor(chests, interior.Name);
                            group.Note = ChestTypeLabel(interior.ChestType);
                            // A nonzero creator marks a chest placed by a player.
                            if (zdo.GetLong(ZDOVars.s_creator) != 0)
                            {
                                group.Built++;
                            }
                            Container container = view.GetComponent<Container>();
                            Inventory inventory = container != null ? container.GetInventory() : null;
                            List<ItemDrop.ItemData> items = inventory != null
                                ? inventory.GetAllItems() : new List<ItemDrop.ItemData>();
                            if (items.Count > 0)
                            {
                                group.Holding++;
                            }
                            foreach (ItemDrop.ItemData item in items)
                            {
                                // Falls back to the shared name when the item has no drop prefab.
                                // Stacks of one item add up, so 20 and 10 coins give 30.
                                group.Add(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name,
                                    item.m_stack);
                            }
                            break;
                        }
                        case PrefabIndex.Kind.Pickup:
                        {
                            Group group = GroupFor(pickups, interior.Name);
                            PickableItem pickup = view.GetComponent<PickableItem>();
                            if (pickup != null && pickup.m_itemPrefab != null)
                            {
                                group.Add(pickup.m_itemPrefab.name, pickup.m_stack);
                            }
                            break;
                        }
                        case PrefabIndex.Kind.Pickable:
                        {
                            Group group = GroupFor(pickables, interior.Name);
                            Pickable pickable = view.GetComponent<Pickable>();
                            if (pickable == null)
                            {
                                break;
                            }
                            group.Note = pickable.m_respawnTimeMinutes > 0f ? "regrows" : "one-time";
                            if (pickable.m_picked)
                            {
                                group.Picked++;
                            }
                            if (pickable.m_itemPrefab != null)
                            {
                                // Adds zero, only to record the item name. Pickables list names,
                                // not amounts.
                                group.Add(pickable.m_itemPrefab.name, 0);
                            }
                            break;
                        }
                    }
            }

            var parts = new List<string>();
            if (chests.Count > 0)
            {
                parts.Add("chests " + string.Join(", ",
                    chests.Select(c => DescribeChests(c.Key, c.Value)).ToArray()));
            }
            if (pickups.Count > 0)
            {
                parts.Add("pickups " + string.Join(", ",
                    pickups.Select(p => string.Format("{0} x{1}: {2}", p.Key, p.Value.Count,
                        DescribeItems(p.Value))).ToArray()));
            }
            if (pickables.Count > 0)
            {
                parts.Add("pickables " + string.Join(", ",
                    pickables.Select(p => string.Format("{0} x{1} ({2}, {3} picked): {4}",
                        p.Key, p.Value.Count, p.Value.Note, p.Value.Picked,
                        string.Join(", ", p.Value.Items.Keys.ToArray()))).ToArray()));
            }
            return parts.Count > 0 ? string.Join("; ", parts.ToArray()) : "nothing yet";
        }

        /// <summary>
        /// A group that also counts its members, which is its own counter rather than whatever
        /// the items below it happen to sum to.
        /// </summary>
        private static Group GroupFor(SortedDictionary<string, Group> groups, string name)
        {
            Group group;
            if (!groups.TryGetValue(name, out group))
            {
                groups[name] = group = new Group();
            }
            // Counts one member per call, so this must be called exactly once per instance.
            group.Count++;
            return group;
        }

        private static string DescribeChests(string name, Group group)
        {
            string built = group.Built > 0 ? string.Format(", {0} built by a player", group.Built) : "";
            string holding = group.Holding > 0
                ? string.Format("{0} holding {1}", group.Holding, DescribeItems(group))
                : "all empty";
            return string.Format("{0} x{1} ({2}{3}): {4}", name, group.Count, group.Note, built, holding);
        }

        private static string DescribeItems(Group group)
        {
            if (group.Items.Count == 0)
            {
                return "nothing";
            }
            // An amount over one is shown with a count, as in "Coins x30, Ruby".
            return string.Join(", ", group.Items.Select(i => i.Value > 1
                ? string.Format("{0} x{1}", i.Key, i.Value) : i.Key).ToArray());
        }

        private static string ChestTypeLabel(PrefabIndex.ChestType type)
        {
            switch (type)
            {
                case PrefabIndex.ChestType.Buildable:
                    return "on a build menu";
                case PrefabIndex.ChestType.Tombstone:
                    return "tombstone";
                case PrefabIndex.ChestType.SpillCrate:
                    return "spill crate";
                default:
                    return "world chest";
            }
        }

        private sealed class Group
        {
            public int Count;
            public int Holding;
            public int Built;
            public int Picked;
            public string Note = "";
            public readonly SortedDictionary<string, int> Items = new SortedDictionary<string, int>();

            public void Add(string item, int amount)
            {
                int current;
                // When the item is missing, TryGetValue leaves current at 0, so the first Add
                // stores the amount itself.
                Items.TryGetValue(item, out current);
                Items[item] = current + amount;
            }
        }
    }
}
