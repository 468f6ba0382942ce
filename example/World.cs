// The host's part: makes the game's content, loads the plug-in as BepInEx does, raises Jotunn's
// events, spawns the player and places a crate from the Feaster's piece table.
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using TigerPlates;
using UnityEngine;

namespace TigerPlatesExample
{
    public class World
    {
        public Plugin Plugin;
        public Player Player;
        public PantryCrate Crate;
        private GameObject _prefabs;

        /// <summary>A fresh world; the plug-in's .cfg is read from configPath when given.</summary>
        public static World Start(string configPath = null)
        {
            // The scene is emptied first, so a second Start in the same process begins without the
            // last world's objects.
            Engine.Clear();
            // This must be set before the plug-in component is created, because the plug-in's base
            // constructor builds its ConfigFile from this folder and reads the .cfg only at that
            // moment.
            if (configPath != null) Paths.ConfigPath = configPath;
            var w = new World();
            w.MakeContent();
            // Order matters here. Game content exists before the plug-in is added, the
            // vanilla-prefabs event is raised before the pieces event, and the player spawns last.
            w.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            PrefabManager.InvokeOnVanillaPrefabsAvailable();
            PieceManager.InvokeOnPiecesRegistered();
            w.Player = new GameObject("Player").AddComponent<Player>();
            w.Player.OnSpawned();
            GameObject feaster = ObjectDB.instance.GetItemPrefab("Feaster");
            // Find gives null when no crate piece was added to the Feaster's table, which leaves
            // Crate null for Main to report.
            GameObject piece = feaster.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Find(p => p.name == Plugin.PrefabName);
            if (piece) w.Crate = Object.Instantiate(piece, new Vector3(0f, 0f, 2f), Quaternion.identity).GetComponent<PantryCrate>();
            return w;
        }

        private void MakeContent()
        {
            // Every template hangs under this inactive holder. In this engine that means their
            // Awake does not run, Update skips them and FindObjectsOfType does not see them. A
            // copy instantiated at the root is active.
            _prefabs = new GameObject("GamePrefabs");
            _prefabs.SetActive(false);
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            Localization loc = Localization.instance;
            loc.AddWord("msg_added", "Added");
            loc.AddWord("piece_noaccess", "You don't have access");
            loc.AddWord("KEY_Use", "E");
            loc.AddWord("KEY_AltPlace", "Left Shift");

            db.m_items.Add(Item("Wood", "Wood", ItemDrop.ItemData.ItemType.Material, 50, new Vector3(0.2f, 0.2f, 1f)));
            var meat = Item("CookedMeat", "Cooked meat", ItemDrop.ItemData.ItemType.Consumable, 20, new Vector3(0.3f, 0.12f, 0.2f));
            meat.GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 30f;
            db.m_items.Add(meat);
            var bread = Item("Bread", "Bread", ItemDrop.ItemData.ItemType.Consumable, 10, new Vector3(0.3f, 0.08f, 0.3f));
            bread.GetComponent<ItemDrop>().m_itemData.m_shared.m_foodStamina = 40f;
            bread.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality = 3;
            db.m_items.Add(bread);
            var mead = Item("MeadHealthMinor", "Minor healing mead", ItemDrop.ItemData.ItemType.Consumable, 10, new Vector3(0.1f, 0.3f, 0.1f));
            mead.GetComponent<ItemDrop>().m_itemData.m_shared.m_consumeStatusEffect = new StatusEffect { m_name = "Potion_health_minor" };
            db.m_items.Add(mead);
            db.m_items.Add(Tool("Feaster", "Serving tray"));
            db.m_items.Add(Tool("Hammer", "Hammer"));
            db.m_items.Add(Tool("BrewersMallet", "Keg Hammer"));

            // The chest is put on the "piece" layer and listed in ZNetScene's prefabs, where a
            // lookup by name can find it. The items are listed there too.
            var chest = Prefab("piece_chest_wood", LayerMask.NameToLayer("piece"));
            chest.AddComponent<ZNetView>();
            chest.AddComponent<Piece>().m_name = "$piece_chestwood";
            chest.AddComponent<WearNTear>();
            chest.AddComponent<Container>();
            Model(chest, "New", new Vector3(1.4f, 0.8f, 0.8f), new Color(0.5f, 0.35f, 0.2f));
            scene.m_prefabs.Add(chest);
            scene.m_prefabs.AddRange(db.m_items);
        }

        /// <summary>
        /// Uses worldPositionStays false, so the new object keeps its zero local position and unit
        /// scale under the holder.
        /// </summary>
        private GameObject Prefab(string name, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(_prefabs.transform, false);
            return go;
        }

