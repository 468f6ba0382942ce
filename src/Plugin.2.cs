/*
 * Sets up a BepInEx plugin, built on Jotunn and Harmony, that adds a "pantry crate" build piece
 * made by cloning the wooden chest. Awake binds the config entries, adds English text and hooks
 * two Jotunn events. CreatePrefab runs once when vanilla prefabs exist: it strips the chest's
 * Container, wraps its visuals in a scalable child, adds PantryCrate and stores the result in the
 * static _prefab. RegisterInBuildTools needs both _prefab and ObjectDB. It applies the configured
 * cost and adds the piece to matching build tools, and it runs again on each player spawn.
 * SplitList and IsAllowed are shared helpers that read the live config values on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
    /// <summary>
    /// Jotunn's network check makes every peer have this mod, with versions compared down to the
    /// minor number, and the hard dependency stops the plugin from loading without Jotunn.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the BepInEx plugin id and as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "lynx.tigerplates";
        public const string ModName = "TigerPlates";
        /// <summary>
        /// Version goes into the BepInPlugin attribute and so into the network version check, while
        /// BuildLabel is only printed in the load message.
        /// </summary>
        public const string Version = "1.1.1";
        public const string BuildLabel = "1.1.0";
        /// <summary>
        /// Name given to the cloned prefab and the name Jotunn registers it under.
        /// </summary>
        public const string PrefabName = "lynx_pantrycrate";
        const string BasePrefab = "piece_chest_wood";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so that other classes read the current config values directly.
        /// </summary>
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
        internal static ConfigEntry<string> BuildCost;
        internal static ConfigEntry<KeyCode> ClearKey;
        internal static ConfigEntry<bool> UpgradedTint;

        /// <summary>Bumped when a visual config changes so crates refresh.</summary>
        internal static int VisualVersion;

        /// <summary>
        /// Stays null until CreatePrefab succeeds, and RegisterInBuildTools does nothing while it
        /// is null.
        /// </summary>
        static GameObject _prefab;
        Harmony _harmony;

        void Awake()
        {
            Instance = this;
            Log = Logger;

            // One shared attributes object marks server-controlled entries, and the Visual and
            // Controls entries are left without it so each player can set their own.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };
            Capacity = Config.Bind("General", "Capacity", 2000,
                new ConfigDescription("Maximum number of items one crate can hold.",
                    new AcceptableValueRange<int>(1, 100_000), admin));
            PickupRadius = Config.Bind("General", "PickupRadius", 40f,
                new ConfigDescription("Radius (m) in which a crate pulls in loose items matching its food. 0 disables.",
                    new AcceptableValueRange<float>(0f, 100f), admin));
            PickupInterval = Config.Bind("General", "PickupInterval", 1f,
                new ConfigDescription("Seconds between pickup scans.",
                    new AcceptableValueRange<float>(0.25f, 10f), admin));
            ExtraAllowedItems = Config.Bind("Items", "ExtraAllowedItems", "",
                new ConfigDescription("Comma-separated item prefab names to allow even though they aren't edible (e.g. Turnip,Onion).", tags: admin));
            DeniedItems = Config.Bind("Items", "DeniedItems", "",
                new ConfigDescription("Comma-separated item prefab names to refuse even though they're edible.", tags: admin));
            MergeFoodBonuses = Config.Bind("Items", "MergeFoodBonuses", true,
                new ConfigDescription("Path of Valheiman cooking bonuses (nourishment, duration) on food going into a crate are averaged by count, like LynxModFixes' MergeCookedFoodStacks. Off = a crate only takes food with exactly the same bonuses as what's already in it.", tags: admin));
            BuildCost = Config.Bind("Building", "BuildCost", "Wood:4",
                new ConfigDescription("Build cost as Item:Amount pairs, comma-separated. Applied on next world load.", tags: admin));
            BuildTools = Config.Bind("Building", "BuildToolPrefabs", "Feaster",
                new ConfigDescription("Comma-separated tool item prefab names whose build menu gets the crate. Feaster = vanilla Serving Tray.", tags: admin));
            BuildToolNameMatch = Config.Bind("Building", "BuildToolNameMatch", "keg hammer",
                new ConfigDescription("Comma-separated text matched (case-insensitive) against tool display names and prefab names; matching build tools also get the crate. Catches Valheim Cuisine's Keg Hammer.", tags: admin));
            ItemDisplaySize = Config.Bind("Visual", "ItemDisplaySize", 0.45f,
                new ConfigDescription("Largest dimension (m) of the food model shown on an assigned crate.",
                    new AcceptableValueRange<float>(0.1f, 2f)));
            ShowPlate = Config.Bind("Visual", "ShowPlate", true, "Show a wooden plate under the food on assigned crates.");
            PlateColor = Config.Bind("Visual", "PlateColor", new Color(0.42f, 0.28f, 0.16f),
                "Colour of the plate.");
            PlateShaderItems = Config.Bind("Visual", "PlateShaderSource", "Wood,FineWood,Carrot",
                "Item prefabs (tried in order) whose material shader the plate borrows. Only change this if the plate renders oddly.");
            PlateScale = Config.Bind("Visual", "PlateScale", 1.25f,
                new ConfigDescription("Plate width relative to ItemDisplaySize.", new AcceptableValueRange<float>(0.5f, 3f)));
            CrateScale = Config.Bind("Visual", "EmptyCrateScale", 0.4f,
                new ConfigDescription("Scale of the empty crate relative to a vanilla wood chest. Applied on game restart.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            ClearKey = Config.Bind("Controls", "ClearModifier",
                KeyCode.LeftControl,
                "Hold this while pressing Use: takes ONE item from a crate that has food, or clears the assigned food from an empty crate.");
            UpgradedTint = Config.Bind("Visual", "UpgradedFoodTint", true,
                "Give the displayed food a faint warm tint when the crate holds upgraded food (e.g. LynxLeftovers' Hearty food).");
            // Every handler is attached to the same ConfigFile's SettingChanged event and so fires
            // for any setting change, which is why each one checks that the changed setting is its
            // own entry before incrementing.
            foreach (var e in new ConfigEntryBase[] { ShowPlate, PlateColor, PlateScale, ItemDisplaySize, UpgradedTint })
                e.ConfigFile.SettingChanged += (_, a) => { if (a.ChangedSetting == e) VisualVersion++; };

            AddLocalization();

            // The two events can come in either order, and RegisterInBuildTools returns early if
            // the prefab isn't built yet.
            PrefabManager.OnVanillaPrefabsAvailable += CreatePrefab;
            PieceManager.OnPiecesRegistered += RegisterInBuildTools;

            _harmony = new Harmony(Guid);
            // PatchAll applies every Harmony patch class in this assembly, including the nested
            // PlayerOnSpawnedPatch below.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Log.LogInfo($"{ModName} {BuildLabel} loaded");
        }

        static void AddLocalization()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            string eng = "English";
            var tokens = new Dictionary<string, string>
            {
                {"piece_lynx_pantrycrate", "Pantry Crate"},
                {"piece_lynx_pantrycrate_desc", "Holds a large supply of one food. It takes on the look of whatever it holds and gathers up matching food lying nearby."},
                {"lpc_unassigned", "Empty"},
                {"lpc_assign_hint", "Use a food from your hotbar on it to assign"},
                {"lpc_take", "Take a stack"},
                {"lpc_take_one", "Take one"},
                {"lpc_hearty", "Hearty"},
                {"lpc_store_all", "Store all"},
                {"lpc_clear", "Clear food"},
                {"lpc_msg_notfood", "Only food can go in a pantry crate"},
                {"lpc_msg_wrongfood", "This crate holds"},
                {"lpc_msg_full", "The crate is full"},
                {"lpc_msg_empty", "The crate is empty"},
                {"lpc_msg_notempty", "Empty the crate before clearing it"},
                {"lpc_msg_cleared", "Crate cleared"},
                {"lpc_msg_invfull", "No room in your inventory"},
                {"lpc_msg_nothing", "You have none to store"},
                {"lpc_msg_differentbatch", "This batch was cooked differently from what's in the crate"}
            };
            // The piece's m_name and m_description refer to these keys with a "$" prefix.
            loc.AddTranslation(ref eng, tokens);
        }

        void CreatePrefab()
        {
            // Unsubscribing first makes the clone happen once per session, even when the event
            // fires again on later world loads, and _prefab is kept across them.
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefab;
            try
            {
                _prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePrefab);
                if (!_prefab)
                {
                    Log.LogError($"Could not clone {BasePrefab}; Pantry Crate disabled");
                    return;
                }
                // The true argument also finds Containers on inactive children. DestroyImmediate
                // removes them now rather than at frame end, so they are gone before PantryCrate
                // is added and the prefab is registered.
                foreach (var c in _prefab.GetComponentsInChildren<Container>(true))
                    UnityEngine.Object.DestroyImmediate(c);

                // The chest's children are collected into a list first because reparenting while
                // enumerating a transform changes that collection. They are then moved under
                // lpc_crate, so a CrateScale of 0.4 shrinks the chest visuals to 40% without
                // scaling the root.
                var crate = new GameObject("lpc_crate").transform;
                crate.SetParent(_prefab.transform, false);
                var kids = new List<Transform>();
                foreach (Transform t in _prefab.transform)
                    if (t != crate) kids.Add(t);
                foreach (var t in kids) t.SetParent(crate, false);
                crate.localScale = Vector3.one * CrateScale.Value;

                // lpc_item is a sibling of lpc_crate, so CrateScale does not shrink whatever is
                // placed under it, and it copies the root's layer.
                var item = new GameObject("lpc_item").transform;
                item.SetParent(_prefab.transform, false);
                item.gameObject.layer = _prefab.layer;

                var piece = _prefab.GetComponent<Piece>();
                piece.m_name = "$piece_lynx_pantrycrate";
                piece.m_description = "$piece_lynx_pantrycrate_desc";
                piece.m_category = Piece.PieceCategory.Misc;
                piece.m_usage = Piece.UsageTagFlags.CanBuild | Piece.UsageTagFlags.CraftTable
                                | Piece.UsageTagFlags.ConfigTool;
                // No crafting station is required, and the cost starts empty because the real one
                // is filled in by RegisterInBuildTools, which needs ObjectDB to look items up.
                piece.m_craftingStation = null;
                piece.m_resources = Array.Empty<Piece.Requirement>();
                piece.m_groundOnly = false;
                piece.m_comfort = 0;

                _prefab.AddComponent<PantryCrate>();

                // The debug line lists the root components so it can be checked that Container is
                // gone and PantryCrate is present.
                PrefabManager.Instance.AddPrefab(_prefab);
                Log.LogDebug("Pantry Crate prefab components: " + string.Join(", ",
                    _prefab.GetComponents<Component>().Select(c => c.GetType().Name)));
            }
            catch (Exception ex)
            {
                // The exception is only logged, so the rest of the plugin keeps loading.
                Log.LogError($"Failed to create Pantry Crate prefab: {ex}");
            }
        }

        /// <summary>
        /// Adds the crate to the build menu of the configured build tools.
        /// </summary>
        internal static void RegisterInBuildTools()
        {
            // The same method is called from OnPiecesRegistered and on every player spawn, and it
            // does nothing until both the prefab and ObjectDB exist.
            if (!_prefab || !ObjectDB.instance) return;
            // Reparsing on each call lets a BuildCost edit take effect on the next world load.
            _prefab.GetComponent<Piece>().m_resources = ParseCost(BuildCost.Value);
            var toolNames = SplitList(BuildTools.Value);
            var nameHits = SplitList(BuildToolNameMatch.Value).Select(s => s.ToLowerInvariant()).ToList();
            foreach (var itemGo in ObjectDB.instance.m_items)
            {
                if (!itemGo) continue;
                var drop = itemGo.GetComponent<ItemDrop>();
                // Only items whose shared data has a build piece table count as build tools, and
                // every other item is skipped.
                var table = drop?.m_itemData?.m_shared?.m_buildPieces;
                if (table == null) continue;
                // Prefab names from BuildToolPrefabs must match exactly, including case.
                bool hit = toolNames.Contains(itemGo.name);
                if (!hit && nameHits.Count > 0)
                {
                    // m_shared.m_name is a localization token; Localize() turns it into the display name.
                    string display = Localization.instance != null
                        ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name).ToLowerInvariant() : "";
                    string pname = itemGo.name.ToLowerInvariant();
                    // Example: with the match text "keg hammer", a tool whose localized name
                    // contains "keg hammer" matches, and so does a prefab named "KegHammer",
                    // because "keghammer" contains the match text with its spaces removed.
                    hit = nameHits.Any(m => display.Contains(m) || pname.Contains(m.Replace(" ", "")));
                }
                // The Contains check keeps repeated calls from adding the crate twice to the same
                // tool.
                if (!hit || table.m_pieces.Contains(_prefab)) continue;
                table.m_pieces.Add(_prefab);
                Log.LogInfo($"Added Pantry Crate to build tool {itemGo.name} ({table.name})");
            }
        }

        /// <summary>
        /// Example: "Wood:4, Stone:2" gives two requirements that are refunded on deconstruction. A
        /// part without exactly one colon or with a non-integer amount is dropped silently, an
        /// unknown item is warned about and skipped, and an empty string makes the crate free.
        /// </summary>
        static Piece.Requirement[] ParseCost(string cost)
        {
            var list = new List<Piece.Requirement>();
            foreach (var part in SplitList(cost))
            {
                var kv = part.Split(':');
                if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out var amount))
                {
                    var p = ObjectDB.instance.GetItemPrefab(kv[0].Trim());
                    var drop = p ? p.GetComponent<ItemDrop>() : null;
                    if (!drop) { Log.LogWarning($"BuildCost: unknown item '{kv[0]}'"); continue; }
                    list.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// A null string gives an empty list, and " a, ,b " gives ["a","b"], because parts are
        /// trimmed and blanks dropped.
        /// </summary>
        internal static List<string> SplitList(string s) =>
            (s ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

        /// <summary>
        /// Stackable consumables that give health, stamina or eitr, with the
        /// configured allow and deny lists taking precedence.
        /// </summary>
        internal static bool IsAllowed(ItemDrop.ItemData item)
        {
            // The checks run in order: deny beats allow, allow beats the edible test, and the
            // lists are reparsed on each call. For example, an item named on both lists is
            // refused, while a non-stackable consumable gets in only through ExtraAllowedItems.
            if (item == null || item.m_dropPrefab == null) return false;
            string name = item.m_dropPrefab.name;
            if (SplitList(DeniedItems.Value).Contains(name)) return false;
            if (SplitList(ExtraAllowedItems.Value).Contains(name)) return true;
            var s = item.m_shared;
            if (s.m_maxStackSize <= 1) return false;
            return s.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                   && (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0);
        }

        // Re-adds the crate to the build tools whenever a player spawns.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class PlayerOnSpawnedPatch
        {
            /// <summary>
            /// The early return and the duplicate check in RegisterInBuildTools make these repeated
            /// calls harmless, and they pick up tools that didn't match earlier.
            /// </summary>
            static void Postfix() => RegisterInBuildTools();
        }
    }
}
