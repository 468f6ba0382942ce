/*
 * Exercises the pantry crate end to end through a simulated `World`: placing food into it by use,
 * taking it back, sweeping nearby drops, rebuilding its visuals and spilling its contents when it
 * is destroyed. Each test calls `Start` for a fresh world and then drives the player with `Give`,
 * `Use`, `Interact`, `Drop` and `Wait`. Results are read back from the crate's hover text, the
 * player's inventory and messages, and the scene hierarchy. Parallel runs are disabled because the
 * tests share static state such as `Plugin` settings and the prefab database.
 */
using System.IO;
using System.Linq;
using TigerPlates;
using TigerPlatesExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TigerPlates.Tests
{
    /// <summary>
    /// Gameplay scenarios; `RuleTests` also reuses its `Start`.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The shown tests never write a config file into this directory, so the settings come from
        /// their defaults.
        /// </summary>
        internal static World Start()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tigerplates-empty");
            Directory.CreateDirectory(dir);
            return World.Start(dir);
        }

        /// <summary>
        /// Takes the text between the first `&lt;color=orange&gt;` and the next `&lt;`. For
        /// example, "…&lt;color=orange&gt;20&lt;/color&gt; / 2000" gives 20. It throws if the
        /// marker is absent.
        /// </summary>
        private static int Stored(World w)
        {
            return int.Parse(w.Crate.GetHoverText().Split("<color=orange>")[1].Split('<')[0]);
        }

        [Fact]
        public void J1_LoadsSettingsWithRangesTextAndVisualVersion()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tigerplates-cfg");
            Directory.CreateDirectory(dir);
            // A capacity of 0 is below the allowed range, and the assertion below expects it to be
            // raised to 1.
            File.WriteAllText(Path.Combine(dir, Plugin.Guid + ".cfg"), "[General]\nCapacity = 0\n");
            World.Start(dir);
            Assert.Equal(1, Plugin.Capacity.Value);
            Assert.Equal("Pantry Crate", Localization.instance.Localize("$piece_vexor_pantrycrate"));
            // The two setting changes together must raise the counter by exactly one, so only one
            // of them counts as a visual change.
            int v = Plugin.VisualVersion;
            Plugin.ShowPlate.Value = false;
            Plugin.PickupRadius.Value = 3f;
            Assert.Equal(v + 1, Plugin.VisualVersion);
        }

        [Fact]
        public void J2_CratePrefabIsClonedOnceFromTheChest()
        {
            World w = Start();
            // Only one prefab may exist even after this explicit callback, so repeated
            // registration must not add a second clone.
            Jotunn.Managers.PrefabManager.InvokeOnVanillaPrefabsAvailable();
            var prefabs = ZNetScene.instance.m_prefabs.Where(p => p.name == Plugin.PrefabName).ToList();
            Assert.Single(prefabs);
            GameObject p = prefabs[0];
            Assert.Null(p.GetComponent<Container>());
            Assert.NotNull(p.GetComponent<PantryCrate>());
            Transform crate = p.transform.Find("lpc_crate");
            // The chest model is kept but shrunk to 0.4 scale.
            Assert.Equal(0.4f, crate.localScale.x, 3);
            Assert.NotNull(crate.Find("New"));
            Assert.NotNull(p.transform.Find("lpc_item"));
        }

        [Fact]
        public void J3_BuildToolsGetTheCrateOnceWithParsedCost()
        {
            World w = Start();
            // Of the three entries only "Wood:4" survives: "Nope" names no item and "Stone" has no
            // amount.
            Plugin.BuildCost.Value = "Wood:4,Nope:1,Stone";
            // Spawning twice must still leave a single crate entry per tool.
            w.Player.OnSpawned();
            w.Player.OnSpawned();
            int Count(string tool) { return ObjectDB.instance.GetItemPrefab(tool).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Count(p => p.name == Plugin.PrefabName); }
            Assert.Equal(1, Count("Feaster"));
            Assert.Equal(1, Count("BrewersMallet"));
            Assert.Equal(0, Count("Hammer"));
            var cost = w.Crate.GetComponent<Piece>().m_resources;
            Assert.Single(cost);
            Assert.Equal("Wood", cost[0].m_resItem.name);
            Assert.Equal(4, cost[0].m_amount);
        }

        [Fact]
        public void J4_J5_StoreByUseThenTakeAStack()
        {
            World w = Start();
            w.Give("CookedMeat", 30);
            // Using the item stores 20 of the 30 given, one stack's worth, and the default
            // capacity shows as 2000.
            w.Use("CookedMeat");
            Assert.Equal(20, Stored(w));
            Assert.Contains("20</color> / 2000", w.Crate.GetHoverText());
            // A plain interact returns the whole stored stack, so all 30 are back in the
            // inventory.
            w.Interact();
            Assert.Equal(0, Stored(w));
            Assert.Equal(30, w.Player.GetInventory().GetAllItems().Sum(i => i.m_stack));
        }

        [Fact]
        public void J6_J7_TakeOneThenClearTheEmptyCrate()
        {
            World w = Start();
            w.Give("Bread", 1);
            w.Use("Bread");
            // The modifier interact takes a single item; a second one on the now-empty crate
            // clears its food type.
            w.Interact(modifier: true);
            Assert.Equal(0, Stored(w));
            Assert.Single(w.Player.GetInventory().GetAllItems());
            w.Interact(modifier: true);
            Assert.Contains("Crate cleared", w.Player.m_messages);
            Assert.Contains("Empty", w.Crate.GetHoverText());
        }

        [Fact]
        public void J8_StoreAllMovesEveryMatchingStack()
        {
            World w = Start();
            w.Give("CookedMeat", 50);
            w.Use("CookedMeat");
            // The alt interact stores every matching stack, 50 in total, and leaves the inventory
            // empty.
            w.Interact(alt: true);
            Assert.Equal(50, Stored(w));
            Assert.Empty(w.Player.GetInventory().GetAllItems());
        }

        [Fact]
        public void J9_HoverShowsHeartyNameForRaisedQuality()
        {
            World w = Start();
            // Quality 2 is what adds the coloured "Hearty" prefix to the hover name.
            w.Give("CookedMeat", 5, 2);
            w.Use("CookedMeat");
            Assert.Equal("<color=#FFB060>Hearty</color> Cooked meat", Localization.instance.Localize(w.Crate.GetHoverName()));
        }

        [Fact]
        public void J10_SweepsNearbyDropsOnly()
        {
            World w = Start();
            w.Give("CookedMeat", 1);
            w.Use("CookedMeat");
            // Only this drop, 3 units away, is swept, giving 1 + 5 = 6; the drop at 60 is out of
            // range and the bread does not match the stored food.
            w.Drop("CookedMeat", 5, 3f);
            ItemDrop far = w.Drop("CookedMeat", 7, 60f);
            ItemDrop bread = w.Drop("Bread", 2, 1f);
            w.Wait(2.5f);
            Assert.Equal(6, Stored(w));
            // Unity's bool conversion is true only while both objects still exist.
            Assert.True(far && bread);
        }

        [Fact]
        public void J11_ShowsPlateAndTintedModelAndRebuildsOnVisualChange()
        {
            World w = Start();
            w.Give("CookedMeat", 3, 2);
            w.Use("CookedMeat");
            w.Wait(0.2f);
            Transform item = w.Crate.transform.Find("lpc_item");
            Assert.NotNull(item.Find("plate"));
            var model = item.Find("model_CookedMeat").GetComponentsInChildren<Renderer>()[0];
            // The raised quality tints the model so its green channel falls below 0.45.
            Assert.True(model.sharedMaterial.GetColor("_Color").g < 0.5f * 0.9f);
            // While an item model is shown, every crate renderer is disabled.
            Assert.All(w.Crate.transform.Find("lpc_crate").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            // Turning the plate off must rebuild the item display without the plate but keep the
            // model.
            Plugin.ShowPlate.Value = false;
            w.Wait(0.2f);
            Assert.Null(item.Find("plate"));
            Assert.NotNull(item.Find("model_CookedMeat"));
        }

        [Fact]
        public void J12_DestroyedCrateSpillsItsFood()
        {
            World w = Start();
            w.Give("CookedMeat", 30);
            w.Use("CookedMeat");
            w.Interact(alt: true);
            // All 30 stored items must come back as scene drops once the crate is gone.
            w.Crate.GetComponent<WearNTear>().Destroy();
            w.Wait(0.2f);
            Assert.False(w.Crate);
            var drops = Object.FindObjectsOfType<ItemDrop>();
            Assert.Equal(30, drops.Sum(d => d.m_itemData.m_stack));
        }
    }
}
