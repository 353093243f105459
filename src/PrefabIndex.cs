using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static System.StringComparer;

namespace Wispbone;

/// <summary>
/// What Tracked and IgnoredSources can name, read off the game's prefabs: the items (every prefab with
/// an ItemDrop), the other objects, what each prefab drops, what a destructible turns into, the chests,
/// pickups and pickables, and the location IDs.
/// </summary>
internal static class PrefabIndex
{
    internal enum Kind
    {
        Chest,
        Pickup,
        Pickable
    }

    /// <summary>
    /// A chest, pickup or pickable prefab, keyed by the stable hash of its name.
    /// </summary>
    internal sealed class Interior
    {
        public Kind Kind;
        public string Name;
        public ChestType ChestType;
    }

    /// <summary>
    /// World is the default, so a chest stays World unless ClassifyChests finds it among the spill
    /// crates or on a build menu.
    /// </summary>
    internal enum ChestType
    {
        World,
        Buildable,
        Tombstone,

        /// <summary>
        /// The crate a container or piece leaves its contents in when it's destroyed.
        /// </summary>
        SpillCrate
    }

    /// <summary>
    /// Goes false at the start of Build and true only after every step finishes. A build that
    /// throws leaves it false with the lists partly filled.
    /// </summary>
    public static bool Built { get; private set; }

    /// <summary>
    /// IDs of the prefabs that are items.
    /// </summary>
    public static readonly List<string> Items = new List<string>();

    /// <summary>
    /// IDs of every other prefab.
    /// </summary>
    public static readonly List<string> Objects = new List<string>();

    /// <summary>
    /// Every prefab that drops items, with one list per kind of drop.
    /// </summary>
    public static readonly List<Dropper> Droppers = new List<Dropper>();

    /// <summary>
    /// Every destructible prefab that turns into another when it's damaged or destroyed.
    /// </summary>
    public static readonly List<Swap> Swaps = new List<Swap>();

    /// <summary>
    /// The chests, pickups and pickables, by the stable hash of their prefab's name.
    /// </summary>
    public static readonly Dictionary<int, Interior> Interiors = new Dictionary<int, Interior>();

    internal sealed class Dropper
    {
        public string Name;
        public List<DropList> Lists;
    }

    internal sealed class DropList
    {
        public string Kind;
        public HashSet<string> Items;
    }

    /// <summary>
    /// A destructible prefab and the prefabs it turns into when it's damaged or destroyed.
    /// </summary>
    internal sealed class Swap
    {
        public string Intact;
        public string[] Becomes;
    }

    /// <summary>
    /// Location IDs from <see cref="ZoneSystem"/>, by its hash of them.
    /// </summary>
    public static readonly Dictionary<int, string> Locations =
        new Dictionary<int, string>();

    /// <summary>
    /// Everything is cleared first so a rebuild keeps nothing from the last one. With no ZNetScene,
    /// all the lists stay empty and Built stays false.
    /// </summary>
    public static void Build()
    {
        Items.Clear();
        Objects.Clear();
        Droppers.Clear();
        Swaps.Clear();
        Interiors.Clear();
        Locations.Clear();
        Built = false;

        if (ZNetScene.instance == null) return;

        var start = Timings.Start();

        // Null prefabs are skipped. The list is made before the try, so the count is there for the
        // timing.
        var prefabs = ZNetScene.instance.m_prefabs.Where(p => p != null).ToList();

        try
        {
            // The names of the crates that destroyed containers and pieces leave their contents in.
            var spillCrates = new HashSet<string>();

            foreach (var prefab in prefabs)
            {
                IndexPrefab(prefab, spillCrates);
            }

            // Runs only after the loop because the spill crates are gathered from every prefab. A
            // crate can be indexed before the container that names it.
            ClassifyChests(spillCrates);
            IndexLocations();
            Built = true;
        }
        finally
        {
            Timings.Stop(Timings.Index, start, prefabs.Count);
        }
    }

    private static void IndexPrefab(GameObject prefab, HashSet<string> spillCrates)
    {
        // Every prefab lands in exactly one of Items or Objects.
        if (prefab.GetComponent<ItemDrop>() != null)
            Items.Add(prefab.name);
        else
            Objects.Add(prefab.name);

        // Lists that drop nothing are left out, and a prefab with no non-empty list gets no
        // Dropper.
        var lists = GetDrops(prefab).Where(l => l.Items.Count > 0).ToList();
        if (lists.Count > 0)
            Droppers.Add(new Dropper {Name = prefab.name, Lists = lists});

        if (prefab.GetComponent<Destructible>() is { } destructible)
        {
            // Only the spawns that are set count, so a destructible that spawns nothing is not a
            // Swap.
            var becomes = new[] {destructible.m_spawnWhenDamaged, destructible.m_spawnWhenDestroyed}
                .Where(b => b != null).Select(b => b!.name).ToArray();
            if (becomes.Length > 0) Swaps.Add(new Swap {Intact = prefab.name, Becomes = becomes});
        }

        // The crates these prefabs spill when they're destroyed with items inside, read off the prefabs
        // themselves rather than kept as a list, so a new one needs nothing here.
        var container = prefab.GetComponent<Container>();
        var piece = prefab.GetComponent<Piece>();

        if (container?.m_destroyedLootPrefab != null)
            spillCrates.Add(container.m_destroyedLootPrefab.name);

        if (piece != null)
        {
            if (piece.m_destroyedLootPrefab != null)
                spillCrates.Add(piece.m_destroyedLootPrefab.name);

            // Containers inside a piece are searched too, inactive ones included, because their
            // crates are spill crates as well.
            foreach (var child in prefab.GetComponentsInChildren<Container>(true))
            {
                if (child.m_destroyedLootPrefab != null) spillCrates.Add(child.m_destroyedLootPrefab.name);
            }
        }

        // Keyed by name hash, so a later prefab with the same name replaces the earlier entry.
        var interiorHash = prefab.name.GetStableHashCode();

        // A container is always a chest, even if it also has a PickableItem or Pickable. A
        // PickableItem beats a Pickable.
        if (container != null)
        {
            Interiors[interiorHash] = new Interior
            {
                Kind = Kind.Chest,
                Name = prefab.name,
                ChestType = prefab.GetComponent<TombStone>() != null ? ChestType.Tombstone : ChestType.World
            };
        }
        else if (prefab.GetComponent<PickableItem>() != null)
        {
            Interiors[interiorHash] = new Interior {Kind = Kind.Pickup, Name = prefab.name};
        }
        else if (prefab.GetComponent<Pickable>() != null)
        {
            Interiors[interiorHash] = new Interior {Kind = Kind.Pickable, Name = prefab.name};
        }
    }

