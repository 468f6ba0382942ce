// Stand-in for the game (Valheim): item database, scene prefabs, items and a stacking inventory, the
// local player, pieces and their tables, wards, localization, held keys and one-peer networking
// (ZNetView RPC delivery, ZDO values, ZPackage binary). Only what the plug-in and its host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates the game's types for a single local peer. Item, inventory, player, piece and ward
/// classes hold plain fields. Lookups go through static instances that are set in Awake. Networking
/// collapses to one peer, so an RPC is packed into a ZPackage and at once read back into the
/// handler registered under its name.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(g => g && g.name == name); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() { instance = this; }
    public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(g => g && g.name == name); }
    public void Destroy(GameObject go) { UnityEngine.Object.Destroy(go); }
}

public static class Game
{
    public static int m_worldLevel;
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }
}

public class StatusEffect
{
    public string m_name = "";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public float m_autoPickupDelay = 0.5f;
    private float m_spawnTime;

    private void Awake() { m_spawnTime = Time.time; }

    /// <summary>Puts a world drop of the item's prefab holding `amount` with the item's metadata.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        var nview = GetComponent<ZNetView>();
        if (autoPickupDelay && Time.time - m_spawnTime < m_autoPickupDelay) return false;
        return nview && nview.IsValid() && nview.IsOwner();
    }

    public void RequestOwn()
    {
        var nview = GetComponent<ZNetView>();
        if (nview && nview.IsValid()) nview.GetZDO().SetOwner(ZNetView.LocalPeer);
    }

    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_worldLevel;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData);
            return c;
        }

        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Tool = 19 }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>A grid of slots; a stack joins a matching one (same item, quality, variant and data) first.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    /// <summary>
    /// Only a slot count is kept, with no grid positions, unlike the game, where each item sits at
    /// its own grid position in the inventory.
    /// </summary>
    public Inventory(int width, int height) { m_slots = width * height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int GetEmptySlots() { return m_slots - m_inventory.Count; }

    private IEnumerable<ItemDrop.ItemData> Matching(ItemDrop.ItemData item)
    {
        return m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality
            && i.m_variant == item.m_variant && i.m_customData.Count == item.m_customData.Count
            && !i.m_customData.Except(item.m_customData).Any());
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int max = item.m_shared.m_maxStackSize;
        int room = GetEmptySlots() * max + Matching(item).Sum(i => Math.Max(0, max - i.m_stack));
        return room >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack, max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData have in Matching(item).ToList())
        {
            int n = Math.Min(left, max - have.m_stack);
            if (n <= 0) continue;
            have.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(left, max);
            m_inventory.Add(slot);
            left -= slot.m_stack;
        }
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }
}

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(8, 4);
    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>What the HUD would show, localized, oldest first; the host reads and clears it.</summary>
    public readonly List<string> m_messages = new List<string>();

    /// <summary>Called by the host when the player has spawned into the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_localPlayer = this;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        m_messages.Add(Localization.instance.Localize(msg));
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        m_messages.Add(Localization.instance.Localize("$msg_added " + item.m_shared.m_name + " x" + amount));
    }
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class ZInput
{
    /// <summary>Keys the host holds down.</summary>
    public static readonly HashSet<KeyCode> m_held = new HashSet<KeyCode>();
    public static bool GetKey(KeyCode key, bool logWarning = true) { return m_held.Contains(key); }
}

public class CraftingStation : MonoBehaviour { }

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundOnly;
    public int m_comfort;

    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, Furniture = 4 }

    [Flags]
    public enum UsageTagFlags { None = 0, Default = 1, NotInChapterPieces = 2, NotInAdventureModePortal = 4 }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Container : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public Action m_onDestroyed;

    /// <summary>Breaks the piece: its handlers run, then it leaves the world.</summary>
    public void Destroy()
    {
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A ward: nobody but its owner may use things within its radius.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;

    /// <summary>
    /// Any enabled ward that covers the point refuses access here, even to its owner or permitted
    /// players, and flash and wardCheck are ignored. In the game a ward only stops players who are
    /// not permitted.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        return !FindObjectsOfType<PrivateArea>().Any(w => w.enabled && Vector3.Distance(w.transform.position, point) <= w.m_radius + radius);
    }
}

