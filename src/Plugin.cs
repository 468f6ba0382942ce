/*
 * Sets up the pantry crate add-on: binds its settings, adds English text, builds the crate piece
 * and puts it in build menus. Awake binds every setting into static fields that the rest of the
 * assembly reads. It then subscribes CreatePrefab to the vanilla-prefabs event and
 * RegisterInBuildTools to the pieces-registered event, and applies all Harmony patches.
 * CreatePrefab clones a wooden chest once, strips its containers, shrinks the chest model and
 * attaches PantryCrate. RegisterInBuildTools runs after piece registration and again on every
 * player spawn, refreshing the build cost and adding the crate to each matching tool's piece
 * table. IsAllowed and SplitList read the item-filter settings live on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace TigerPlates
{
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "vexor.tigerplates";
        public const string ModName = "TigerPlates";
        public const string Version = "1.2.0";

        /// <summary>
        /// Name of the cloned piece prefab; the piece's text keys in AddLocalization are built from
        /// it with a "piece_" prefix.
        /// </summary>
        public const string PrefabName = "vexor_pantrycrate";
        private const string BasePrefab = "piece_chest_wood";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<int> Capacity;
        internal static ConfigEntry<float> PickupRadius;
        internal static ConfigEntry<float> PickupInterval;
        internal static ConfigEntry<float> ItemDisplaySize;
        internal static ConfigEntry<float> CrateScale;
        internal static ConfigEntry<bool> ShowPlate;
        internal static ConfigEntry<Color> PlateColor;
        internal static ConfigEntry<float> PlateScale;
        internal static ConfigEntry<string> PlateShaderItems;
        internal static ConfigEntry<string> BuildTools;
        internal static ConfigEntry<string> BuildToolNameMatch;
        internal static ConfigEntry<string> ExtraAllowedItems;
        internal static ConfigEntry<string> DeniedItems;
        internal static ConfigEntry<bool> MergeFoodBonuses;
        internal static ConfigEntry<bool> AllowDrinks;
        internal static ConfigEntry<string> BuildCost;
        internal static ConfigEntry<KeyCode> ClearKey;
        internal static ConfigEntry<bool> UpgradedTint;

        /// <summary>
        /// Goes up by one on each change to any of the five visual settings watched in Awake, so a
        /// copy saved earlier that no longer matches means those settings have changed since.
        /// </summary>
        internal static int VisualVersion;

        private static GameObject _prefab;
        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // One shared tag object marks the gameplay settings as admin-only, which Jotunn syncs
            // from the server; the Visual and Controls settings don't get it and stay per-client.
            var syncAdminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // Ranges are enforced by BepInEx when values load, so a file value of 0 for Capacity
            // is clamped up to 1.
            Capacity = Config.Bind("General", "Capacity", 2000, new ConfigDescription(
                "Maximum number of items one crate can hold.",
                new AcceptableValueRange<int>(1, 100000), syncAdminOnly));
            PickupRadius = Config.Bind("General", "PickupRadius", 40f, new ConfigDescription(
                "Radius (m) in which a crate pulls in loose items matching its food. 0 disables.",
                new AcceptableValueRange<float>(0f, 100f), syncAdminOnly));
            PickupInterval = Config.Bind("General", "PickupInterval", 1.0f, new ConfigDescription(
                "Seconds between pickup scans.", new AcceptableValueRange<float>(0.25f, 10f), syncAdminOnly));

            AllowDrinks = Config.Bind("Items", "AllowMeadsAndPotions", true, new ConfigDescription(
                "Crates also accept meads, potions and weapon oils (stackable consumables that apply an effect when used). Their brewing bonuses must match exactly to share a crate.", null, syncAdminOnly));
            ExtraAllowedItems = Config.Bind("Items", "ExtraAllowedItems", "", new ConfigDescription(
                "Comma-separated item prefab names to allow even though they aren't edible (e.g. Turnip,Onion).", null, syncAdminOnly));
            DeniedItems = Config.Bind("Items", "DeniedItems", "", new ConfigDescription(
                "Comma-separated item prefab names to refuse even though they're edible.", null, syncAdminOnly));
            MergeFoodBonuses = Config.Bind("Items", "MergeFoodBonuses", true, new ConfigDescription(
                "Path of Valheiman cooking bonuses (nourishment, duration) on food going into a crate are averaged by count, like VexorModFixes' MergeCookedFoodStacks. Off = a crate only takes food with exactly the same bonuses as what's already in it.", null, syncAdminOnly));

            BuildCost = Config.Bind("Building", "BuildCost", "Wood:4", new ConfigDescription(
                "Build cost as Item:Amount pairs, comma-separated. Applied on next world load.", null, syncAdminOnly));
            BuildTools = Config.Bind("Building", "BuildToolPrefabs", "Feaster", new ConfigDescription(
                "Comma-separated tool item prefab names whose build menu gets the crate. Feaster = vanilla Serving Tray.", null, syncAdminOnly));
            BuildToolNameMatch = Config.Bind("Building", "BuildToolNameMatch", "keg hammer", new ConfigDescription(
                "Comma-separated text matched (case-insensitive) against tool display names and prefab names; matching build tools also get the crate. Catches Valheim Cuisine's Keg Hammer.", null, syncAdminOnly));

            ItemDisplaySize = Config.Bind("Visual", "ItemDisplaySize", 0.45f, new ConfigDescription(
                "Largest dimension (m) of the food model shown on an assigned crate.",
                new AcceptableValueRange<float>(0.1f, 2f)));
            ShowPlate = Config.Bind("Visual", "ShowPlate", true, "Show a wooden plate under the food on assigned crates.");
            PlateColor = Config.Bind("Visual", "PlateColor", new Color(0.42f, 0.28f, 0.16f, 1f), "Colour of the plate.");
            PlateShaderItems = Config.Bind("Visual", "PlateShaderSource", "Wood,FineWood,Carrot",
                "Item prefabs (tried in order) whose material shader the plate borrows. Only change this if the plate renders oddly.");
            PlateScale = Config.Bind("Visual", "PlateScale", 1.25f, new ConfigDescription(
                "Plate width relative to ItemDisplaySize.", new AcceptableValueRange<float>(0.5f, 3f)));
            CrateScale = Config.Bind("Visual", "EmptyCrateScale", 0.4f, new ConfigDescription(
                "Scale of the empty crate relative to a vanilla wood chest. Applied on game restart.",
                new AcceptableValueRange<float>(0.1f, 1f)));
            ClearKey = Config.Bind("Controls", "ClearModifier", KeyCode.LeftControl,
                "Hold this while pressing Use: takes ONE item from a crate that has food, or clears the assigned food from an empty crate.");
            UpgradedTint = Config.Bind("Visual", "UpgradedFoodTint", true,
                "Give the displayed food a faint warm tint when the crate holds upgraded food (e.g. VexorLeftovers' Hearty food).");

            // Every entry lives in the same config file, so five handlers land on one event; each
            // lambda captures its own e and only counts a change to that entry, so one edit raises
            // VisualVersion by exactly one.
            foreach (var e in new ConfigEntryBase[] { ShowPlate, PlateColor, PlateScale, ItemDisplaySize, UpgradedTint })
                e.ConfigFile.SettingChanged += (_, a) => { if (a.ChangedSetting == e) VisualVersion++; };

            AddLocalization();

            // The prefab has to exist before pieces are registered, because the second handler
            // looks for _prefab and returns early while it is null.
            PrefabManager.OnVanillaPrefabsAvailable += CreatePrefab;
            PieceManager.OnPiecesRegistered += RegisterInBuildTools;

            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(ModName + " " + Version + " loaded");
        }

        private static void AddLocalization()
        {
            var l = LocalizationManager.Instance.GetLocalization();
            string language = "English";
            var en = new Dictionary<string, string>
            {
                { "piece_vexor_pantrycrate", "Pantry Crate" },
                { "piece_vexor_pantrycrate_desc", "Holds a large supply of one food or mead. It takes on the look of whatever it holds and gathers up matching items lying nearby." },
                { "lpc_unassigned", "Empty" },
                { "lpc_assign_hint", "Use a food from your hotbar on it to assign" },
                { "lpc_take", "Take a stack" },
                { "lpc_take_one", "Take one" },
                { "lpc_hearty", "Hearty" },
                { "lpc_store_all", "Store all" },
                { "lpc_clear", "Clear food" },
                { "lpc_msg_notfood", "Only food, meads and potions can go in a pantry crate" },
                { "lpc_msg_wrongfood", "This crate holds" },
                { "lpc_msg_full", "The crate is full" },
                { "lpc_msg_empty", "The crate is empty" },
                { "lpc_msg_notempty", "Empty the crate before clearing it" },
                { "lpc_msg_cleared", "Crate cleared" },
                { "lpc_msg_invfull", "No room in your inventory" },
                { "lpc_msg_nothing", "You have none to store" },
                { "lpc_msg_differentbatch", "This batch was cooked or brewed differently from what's in the crate" }
            };
            // Keys are stored without the "$" that piece names use to refer to them in
            // CreatePrefab.
            l.AddTranslation(ref language, en);
        }

        private void CreatePrefab()
        {
            // Unsubscribing first means the chest is cloned at most once, even if the event fires
            // again or cloning throws.
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefab;
            try
            {
                _prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefab);
                // Unity's overloaded bool test treats a destroyed object the same as null.
                if (!_prefab)
                {
                    Log.LogError("Could not clone " + BasePrefab + "; Pantry Crate disabled");
                    return;
                }

                // Remove every inherited container.
                foreach (var c in _prefab.GetComponentsInChildren<Container>(true))
                    UnityEngine.Object.DestroyImmediate(c);

                // Wrapper that holds the chest's vanilla children so they can be scaled as one.
                var wrapper = new GameObject(PantryCrate.CrateChildName).transform;
                wrapper.SetParent(_prefab.transform, false);
                // Children are gathered into a list first, because reparenting them while
                // enumerating the transform would change the collection being looped over; the new
                // wrapper is skipped since it is already a child.
                var moved = new List<Transform>();
                foreach (Transform child in _prefab.transform)
                    if (child != wrapper) moved.Add(child);
                foreach (var child in moved)
                    child.SetParent(wrapper, false);

                // Scale is baked in here once, so an EmptyCrateScale edit only shows after
                // restart; at 0.4 the chest model is 40% of a normal wood chest.
                wrapper.localScale = Vector3.one * CrateScale.Value;

                // Empty anchor on the unscaled root, so anything placed under it isn't shrunk by
                // the crate scale; it copies the prefab's layer so it renders and collides like
                // the crate.
                var item = new GameObject(PantryCrate.ItemChildName).transform;
                item.SetParent(_prefab.transform, false);
                item.gameObject.layer = _prefab.layer;

                var piece = _prefab.GetComponent<Piece>();
                piece.m_name = "$piece_vexor_pantrycrate";
                piece.m_description = "$piece_vexor_pantrycrate_desc";
                piece.m_category = Piece.PieceCategory.Misc;
                piece.m_usage = Piece.UsageTagFlags.Default
                              | Piece.UsageTagFlags.NotInChapterPieces
                              | Piece.UsageTagFlags.NotInAdventureModePortal;
                piece.m_craftingStation = null;
                // Left empty here; the real cost is parsed from BuildCost in RegisterInBuildTools.
                piece.m_resources = new Piece.Requirement[0];
                piece.m_groundOnly = false;
                piece.m_comfort = 0;

                // The crate component goes on last, after the containers are removed and the
                // children moved, and before the prefab is handed to Jotunn.
                _prefab.AddComponent<PantryCrate>();
                PrefabManager.Instance.AddPrefab(_prefab);

                Log.LogDebug("Pantry Crate prefab components: " +
                    string.Join(", ", _prefab.GetComponents<Component>().Select(c => c.GetType().Name)));
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to create Pantry Crate prefab: " + ex);
            }
        }

        /// <summary>
        /// Rerunning registration on each spawn makes a BuildCost edit take effect on the next
        /// world load.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class PlayerOnSpawnedPatch
        {
            private static void Postfix() { RegisterInBuildTools(); }
        }

        internal static void RegisterInBuildTools()
        {
            // Returns quietly if the clone failed or no item database exists yet, for example on
            // the main menu.
            if (!_prefab || !ObjectDB.instance) return;
            _prefab.GetComponent<Piece>().m_resources = ParseCost(BuildCost.Value);

            var tools = SplitList(BuildTools.Value);
            var matches = SplitList(BuildToolNameMatch.Value).Select(s => s.ToLowerInvariant()).ToList();
            foreach (var go in ObjectDB.instance.m_items)
            {
                if (!go) continue;
                var drop = go.GetComponent<ItemDrop>();
                var table = drop?.m_itemData?.m_shared?.m_buildPieces;
                if (table == null) continue;
                // Exact, case-sensitive match against the tool's prefab name.
                bool add = tools.Contains(go.name);
                if (!add && matches.Count > 0)
                {
                    // Without localization the display name is empty, and an empty string contains
                    // no non-empty match text, so only the prefab-name test can succeed.
                    string display = Localization.instance != null
                        ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name).ToLowerInvariant() : "";
                    string pname = go.name.ToLowerInvariant();
                    // Spaces are dropped for the prefab test: the default "keg hammer" matches any
                    // prefab whose lowercased name contains "keghammer", while the display name
                    // must contain "keg hammer" itself.
                    add = matches.Any(m => display.Contains(m) || pname.Contains(m.Replace(" ", "")));
                }
                // Repeated calls on every spawn must not add the crate twice, so it is only added
                // when absent.
                if (add && !table.m_pieces.Contains(_prefab))
                {
                    table.m_pieces.Add(_prefab);
                    Log.LogInfo("Added Pantry Crate to build tool " + go.name + " (" + table.name + ")");
                }
            }
        }

        /// <summary>
        /// Turns "Item:Amount" pairs into requirements, all refunded when the piece is removed.
        /// "Wood:4" splits to "Wood" and "4" and gives four Wood. A pair without exactly one colon
        /// or with a non-integer amount is dropped silently; an unknown item name is logged and
        /// dropped. If nothing parses, the piece costs nothing.
        /// </summary>
        private static Piece.Requirement[] ParseCost(string cost)
        {
            var reqs = new List<Piece.Requirement>();
            foreach (var pair in SplitList(cost))
            {
                var kv = pair.Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out int amount)) continue;
                var itemPrefab = ObjectDB.instance.GetItemPrefab(kv[0].Trim());
                var drop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (!drop)
                {
                    Log.LogWarning("BuildCost: unknown item '" + kv[0] + "'");
                    continue;
                }
                reqs.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
            }
            return reqs.ToArray();
        }

        /// <summary>
        /// A null input gives an empty list; " Wood, ,Stone " gives ["Wood", "Stone"], because
        /// blank entries are dropped after trimming.
        /// </summary>
        internal static List<string> SplitList(string s)
        {
            return (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        /// <summary>
        /// Decides whether an item may go in a crate. The lists are split again on every call, so
        /// edits apply at once. DeniedItems is checked before ExtraAllowedItems, so a name in both
        /// is refused. An extra-allowed name skips all remaining checks. Otherwise the item must be
        /// a stackable consumable that restores health, stamina or eitr, or, when drinks are
        /// allowed, one that applies a status effect on use.
        /// </summary>
        internal static bool IsAllowed(ItemDrop.ItemData item)
        {
            // Items with no drop prefab have no name to match against the lists, so they are
            // refused.
            if (item == null || item.m_dropPrefab == null) return false;
            string name = item.m_dropPrefab.name;
            if (SplitList(DeniedItems.Value).Contains(name)) return false;
            if (SplitList(ExtraAllowedItems.Value).Contains(name)) return true;
            var s = item.m_shared;
            // A consumable with a stack size of 1 is refused even if it gives food.
            if (s.m_maxStackSize <= 1 || s.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
            if (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0) return true;
            if (AllowDrinks.Value && s.m_consumeStatusEffect != null) return true; // meads, potions, weapon oils
            return false;
        }
    }
}