    private static void ClassifyChests(HashSet<string> spillCrates)
    {
        var inBuildMenus = new HashSet<string>();

        // Every piece on an item's build menu, so a chest the player can build is told apart from one
        // placed in the world.
        if (ObjectDB.instance != null)
        {
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item is null || item.m_itemData.m_shared is not { } shared) continue;
                if (shared.m_buildPieces is not { } pieceTable) continue;

                foreach (var pieceObject in pieceTable.m_pieces)
                {
                    if (pieceObject != null) inBuildMenus.Add(pieceObject.name);
                }
            }
        }
        else
        {
            // Without ObjectDB no chest can become Buildable, so chests the player builds stay
            // World.
            ModLog.Warning("ObjectDB isn't ready, so chests on build menus can't be told apart by type.");
        }

        foreach (var interior in Interiors.Values.Where(i => i.Kind == Kind.Chest))
        {
            // A tombstone keeps its type. Otherwise a spill crate wins over a build-menu chest.
            if (interior.ChestType == ChestType.Tombstone) continue;
            if (spillCrates.Contains(interior.Name)) interior.ChestType = ChestType.SpillCrate;
            else if (inBuildMenus.Contains(interior.Name)) interior.ChestType = ChestType.Buildable;
        }

        var chests = Interiors.Values.Where(i => i.Kind == Kind.Chest).ToList();
        ModLog.Info($"Chest types: world chests: {Names(chests, ChestType.World)}. " +
                    $"On a build menu: {Names(chests, ChestType.Buildable)}. Tombstones: {Names(chests, ChestType.Tombstone)}. " +
                    $"Crates for destroyed things' contents: {Names(chests, ChestType.SpillCrate)}.");
    }

    private static string Names(IEnumerable<Interior> chests, ChestType type)
    {
        var names = chests.Where(c => c.ChestType == type).Select(c => c.Name).OrderBy(n => n, OrdinalIgnoreCase).ToArray();
        // An empty type reads as none rather than a blank in the log line.
        return names.Length > 0 ? string.Join(", ", names) : "none";
    }

    private static void IndexLocations()
    {
        if (ZoneSystem.instance == null) return;

        // Keyed by ZoneSystem's own hash. Entries with an empty prefab name are skipped.
        foreach (var pair in ZoneSystem.instance.m_locationsByHash)
        {
            var name = pair.Value.m_prefabName;
            if (!string.IsNullOrEmpty(name)) Locations[pair.Key] = name;
        }

        ModLog.Info($"Location IDs ({Locations.Count}): " +
                       $"{NameMatcher.DescribeFamilies(Locations.Values)}");
    }

    /// <summary>
    /// Every list a prefab's own components drop from, named by what the thing is.
    /// </summary>
    private static IEnumerable<DropList> GetDrops(GameObject prefab)
    {
        // A prefab can carry several drop components, and each gives its own list. MineRock5 and
        // MineRock both give a list named mineable.
        if (prefab.GetComponent<CharacterDrop>() is { } creature)
            yield return ListOf("creature", creature.m_drops.Select(drop => drop?.m_prefab));
        if (prefab.GetComponent<DropOnDestroyed>() is { } breakable)
            yield return ListOf("breakable", TableItems(breakable.m_dropWhenDestroyed));
        if (prefab.GetComponent<MineRock5>() is { } mineRock5)
            yield return ListOf("mineable", TableItems(mineRock5.m_dropItems));
        if (prefab.GetComponent<MineRock>() is { } mineRock)
            yield return ListOf("mineable", TableItems(mineRock.m_dropItems));
        if (prefab.GetComponent<TreeBase>() is { } tree)
            yield return ListOf("tree", TableItems(tree.m_dropWhenDestroyed));
        if (prefab.GetComponent<TreeLog>() is { } log)
            yield return ListOf("log", TableItems(log.m_dropWhenDestroyed));
        // The pickable's main item goes after its extra drops. If it's unset, ListOf drops the
        // null.
        if (prefab.GetComponent<Pickable>() is { } pickable)
            yield return ListOf("pickable", TableItems(pickable.m_extraDrops).Concat(new GameObject?[] {pickable.m_itemPrefab}));
    }

    private static DropList ListOf(string kind, IEnumerable<GameObject?> drops) => new DropList
    {
        Kind = kind,
        Items = new HashSet<string>(drops.Where(d => d != null).Select(d => d!.name), OrdinalIgnoreCase)
    };

    private static IEnumerable<GameObject?> TableItems(DropTable? table) =>
        table?.m_drops == null ? Enumerable.Empty<GameObject?>() : table.m_drops.Select(d => d.m_item);
}