public class Localization
{
    private static Localization _instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance { get { return _instance ?? (_instance = new Localization()); } }

    public void AddWord(string key, string value) { m_translations[key] = value; }

    /// <summary>Replaces each $token that has a translation; others stay as written.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text ?? "", @"\$([\w]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string v) ? v : m.Value);
    }
}

// ------------------------------------------------------------------ networking, one peer

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) { Write(v.GetArray()); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public string ReadString() { return m_reader.ReadString(); }

    public byte[] ReadByteArray()
    {
        int n = ReadInt();
        byte[] b = m_reader.ReadBytes(n);
        if (b.Length != n) throw new EndOfStreamException();
        return b;
    }

    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public byte[] GetArray() { return m_stream.ToArray(); }
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    private long m_owner;

    public ZDO(long owner) { m_owner = owner; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long owner) { m_owner = owner; }
    public string GetString(string key, string defaultValue = "") { return m_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue; }
    public int GetInt(string key, int defaultValue = 0) { return m_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue; }
    public byte[] GetByteArray(string key, byte[] defaultValue = null) { return m_values.TryGetValue(key, out object v) && v is byte[] b ? b : defaultValue; }
    public void Set(string key, string value) { m_values[key] = value; }
    public void Set(string key, int value) { m_values[key] = value; }
    public void Set(string key, byte[] value) { m_values[key] = value; }
}

/// <summary>The networked identity of an object. With one peer, every ZDO made here is this peer's,
/// and an RPC to the owner or to this peer is written to a package and read back into the handler.</summary>
public class ZNetView : MonoBehaviour
{
    public const long LocalPeer = 1L;
    public const long Everybody = 0L;

    private ZDO m_zdo;
    private readonly Dictionary<string, Tuple<Type[], Delegate>> m_functions = new Dictionary<string, Tuple<Type[], Delegate>>();

    private void Awake() { m_zdo = new ZDO(LocalPeer); }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return this && m_zdo != null; }
    public bool IsOwner() { return IsValid() && m_zdo.GetOwner() == LocalPeer; }

    public void Register(string name, Action<long> f) { m_functions[name] = Tuple.Create(new Type[0], (Delegate)f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = Tuple.Create(new[] { typeof(T) }, (Delegate)f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = Tuple.Create(new[] { typeof(T), typeof(U), typeof(V) }, (Delegate)f); }

    public void InvokeRPC(string method, params object[] args) { InvokeRPC(m_zdo.GetOwner(), method, args); }

    /// <summary>
    /// Targets other than this peer or everybody are dropped silently rather than routed to other
    /// peers as in the game. A name with no registered handler is also dropped, after its arguments
    /// have been packed.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (!IsValid() || (target != LocalPeer && target != Everybody)) return;
        var pkg = new ZPackage();
        foreach (object a in args)
        {
            switch (a)
            {
                case int i: pkg.Write(i); break;
                case long l: pkg.Write(l); break;
                case string s: pkg.Write(s); break;
                case ZPackage p: pkg.Write(p); break;
                default: throw new ArgumentException("Unsupported RPC argument " + a?.GetType());
            }
        }
        if (!m_functions.TryGetValue(method, out var f)) return;
        var read = new ZPackage(pkg.GetArray());
        var values = new List<object> { LocalPeer };
        foreach (Type t in f.Item1)
        {
            if (t == typeof(int)) values.Add(read.ReadInt());
            else if (t == typeof(long)) values.Add(read.ReadLong());
            else if (t == typeof(string)) values.Add(read.ReadString());
            else values.Add(read.ReadPackage());
        }
        f.Item2.DynamicInvoke(values.ToArray());
    }
}
