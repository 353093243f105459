using System.Collections.Generic;
using UnityEngine;

namespace Wispbone
{
    /// <summary>
    /// The wisp's targets outside dungeons, derived from the prefab classification. A target
    /// inside a dungeon goes to its site, and a dungeon's portal is a target of Sites.
    /// </summary>
    internal static class SourceRegistry
    {
        private static readonly List<Target> Live = new List<Target>();

        /// <summary>
        /// The live list itself, not a copy. Reseed clears it in place, which callers holding it
        /// will see.
        /// </summary>
        public static List<Target> Targets
        {
            get { return Live; }
        }

        /// <summary>
        /// Called for every instance as it gets its ZNetView. An item inside a dungeon is
        /// found while its chunk is near, which may be the moment the player walks in, so it
        /// becomes a target here rather than from a scan of the world. Returns false when the
        /// prefab is not one the registry classifies.
        /// </summary>
        public static bool OnInstanceAdded(ZDO zdo, ZNetView view, Vector3 position, bool inInterior)
        {
            Target target = Classify(zdo, view);
            if (target == null)
            {
                return false;
            }
            // An interior target goes to its dungeon's site and not to Live. The wisps reach it
            // only through that dungeon's entrance, in Sites.FindNearest.
            if (inInterior)
            {
                Sites.AddInsideTarget(position, target);
            }
            else
            {
                Live.Add(target);
            }
            return true;
        }

        /// <summary>
        /// Everything in the scene as it stands, filed again after the source table is rebuilt: the
        /// targets still out there in the world, plus the tracked interiors already loaded up
        /// inside a site.
        /// </summary>
        public static void Reseed()
        {
            // OnInstanceAdded only appends, so both lists are emptied first or every reseed would
            // duplicate them. They are emptied even when there is no scene.
            Live.Clear();
            Sites.ClearInsideTargets();

            if (ZNetScene.instance == null)
            {
                return;
            }
            foreach (KeyValuePair<ZDO, ZNetView> pair in ZNetScene.instance.m_instances)
            {
                Vector3 position = pair.Key.GetPosition();
                // Inside or outside is judged from the ZDO's position at the time of the reseed.
                OnInstanceAdded(pair.Key, pair.Value, position, Character.InInterior(position));
            }
            // Some of those sites may have loaded before the entry was added, in which case
            // their location marker announced the missing portal too early.
            Sites.AnnounceTrackedLocations();
        }

        private static Target Classify(ZDO zdo, ZNetView view)
        {
            int prefab = zdo.GetPrefab();
            PrefabIndex.Interior interior;
            bool isInterior = PrefabIndex.Interiors.TryGetValue(prefab, out interior);

            // A listed source becomes a target whatever the ignore lists say. Its type depends on
            // what the prefab is.
            if (SourceTable.IsSource(prefab))
            {
                string name = SourceTable.SourceName(prefab);
                // A pickable prefab with no Pickable component falls through to a plain Target,
                // which is always wanted.
                if (isInterior && interior.Kind == PrefabIndex.Kind.Pickable)
                {
                    Pickable pickable = view.GetComponent<Pickable>();
                    if (pickable != null)
                    {
                        return new PickableTarget(view, pickable, name);
                    }
                }
                // A tracked chest is judged by what it holds, which is checked and rechecked
                // after.
                if (isInterior && interior.Kind == PrefabIndex.Kind.Chest
                    && SourceTable.IsTrackedObject(prefab))
                {
                    Container container = view.GetComponent<Container>();
                    if (container != null)
                    {
                        // true: any item in a tracked chest makes it wanted, not only the tracked
                        // items.
                        return new ChestTarget(view, container, name, true);
                    }
                }
                return new Target(view, view.transform, name);
            }

            // Anything that is not a listed source is considered only when items are tracked, it
            // is an indexed interior, and it is not in an ignored container.
            if (!SourceTable.TracksItems || !isInterior || SourceTable.IsIgnoredContainer(prefab))
            {
                return null;
            }

            if (interior.Kind == PrefabIndex.Kind.Pickup)
            {
                PickableItem pickup = view.GetComponent<PickableItem>();
                // A pickup whose item prefab is not set yet is kept. It stays unwanted until the
                // name can be read.
                if (pickup != null && (pickup.m_itemPrefab == null
                    || SourceTable.IsTrackedItem(pickup.m_itemPrefab.name)))
                {
                    return new PickupTarget(view, pickup, interior.Name);
                }
                return null;
            }

            // Chests only: what the dungeons keep, rather than what players left behind.
            if (interior.Kind != PrefabIndex.Kind.Chest || interior.ChestType != PrefabIndex.ChestType.World
                || zdo.GetLong(ZDOVars.s_creator) != 0)
            {
                return null;
            }

            Container chest = view.GetComponent<Container>();
            return chest == null ? null : new ChestTarget(view, chest, interior.Name, false);
        }
    }
}
