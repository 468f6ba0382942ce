using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TigerPlates
{
    /// <summary>
    /// Everything a stored meal remembers about its cooking: the crafting quality,
    /// the visual variant, the crafter and the custom data (food values, food duration,
    /// the freshness timer and whatever else other mods put there). It is copied from
    /// and applied back onto an inventory item (<see cref="ItemDrop.ItemData.m_customData"/> and co.).
    /// </summary>
    internal sealed class FoodMeta
    {
        public int Quality = 1;
        public int Variant;
        public long CrafterID;
        public string CrafterName = "";
        public Dictionary<string, string> Data = new Dictionary<string, string>();

        internal const string KeyFood = "pt.food";
        internal const string KeyFoodDur = "pt.fooddur";
        internal const string KeyFresh = "pt.foodfresh";

        /// <summary>
        /// Meal stats that really are amounts - food value, food duration - and so can
        /// be merged by weighted averages. Every other data key has to match for two
        /// meals to merge.
        /// </summary>
        private static readonly string[] Averaged = { KeyFood, KeyFoodDur };

        /// <summary>Copy of the item's quality, variant, crafter and custom data.</summary>
        public static FoodMeta From(ItemDrop.ItemData it)
        {
            return new FoodMeta
            {
                Quality = it.m_quality,
                Variant = it.m_variant,
                CrafterID = it.m_crafterID,
                CrafterName = it.m_crafterName ?? "",
                Data = it.m_customData != null ? new Dictionary<string, string>(it.m_customData) : new Dictionary<string, string>()
            };
        }

        public FoodMeta Clone()
        {
            return new FoodMeta
            {
                Quality = Quality, Variant = Variant, CrafterID = CrafterID, CrafterName = CrafterName,
                Data = new Dictionary<string, string>(Data)
            };
        }

        /// <summary>Put this meta onto an actual inventory item (used when dealing from the crate).</summary>
        public void ApplyTo(ItemDrop.ItemData it)
        {
            it.m_quality = Quality;
            it.m_variant = Variant;
            it.m_crafterID = CrafterID;
            it.m_crafterName = CrafterName;
            it.m_customData = new Dictionary<string, string>(Data);
        }

        /// <summary>True when the data block holds any key that is not bookkeeping.</summary>
        public bool HasBonuses
        {
            get { return Data.Keys.Any(k => !IsBookkeeping(k)); }
        }

        // --- serialisation -----------------------------------------------------

        public void Write(ZPackage pkg)
        {
            pkg.Write(1); // version
            pkg.Write(Quality);
            pkg.Write(Variant);
            pkg.Write(CrafterID);
            pkg.Write(CrafterName ?? "");
            pkg.Write(Data.Count);
            foreach (var kv in Data)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value ?? "");
            }
        }

        public static FoodMeta Read(ZPackage pkg)
        {
            var f = new FoodMeta();
            int ver = pkg.ReadInt();
            // Only format 1 is understood; any other version yields a default meta (quality 1, no
            // data) and leaves the rest of the package unread.
            if (ver != 1) return f;
            f.Quality = pkg.ReadInt();
            f.Variant = pkg.ReadInt();
            f.CrafterID = pkg.ReadLong();
            f.CrafterName = pkg.ReadString();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                string k = pkg.ReadString();
                // A repeated key keeps the last value instead of throwing, as Add would.
                f.Data[k] = pkg.ReadString();
            }
            return f;
        }

        public ZPackage ToPackage() { var p = new ZPackage(); Write(p); return p; }
        public byte[] ToBytes() { return ToPackage().GetArray(); }

        public static FoodMeta FromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return new FoodMeta();
            // A truncated or corrupt package throws inside Read; the meal then falls back to plain
            // defaults rather than failing the load.
            try { return Read(new ZPackage(bytes)); }
            catch (Exception e) { Plugin.Log.LogWarning("Unreadable crate food data, treating as plain: " + e.Message); return new FoodMeta(); }
        }

        // --- merging -----------------------------------------------------------

        /// <summary>
        /// Whether two stored meals may share one pile. Quality and variant must match.
        /// The data block has to be equal apart from bookkeeping keys, the freshness
        /// timer and, when <see cref="Plugin.MergeFoodBonuses"/> is on, the two averaged
        /// meal stats. A pile with a freshness timer and one without only merge when
        /// both have the same known crafter.
        /// </summary>
        public static bool CanMerge(FoodMeta a, FoodMeta b)
        {
            if (a.Quality != b.Quality || a.Variant != b.Variant) return false;
            bool avg = Plugin.MergeFoodBonuses.Value;
            // Bookkeeping keys and the freshness timer never block a merge; the timer is judged
            // separately below.
            bool Compared(string k) { return !IsBookkeeping(k) && k != KeyFresh; }
            var keys = a.Data.Keys.Union(b.Data.Keys).Where(Compared);
            foreach (string key in keys)
            {
                if (avg && Averaged.Contains(key)) continue;
                string va, vb;
                // A key missing on one side reads as null, so a key present on only one meal keeps
                // them apart.
                a.Data.TryGetValue(key, out va); b.Data.TryGetValue(key, out vb);
                if (va != vb) return false;
            }
            bool af = a.Data.ContainsKey(KeyFresh), bf = b.Data.ContainsKey(KeyFresh);
            // A freshness timer on only one side keeps the piles apart unless both
            // come from the same known crafter.
            return af == bf || (a.CrafterID != 0 && a.CrafterID == b.CrafterID);
        }

        /// <summary>
        /// Meta of a pile after `nb` meals of `b` are added to `na` meals of `a`. With
        /// merging of bonuses on, the averaged stats become the count-weighted mean;
        /// the freshness timer is `a`'s, or `b`'s when `a` has none.
        /// </summary>
        public static FoodMeta Merge(FoodMeta a, int na, FoodMeta b, int nb)
        {
            // An empty receiving pile simply takes the incoming meta, so a zero count never
            // divides below.
            if (na <= 0) return b.Clone();
            var r = a.Clone();
            if (nb <= 0) return r;
            if (Plugin.MergeFoodBonuses.Value)
            {
                // Float sum so the division below is not integer division; na and nb are both
                // positive here.
                float total = na + nb;
                foreach (string key in Averaged)
                {
                    if (!a.Data.ContainsKey(key) && !b.Data.ContainsKey(key)) continue;
                    // A missing or unparsable value counts as 0. Example: 3 meals at food 30 plus
                    // 1 meal without it gives (90 + 0) / 4 = 22.5.
                    float v = (Val(a.Data, key) * na + Val(b.Data, key) * nb) / total;
                    // "R" with the invariant culture writes a value that parses back exactly
                    // whatever the player's locale; a zero or negative mean drops the key.
                    if (v > 0f) r.Data[key] = v.ToString("R", CultureInfo.InvariantCulture);
                    else r.Data.Remove(key);
                }
            }
            string fb;
            // Never overwrites a's timer; b's is only taken when a has none.
            if (!r.Data.ContainsKey(KeyFresh) && b.Data.TryGetValue(KeyFresh, out fb)) r.Data[KeyFresh] = fb;
            return r;
        }

        private static float Val(Dictionary<string, string> d, string key)
        {
            string s; float f;
            // Parsed with the invariant culture to match how Merge writes the value.
            return d.TryGetValue(key, out s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : 0f;
        }

        // --- Path of Valheiman bookkeeping --------------------------------------

        /// <summary>
        /// PoV's own rule when it is installed (reflected, never referenced); the small
        /// built-in list is the fallback and the answer when PoV is absent.
        /// </summary>
        private static Func<string, bool> _povBookkeeping;
        private static bool _povLookedUp;

        internal static bool IsBookkeeping(string key)
        {
            if (!_povLookedUp)
            {
                // Set before the lookup so a failed reflection attempt is not repeated on every
                // call.
                _povLookedUp = true;
                try
                {
                    // Looked up by name with throwOnError false, so without the assembly this
                    // yields null instead of throwing.
                    var m = Type.GetType("PassiveTree.StackRules, PathOfValheiman", false)?.GetMethod(
                        "Bookkeeping", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                        null, new[] { typeof(string) }, null);
                    if (m != null && m.ReturnType == typeof(bool))
                        _povBookkeeping = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), m);
                }
                catch (Exception e) { Plugin.Log.LogDebug("PoV StackRules.Bookkeeping unavailable, using built-in list: " + e.Message); }
            }
            if (_povBookkeeping != null)
            {
                // A throwing delegate is dropped for good and the built-in list answers from then
                // on.
                try { if (_povBookkeeping(key)) return true; }
                catch { _povBookkeeping = null; }
            }

            // Checked even when the reflected rule says no, so these keys always count as
            // bookkeeping.
            return key == "pt.born" || key == "pt.bonus" || key == "valheiman.equipment.v1.cell" || key == "pt.fish.caught" || key.StartsWith("pt.work.", StringComparison.Ordinal);
        }
    }
}