        private static void Model(GameObject parent, string name, Vector3 size, Color color)
        {
            var model = new GameObject(name) { layer = parent.layer };
            model.transform.SetParent(parent.transform, false);
            var mesh = new Mesh { name = name + "_mesh" };
            var verts = new List<Vector3>();
            // Bits 0, 1 and 2 of the corner index pick the sign on x, y and z. For a size of (1.4,
            // 0.8, 0.8), corner 5 (binary 101) is (0.7, -0.4, 0.4), so the recalculated bounds
            // come out exactly the given size.
            for (int c = 0; c < 8; c++)
                verts.Add(Vector3.Scale(size * 0.5f, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)));
            mesh.SetVertices(verts);
            mesh.RecalculateBounds();
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mat = new Material(Shader.Find("Custom/Item")) { name = name + "_mat" };
            mat.SetColor("_Color", color);
            mat.SetTexture("_BumpMap", new Texture2D(4, 4, TextureFormat.RGBA32, false));
            model.AddComponent<MeshRenderer>().sharedMaterial = mat;
            model.AddComponent<Collider>();
        }

        private GameObject Item(string prefab, string display, ItemDrop.ItemData.ItemType type, int stack, Vector3 size)
        {
            var go = Prefab(prefab, LayerMask.NameToLayer("item"));
            go.AddComponent<ZNetView>();
            var drop = go.AddComponent<ItemDrop>();
            // The template's item data points back at its own prefab, and Use later matches stacks
            // by this prefab's name.
            drop.m_itemData.m_dropPrefab = go;
            var shared = drop.m_itemData.m_shared;
            // The name carries a '$' but the word key below does not. For example, "CookedMeat"
            // gives the name "$item_cookedmeat" and the key "item_cookedmeat" with the word
            // "Cooked meat".
            shared.m_name = "$item_" + prefab.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            Localization.instance.AddWord("item_" + prefab.ToLowerInvariant(), display);
            Model(go, "model", size, new Color(0.8f, 0.5f, 0.4f));
            return go;
        }

        private GameObject Tool(string prefab, string display)
        {
            var go = Item(prefab, display, ItemDrop.ItemData.ItemType.Tool, 1, new Vector3(0.1f, 0.1f, 0.6f));
            // Each tool gets an empty piece table on layer 0, named for example
            // "_FeasterPieceTable". Start finds the crate only if something adds it to the
            // Feaster's table.
            var table = Prefab("_" + prefab + "PieceTable", 0).AddComponent<PieceTable>();
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
            return go;
        }

        /// <summary>Puts `count` of an item in the player's inventory, as a pickup would.</summary>
        public void Give(string item, int count, int quality = 1, Dictionary<string, string> data = null)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            ItemDrop.ItemData it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = prefab;
            // The count is stored as given, with no check against the item's maximum stack size.
            it.m_stack = count;
            it.m_quality = quality;
            // With no data the item gets an empty dictionary, so its custom data is never null
            // after Give.
            it.m_customData = data ?? new Dictionary<string, string>();
            Player.GetInventory().AddItem(it);
        }

        /// <summary>Uses the first stack of the item from the hotbar on the crate.</summary>
        public bool Use(string item)
        {
            // Stacks are matched by prefab name ("Bread"), not by display name, and the first
            // match in inventory order wins. With no match, the crate is never called and false is
            // returned.
            ItemDrop.ItemData it = Player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab && i.m_dropPrefab.name == item);
            return it != null && Crate.UseItem(Player, it);
        }

        /// <summary>Presses Use on the crate, with the clear modifier or alt held when asked.</summary>
        public void Interact(bool modifier = false, bool alt = false)
        {
            // The key comes from the ClearModifier setting, whose boxed value must be a KeyCode.
            if (modifier) ZInput.m_held.Add((KeyCode)Plugin.Config["Controls", "ClearModifier"].BoxedValue);
            Crate.Interact(Player, false, alt);
            // Clear empties every held key, not just the modifier, so nothing stays held into
            // later presses.
            ZInput.m_held.Clear();
        }

        public ItemDrop Drop(string item, int count, float distance)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            ItemDrop.ItemData it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = prefab;
            // Drops land along +x from the crate. With the crate at (0, 0, 2) and a distance of
            // 1.5, they land at (1.5, 0, 2).
            return ItemDrop.DropItem(it, count, Crate.transform.position + new Vector3(distance, 0f, 0f), Quaternion.identity);
        }

        public void Wait(float seconds)
        {
            // The wait rounds up to whole 0.1-second frames, so 0.25 runs three frames, 0.3
            // seconds in all.
            for (float t = 0f; t < seconds; t += 0.1f) Engine.Step(0.1f);
        }
    }
}
