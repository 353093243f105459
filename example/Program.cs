// Does the game's and the mod loader's part with the stand-ins, then lets the plug-in work: a small world
// with a creature that drops Softtissue, some lying on the ground, and a crypt with a chest holding it,
// and a player with the wisp light walking toward them for a minute of game time.
using System;
using UnityEngine;
using Wispbone;
using Object = UnityEngine.Object;

// The mod loader: a GameObject with the plug-in added, its settings read from BepInEx/config.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// The game's database: the item, and the Wishbone's finder with its ping sounds.
var softtissue = Prefab<ItemDrop>("Softtissue");
var finder = new SE_Finder();
foreach (var (list, sound) in new[] { (finder.m_pingEffectNear, "sfx_ping_near"),
    (finder.m_pingEffectMed, "sfx_ping_medium"), (finder.m_pingEffectFar, "sfx_ping_far") })
{
    var flash = GameObject.CreatePrefab("vfx_ping_flash");
    flash.AddComponent<ZSFX>();
    flash.AddComponent<ParticleSystem>();
    var ping = GameObject.CreatePrefab(sound);
    ping.AddComponent<ZSFX>();
    list.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ping }, new EffectList.EffectData { m_prefab = flash } };
}
var objectDB = new GameObject("_GameMain").AddComponent<ObjectDB>();
objectDB.m_items.Add(softtissue);
objectDB.m_StatusEffects.Add(finder);

// The scene's prefabs: the item, a creature that drops it, a world chest, and the crypt's marker.
var seeker = Prefab<CharacterDrop>("Seeker");
seeker.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = softtissue });
var chest = Prefab<Container>("TreasureChest_crypt");
var marker = Prefab<LocationProxy>("LocationProxy");
var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
scene.m_prefabs.AddRange(new[] { softtissue, seeker, chest, marker });

// The crypt: an entrance on the ground whose portal leads to a teleport inside, above y 3000.
var crypt = GameObject.CreatePrefab("Crypt2");
crypt.AddComponent<Location>().m_hasInterior = true;
var inside = GameObject.CreatePrefab("Teleport_inside");
inside.transform.position = new Vector3(0f, 5000f, 0f);
inside.transform.SetParent(crypt.transform);
var entrance = GameObject.CreatePrefab("Teleport_entrance");
entrance.AddComponent<Teleport>().m_targetPoint = inside;
entrance.transform.position = new Vector3(-6f, 0f, 0f);
entrance.transform.SetParent(crypt.transform);
var zones = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
zones.m_locationsByHash["Crypt2".GetStableHashCode()] = new ZoneSystem.ZoneLocation { m_prefabName = "Crypt2", m_prefab = crypt };

// The world starts on the first frame.
Engine.Step(0.02f);

// What loads: the seeker and an item ahead, and the crypt beyond, with the item in a chest inside.
Create(seeker, new Vector3(60f, 0f, 6f));
Create(softtissue, new Vector3(95f, 0f, -4f));
var proxy = Create(marker, new Vector3(135f, 0f, 4f)).GetComponent<LocationProxy>();
proxy.m_nview.GetZDO().Set(ZDOVars.s_location, "Crypt2".GetStableHashCode());
proxy.SpawnLocation();
var held = new ItemDrop.ItemData { m_dropPrefab = softtissue };
Create(chest, new Vector3(135f, 5000f, 4f)).GetComponent<Container>().GetInventory().AddItem(held);

var player = new GameObject("Player").AddComponent<Player>();
var wisp = new SE_Demister { m_ballPrefab = GameObject.CreatePrefab("demister_ball") };
player.AddStatusEffect(wisp);

// A minute of frames at 50 a second, the player walking east at 2.5 m/s.
const float step = 0.02f;
for (int frame = 1; frame <= 3000; frame++)
{
    player.transform.position = new Vector3(-20f + 2.5f * frame * step, 0f, 0f);
    Engine.Step(step);
    if (frame % 250 == 0)
    {
        Console.WriteLine($"{frame * step,4:0}s  player {player.transform.position}  ball {wisp.m_ballInstance.transform.position}");
    }
}

static GameObject Prefab<T>(string name) where T : Component, new()
{
    var prefab = GameObject.CreatePrefab(name);
    prefab.AddComponent<ZNetView>();
    prefab.AddComponent<T>();
    return prefab;
}

static GameObject Create(GameObject prefab, Vector3 position) =>
    ZNetScene.instance.CreateObject(new ZDO(position, prefab.name.GetStableHashCode()));
