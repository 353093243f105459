// Stand-in for the game's own classes (its assembly, global namespace), which can't be had here: only
// the members that the plug-in, the example and the tests call, fields public as mods see them, with the
// game's behaviour where the plug-in's jobs need it. Nothing is networked, saved, generated or drawn; the
// world is what the host makes through ZNetScene.CreateObject and LocationProxy.SpawnLocation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StableHashExtensions
{
    /// <summary>A hash of the text that is the same on every run (FNV-1a), unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619;
        }
        return unchecked((int)hash);
    }
}

public readonly record struct Vector2s(int x, int y);

public readonly record struct ZDOID(long userID, uint id);

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
}

/// <summary>An instance's saved data: its prefab, position and values.</summary>
public class ZDO
{
    private static uint s_lastId;
    private readonly Vector3 m_position;
    private readonly int m_prefab;
    private readonly Dictionary<int, long> m_values = new Dictionary<int, long>();
    public ZDOID m_uid = new ZDOID(1, ++s_lastId);

    public ZDO(Vector3 position, int prefab)
    {
        m_position = position;
        m_prefab = prefab;
    }

    public Vector3 GetPosition() => m_position;

    public int GetPrefab() => m_prefab;

    public void Set(int hash, long value) => m_values[hash] = value;

    public long GetLong(int hash, long defaultValue = 0) =>
        m_values.TryGetValue(hash, out long value) ? value : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => (int)GetLong(hash, defaultValue);
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The ZDO that ZNetScene.CreateObject hands the instance it is making.</summary>
    public static ZDO m_initZDO;

    public ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo != null)
        {
            ZNetScene.instance.m_instances[m_zdo] = this;
        }
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    /// <summary>Makes the instance of the prefab whose name hash the ZDO holds, at its position.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_initZDO = zdo;
        GameObject instance = Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
        ZNetView.m_initZDO = null;
        return instance;
    }

    public new void Destroy(GameObject instance)
    {
        ZNetView view = instance.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null)
        {
            m_instances.Remove(view.m_zdo);
            view.m_zdo = null;
        }
        Object.Destroy(instance);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName;
        public GameObject m_prefab;
    }

    public static ZoneSystem instance;
    public Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();

    private void Awake() => instance = this;

    /// <summary>The world starts here, once the scene and the object database are up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    /// <summary>The 64 m zone a point lies in.</summary>
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor(point.x / 64f), (int)Math.Floor(point.z / 64f));
}

/// <summary>The marker of a placed location, which spawns the location itself.</summary>
public class LocationProxy : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_instance;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Makes the location whose hash the marker's ZDO holds; false when there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnLocation()
    {
        int hash = m_nview.GetZDO().GetInt(ZDOVars.s_location);
        if (!ZoneSystem.instance.m_locationsByHash.TryGetValue(hash, out ZoneSystem.ZoneLocation location)
            || location.m_prefab == null)
        {
            return false;
        }
        m_instance = Object.Instantiate(location.m_prefab, transform.position, transform.rotation);
        return true;
    }
}

public class Location : MonoBehaviour
{
    public bool m_hasInterior;
}

public class Teleport : MonoBehaviour
{
    public GameObject m_targetPoint;
}

public class Character : MonoBehaviour
{
    /// <summary>Dungeon interiors sit high above the world, above y 3000.</summary>
    public static bool InInterior(Vector3 position) => position.y > 3000f;
}

public class Player : Character
{
    public static Player m_localPlayer;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    private void Awake() => m_localPlayer = this;

    public void AddStatusEffect(StatusEffect statusEffect)
    {
        statusEffect.m_character = this;
        m_statusEffects.Add(statusEffect);
    }

    private void Update()
    {
        foreach (StatusEffect statusEffect in m_statusEffects)
        {
            statusEffect.UpdateStatusEffect(Time.deltaTime);
        }
    }
}

public class StatusEffect
{
    public Character m_character;

    public virtual void UpdateStatusEffect(float dt)
    {
    }
}

/// <summary>The wisp light: its ball follows the character.</summary>
public class SE_Demister : StatusEffect
{
    private const float FollowSpeed = 4f;
    public GameObject m_ballPrefab;
    public GameObject m_ballInstance;
    public Vector3 m_offset = new Vector3(0f, 2f, 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        Vector3 goal = m_character.transform.position + m_offset;
        if (m_ballInstance == null)
        {
            m_ballInstance = Object.Instantiate(m_ballPrefab, goal, Quaternion.identity);
        }
        Transform ball = m_ballInstance.transform;
        ball.position = Vector3.MoveTowards(ball.position, goal, FollowSpeed * dt);
    }
}

/// <summary>The Wishbone's finder: ping effects for near, medium and far.</summary>
public class SE_Finder : StatusEffect
{
    public float m_closeFrequency = 1f;
    public float m_distantFrequency = 5f;
    public EffectList m_pingEffectNear = new EffectList();
    public EffectList m_pingEffectMed = new EffectList();
    public EffectList m_pingEffectFar = new EffectList();
}

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Makes each effect prefab at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale,
        int variant, ZDOID ownerId) =>
        m_effectPrefabs.Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

/// <summary>A sound effect. There is no sound device here, so waking prints the sound's name.</summary>
public class ZSFX : MonoBehaviour
{
    private void Awake() => Console.WriteLine($"Sound: {name} at {transform.position}");
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
    }

    public ItemData m_itemData = new ItemData();
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        m_onChanged?.Invoke();
    }
}

public class Container : MonoBehaviour
{
    public GameObject m_destroyedLootPrefab;
    /// <summary>Moves whenever the inventory changes.</summary>
    public uint m_lastRevision;
    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory();
        m_inventory.m_onChanged = () => m_lastRevision++;
    }

    public Inventory GetInventory() => m_inventory;
}

public class Piece : MonoBehaviour
{
    public GameObject m_destroyedLootPrefab;
}

public class TombStone : MonoBehaviour
{
}

public class PickableItem : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_stack = 1;
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops = new DropTable();
    public float m_respawnTimeMinutes;
    public bool m_picked;

    public bool CanBePicked() => !m_picked;
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new List<Drop>();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDamaged;
    public GameObject m_spawnWhenDestroyed;
}
