/*
 * Checks the crate's rules one at a time: which items are allowed, when two food batches may merge
 * and how their bonus data is averaged, how stored metadata survives serialization, and how
 * storing, taking and sweeping refuse or refund. The helpers `Item`, `Meta` and `Data` build item
 * data and metadata directly, so single rules can be tested without world interaction. The
 * remaining tests use the world from `JobTests.Start` and assert on player messages, hover text
 * and inventory contents. The model-builder tests change shared item prefabs in place before
 * building.
 */
using System.Collections.Generic;
using System.Linq;
using TigerPlatesExample;
using UnityEngine;
using Xunit;

namespace TigerPlates.Tests
{
    public class RuleTests
    {
        private static World Start() { return JobTests.Start(); }

        /// <summary>
        /// Clones the prefab's item data so that edits in a test do not touch the shared template.
        /// It sets `m_dropPrefab` because the clone does not come from a spawned drop.
        /// </summary>
        private static ItemDrop.ItemData Item(string name)
        {
            GameObject p = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop.ItemData it = p.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = p;
            return it;
        }

        /// <summary>
        /// Reads the arguments as key/value pairs; an odd count indexes past the end and throws.
        /// </summary>
        private static FoodMeta Meta(params string[] kv)
        {
            var m = new FoodMeta();
            for (int i = 0; i < kv.Length; i += 2) m.Data[kv[i]] = kv[i + 1];
            return m;
        }

        private static Dictionary<string, string> Data(string k, string v) { return new Dictionary<string, string> { { k, v } }; }

        [Fact]
        public void IsAllowed_DeniedBeforeExtraStackSizeAndDrinks()
        {
            Start();
            // Wood is both denied and extra-allowed, and the denial wins.
            Plugin.DeniedItems.Value = "Wood";
            Plugin.ExtraAllowedItems.Value = "Wood, Hammer";
            Assert.False(Plugin.IsAllowed(Item("Wood")));
            Assert.True(Plugin.IsAllowed(Item("Hammer")));
            ItemDrop.ItemData single = Item("CookedMeat");
            // A consumable that stacks to only 1 is refused even though it has food value.
            single.m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Consumable, m_maxStackSize = 1, m_food = 5f };
            Assert.False(Plugin.IsAllowed(single));
            Assert.True(Plugin.IsAllowed(Item("MeadHealthMinor")));
            Plugin.AllowDrinks.Value = false;
            Assert.False(Plugin.IsAllowed(Item("MeadHealthMinor")));
        }

        [Fact]
        public void CanMerge_BookkeepingFreshnessAndBonusSetting()
        {
            Start();
            // These metadata differ only in `pt.born` and `pt.food`, and the pair may still merge.
            Assert.True(FoodMeta.CanMerge(Meta("pt.born", "1", "pt.food", "30"), Meta("pt.born", "2", "pt.food", "20")));
            // An unknown key such as `x` blocks merging.
            Assert.False(FoodMeta.CanMerge(Meta("x", "1"), Meta()));
            // A freshness key blocks merging unless both sides carry the same `CrafterID`, as the
            // next check shows.
            Assert.False(FoodMeta.CanMerge(Meta(FoodMeta.KeyFresh, "5"), Meta()));
            FoodMeta a = Meta(FoodMeta.KeyFresh, "5"), b = Meta();
            a.CrafterID = b.CrafterID = 7;
            Assert.True(FoodMeta.CanMerge(a, b));
            Plugin.MergeFoodBonuses.Value = false;
            // With bonus merging off, differing `pt.food` values keep the batches apart.
            Assert.False(FoodMeta.CanMerge(Meta("pt.food", "30"), Meta("pt.food", "20")));
        }

        [Fact]
        public void Merge_WeightedMeanAndZeroDropsKey()
        {
            Start();
            // The left side has weight 3 and the right side weight 1. `pt.food` averages as (30×3
            // + 0×1) / 4 = 22.5, with the missing value counting as 0. The test expects
            // `pt.fooddur` to drop out of the result.
            FoodMeta m = FoodMeta.Merge(Meta("pt.food", "30", "pt.fooddur", "-4"), 3, Meta("pt.fooddur", "4"), 1);
            Assert.Equal("22.5", m.Data["pt.food"]);
            Assert.False(m.Data.ContainsKey("pt.fooddur"));
        }

        [Fact]
        public void Read_OtherVersionAndCutPackageGiveDefaults()
        {
            Start();
            var pkg = new ZPackage();
            // A package whose version field is 2 is expected to read back with default values.
            pkg.Write(2);
            pkg.Write(5);
            Assert.Equal(1, FoodMeta.Read(new ZPackage(pkg.GetArray())).Quality);
            FoodMeta full = Meta("pt.food", "30");
            full.Quality = 3;
            byte[] bytes = full.ToBytes();
            Assert.Equal(3, FoodMeta.FromBytes(bytes).Quality);
            // Dropping the last 3 bytes leaves a truncated record, which must read back as quality
            // 1 with no data.
            FoodMeta cut = FoodMeta.FromBytes(bytes.Take(bytes.Length - 3).ToArray());
            Assert.Equal(1, cut.Quality);
            Assert.Empty(cut.Data);
        }

