/*
 * Sets up the host side of every test: it writes a settings file, adds the plug-in to a loader
 * object, and builds prefabs, an object database, a net scene and a zone system that holds a crypt
 * and a henge. The tests share static state: the loader, the finder effect and the list of made
 * objects. Because of this, each new World first destroys the previous objects and restores the
 * settings. Time moves only through Run, in tenth-of-a-second frames, and Nearest runs just over a
 * second before it queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wispbone.Tests;

/// <summary>
/// The host's part, through the stand-ins: loads the plug-in as the mod loader does, and makes a small
/// world whose ZoneSystem starts on the first frame. A new world destroys the last one's objects and
/// puts every setting back to its default.
/// </summary>
internal sealed class World
{
    public const string Guid = "com.callazo.wispbone";
    /// <summary>
    /// Built once and added to each new ObjectDB, so its ping effect lists keep the same prefabs
    /// across tests.
    /// </summary>
    private static readonly SE_Finder Finder = MakeFinder();
    /// <summary>
    /// Every live object a test makes, including spawned locations, destroyed when the next World
    /// is built.
    /// </summary>
    private static readonly List<GameObject> Made = new List<GameObject>();
    /// <summary>
    /// Holds the plug-in component; Unload destroys it and the next Load assigns a new one.
    /// </summary>
    private static GameObject _loader;

    /// <summary>
    /// Prefabs by name, filled by Add; tests use it to give items and pickups a prefab.
    /// </summary>
    public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    public Player Player;
    public SE_Demister Wisp;

    /// <summary>Loads the plug-in with a settings file holding a Range below its minimum and the ping off.</summary>
    public static void Load()
    {
        // The file is written before the component is added so the plug-in reads these values on
        // load; Range 5 is below its minimum and LoaderTests expects it clamped to 10.
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", Guid + ".cfg"),
            "[3 - Wisp]\nRange = 5\n\n[4 - Ping]\nEnabled = false\n");
        _loader = new GameObject("BepInEx_Manager");
        _loader.AddComponent<Plugin>();
    }

    public static void Unload()
    {
        // Only destroys the object; the field keeps its reference until Load replaces it.
        if (_loader != null)
        {
            Object.Destroy(_loader);
        }
    }

    public World()
    {
        if (_loader == null)
        {
            Load();
        }
        // The previous test's objects are destroyed before new prefabs and singletons are made.
        Made.ForEach(Object.Destroy);
        Made.Clear();
        // Settings are assigned directly each time, overriding the file and the last test, for
        // example putting Range back to 40 from the clamped 10.
        Plugin.Enabled.Value = Plugin.Ping.Value = true;
        Plugin.Tracked.Value = "Softtissue";
        Plugin.FindDungeons.Value = Plugin.LogTimings.Value = Plugin.LogDungeons.Value = false;
        Plugin.IgnoredSources.Value = "";
        Plugin.Range.Value = 40f;
        Plugin.HoverDistance.Value = 8f;
        Plugin.PingSilentWithin.Value = 4f;

        var softtissue = Add<ItemDrop>("Softtissue").gameObject;
        var spill = Add<Container>("CargoCrate").gameObject;
        var buildable = Add<Container>("piece_chest_wood").gameObject;
        // The wood chest can be built from the Hammer's piece table and spills into CargoCrate
        // when destroyed, which gives the chest-type report its build-menu and crate entries.
        buildable.AddComponent<Piece>().m_destroyedLootPrefab = spill;
        Add<ItemDrop>("Hammer").m_itemData.m_shared.m_buildPieces = new PieceTable { m_pieces = { buildable } };
        Add<ItemDrop>("Coins");
        Add<Container>("TreasureChest");
        Add<Container>("Player_tombstone").gameObject.AddComponent<TombStone>();
        // Softtissue is reachable four ways: as a creature drop, from a breakable pot, from the
        // fractured rock that Rock becomes, and from a pickable.
        Add<CharacterDrop>("Seeker").m_drops.Add(new CharacterDrop.Drop { m_prefab = softtissue });
        Add<DropOnDestroyed>("Pot").m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = softtissue });
        var fractured = Add<MineRock5>("Rock_frac");
        fractured.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = softtissue });
        Add<Destructible>("Rock").m_spawnWhenDestroyed = fractured.gameObject;
        Add<PickableItem>("Pickable_Item");
        Add<Pickable>("Pickable_Tissue").m_itemPrefab = softtissue;
        Add<LocationProxy>("LocationProxy");

        var objectDB = Live("_GameMain").AddComponent<ObjectDB>();
        // Only these three prefabs are items in the database; the rest are objects.
        objectDB.m_items.AddRange(new[] { "Softtissue", "Coins", "Hammer" }.Select(n => Prefabs[n]));
        objectDB.m_StatusEffects.Add(Finder);
        // Every prefab goes to the net scene so Create can instantiate any of them from its hash.
        Live("_NetScene").AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs.Values);

        // A crypt: its entrance on the ground leads to a teleport inside, above y 3000.
        var crypt = GameObject.CreatePrefab("Crypt2");
        crypt.AddComponent<Location>().m_hasInterior = true;
        var inside = GameObject.CreatePrefab("Teleport_inside");
        // At y 5000 the teleport target is well above the 3000 line, so it counts as inside.
        inside.transform.position = new Vector3(0f, 5000f, 0f);
        inside.transform.SetParent(crypt.transform);
        var entrance = GameObject.CreatePrefab("Teleport_entrance");
        entrance.AddComponent<Teleport>().m_targetPoint = inside;
        // The entrance is 6 m from the crypt's origin, which the dungeon report gives as the
        // portal distance.
        entrance.transform.position = new Vector3(-6f, 0f, 0f);
        entrance.transform.SetParent(crypt.transform);
        var henge = GameObject.CreatePrefab("StoneHenge1");
        henge.AddComponent<Location>();
        var zones = Live("_ZoneSystem").AddComponent<ZoneSystem>();
        // Crypt3 has no prefab, so the location list counts three IDs although only two can spawn.
        foreach (var (name, prefab) in new[] { ("Crypt2", crypt), ("Crypt3", (GameObject)null), ("StoneHenge1", henge) })
        {
            // Keyed by the name's stable hash, the same value Spawn writes into the marker's ZDO.
            zones.m_locationsByHash[name.GetStableHashCode()] =
                new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = prefab };
        }
    }

    /// <summary>The first frame, on which the world starts; returns what was logged.</summary>
    public string Start() => Capture(() => Run(0.1f));

    public GameObject Create(string prefab, Vector3 at)
    {
        // The scene builds the object from a ZDO holding the position and the prefab name's stable
        // hash.
        var instance = ZNetScene.instance.CreateObject(new ZDO(at, prefab.GetStableHashCode()));
        Made.Add(instance);
        return instance;
    }

    /// <summary>A location through its marker, as the game spawns it; returns the location.</summary>
    public GameObject Spawn(string location, Vector3 at)
    {
        var proxy = Create("LocationProxy", at).GetComponent<LocationProxy>();
        // The marker's ZDO names the location by hash; SpawnLocation must succeed, and its
        // instance is kept for cleanup.
        proxy.m_nview.GetZDO().Set(ZDOVars.s_location, location.GetStableHashCode());
        Assert.True(proxy.SpawnLocation());
        Made.Add(proxy.m_instance);
        return proxy.m_instance;
    }

    public Container Chest(Vector3 at, params string[] items)
    {
        var chest = Create("TreasureChest", at).GetComponent<Container>();
        foreach (var item in items)
        {
            // Each name adds its own item, so Coins given twice makes two items.
            chest.GetInventory().AddItem(new ItemDrop.ItemData { m_dropPrefab = Prefabs[item] });
        }
        return chest;
    }

    public void AddPlayer(Vector3 at)
    {
        // Made through Live, so the next World destroys the player too.
        Player = Live("Player").AddComponent<Player>();
        Player.transform.position = at;
        // The ball prefab is set before the effect is added to the player.
        Wisp = new SE_Demister { m_ballPrefab = GameObject.CreatePrefab("demister_ball") };
        Player.AddStatusEffect(Wisp);
    }

    public static Transform Entrance(GameObject crypt) =>
        crypt.GetComponentsInChildren<Teleport>().Single(t => t.name == "Teleport_entrance").transform;

    /// <summary>The nearest target, once the tracker's one-second scan has come round.</summary>
    public static Transform Nearest(Vector3 from)
    {
        // 1.1 s rounds to eleven frames, one more than the ten that make up a second, so a full
        // scan has come round.
        Run(1.1f);
        return SourceTracker.GetNearest(from);
    }

    /// <summary>Frames of a tenth of a second.</summary>
    public static void Run(float seconds)
    {
        // The count is rounded, so 0.1 gives one frame and 1.1 gives eleven even if seconds times
        // ten lands just below the whole number.
        for (int i = 0; i < Math.Round(seconds * 10); i++)
        {
            Engine.Step(0.1f);
        }
    }

    public static string Capture(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Catches anything written to the console during the action; the finally puts the old
        // writer back even if the action throws.
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    private T Add<T>(string name) where T : Component, new()
    {
        var prefab = GameObject.CreatePrefab(name);
        // Every prefab gets a ZNetView before its main component, which is how tests match targets
        // by view.
        prefab.AddComponent<ZNetView>();
        Prefabs[name] = prefab;
        return prefab.AddComponent<T>();
    }

    private static GameObject Live(string name)
    {
        var gameObject = new GameObject(name);
        Made.Add(gameObject);
        return gameObject;
    }

    /// <summary>
    /// Gives each of the three ping effect lists a sound prefab followed by a flash with a particle
    /// system; the wisp test expects the near sound but no flash in the log.
    /// </summary>
    private static SE_Finder MakeFinder()
    {
        var finder = new SE_Finder();
        foreach (var (list, sound) in new[] { (finder.m_pingEffectNear, "sfx_ping_near"),
            (finder.m_pingEffectMed, "sfx_ping_medium"), (finder.m_pingEffectFar, "sfx_ping_far") })
        {
            // A new flash for each list, so no two lists share a prefab.
            var flash = GameObject.CreatePrefab("vfx_ping_flash");
            flash.AddComponent<ZSFX>();
            flash.AddComponent<ParticleSystem>();
            var ping = GameObject.CreatePrefab(sound);
            ping.AddComponent<ZSFX>();
            list.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ping },
                new EffectList.EffectData { m_prefab = flash } };
        }
        return finder;
    }
}