        [Fact]
        public void Store_RefusesNotFoodWrongFoodOtherBatchAndRefundsWhenFull()
        {
            // The first meat stored is the batch with `x` = "1". Wood, bread and the `x` = "2"
            // batch are then each refused, with one message apiece, in this order.
            World w = Start();
            w.Give("Wood", 5);
            w.Use("Wood");
            w.Give("CookedMeat", 5, 1, Data("x", "1"));
            w.Use("CookedMeat");
            w.Give("Bread", 2);
            w.Use("Bread");
            w.Give("CookedMeat", 2, 1, Data("x", "2"));
            w.Use("CookedMeat");
            Assert.Equal(new[] { "Only food, meads and potions can go in a pantry crate", "This crate holds Cooked meat",
                "This batch was cooked or brewed differently from what's in the crate" }, w.Player.m_messages);
            // The crate already holds 5, so storing 4 more fills it to 7 and hands 2 back with
            // their `x` data intact.
            Plugin.Capacity.Value = 7;
            w.Give("CookedMeat", 4, 1, Data("x", "1"));
            w.Interact(alt: true);
            Assert.Contains("7</color> / 7", w.Crate.GetHoverText());
            Assert.Equal(2, w.Player.GetInventory().GetAllItems().Where(i => i.m_customData.TryGetValue("x", out string x) && x == "1").Sum(i => i.m_stack));
        }

        [Fact]
        public void Take_FullInventoryEmptyCrateAndOnlyMatchingStacksCount()
        {
            World w = Start();
            w.Give("CookedMeat", 20);
            w.Use("CookedMeat");
            // The wood fills the inventory, so taking from the crate fails.
            w.Give("Wood", 50 * 31);
            w.Give("CookedMeat", 15, 1, Data("x", "1"));
            w.Interact();
            Assert.Equal(new[] { "No room in your inventory" }, w.Player.m_messages);
            Inventory inv = w.Player.GetInventory();
            // This removes the differently-batched meat; that stack does not count as room for
            // crate food.
            inv.RemoveItem(inv.GetAllItems().Last(), 15);
            w.Give("CookedMeat", 15);
            // Only the 15 plain meat can absorb crate food, and it takes 5, leaving 20 − 5 = 15 in
            // the crate.
            w.Interact();
            Assert.Contains("15</color> / 2000", w.Crate.GetHoverText());
        }

        [Fact]
        public void Take_FromEmptyCrateSaysEmpty()
        {
            World w = Start();
            w.Give("Bread", 1);
            w.Use("Bread");
            w.Interact(modifier: true);
            // The crate was emptied by the modifier take but not cleared, so a plain take reports
            // it empty.
            w.Interact();
            Assert.Contains("The crate is empty", w.Player.m_messages);
        }

        [Fact]
        public void Sweep_LeavesDropsThatWouldOverfill()
        {
            World w = Start();
            Plugin.Capacity.Value = 5;
            w.Give("CookedMeat", 1);
            w.Use("CookedMeat");
            // 1 stored plus 5 would exceed the capacity of 5, so the sweep leaves this drop in
            // place.
            ItemDrop big = w.Drop("CookedMeat", 5, 1f);
            w.Wait(2.5f);
            Assert.True(big);
            Assert.Contains("1</color> / 5", w.Crate.GetHoverText());
        }

        [Fact]
        public void ModelBuilder_SkipsLodsAndInactiveChildrenAndFlattens()
        {
            World w = Start();
            GameObject meat = ObjectDB.instance.GetItemPrefab("CookedMeat");
            Transform model = meat.transform.Find("model");
            // A 10× copy used only as LOD1 and an inactive offset copy must both be ignored by the
            // builder.
            var lod1 = Object.Instantiate(model.gameObject, meat.transform);
            lod1.transform.localScale = Vector3.one * 10f;
            var hidden = Object.Instantiate(model.gameObject, meat.transform);
            hidden.transform.localPosition = new Vector3(0f, 5f, 0f);
            hidden.SetActive(false);
            meat.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new[] { model.GetComponent<Renderer>() }), new LOD(0.1f, new[] { lod1.GetComponent<Renderer>() }) });
            var root = new GameObject("root").transform;
            // Only the LOD0 model is built, so the root gets a single mesh child.
            Assert.Equal(0.12f, ItemModelBuilder.Build("CookedMeat", root, 0.3f), 3);
            Assert.Equal(1, root.GetChild(0).childCount);
            var flat = new GameObject("flat").transform;
            // A model squashed on z is expected to give 0.02 when built with the flattening flag.
            ObjectDB.instance.GetItemPrefab("MeadHealthMinor").transform.Find("model").localScale = new Vector3(1f, 1f, 0.2f);
            Assert.Equal(0.02f, ItemModelBuilder.Build("MeadHealthMinor", flat, 0.3f, 0f, true), 3);
        }

        [Fact]
        public void ItemWithoutMesh_LeavesTheCrateShown()
        {
            World w = Start();
            GameObject bread = ObjectDB.instance.GetItemPrefab("Bread");
            // Removing the model leaves bread with no mesh to display.
            Object.DestroyImmediate(bread.transform.Find("model").gameObject);
            w.Give("Bread", 2);
            w.Use("Bread");
            w.Wait(0.2f);
            // With nothing to display, the crate's own renderers stay on and no item model is
            // added.
            Assert.All(w.Crate.transform.Find("lpc_crate").GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
            Assert.Equal(0, w.Crate.transform.Find("lpc_item").childCount);
        }
    }
}
