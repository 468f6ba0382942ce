/*
 * Keeps one food type per placed crate in the networked object's data (prefab name, count and
 * packed batch metadata) and shows it as a food model on an optional wooden plate. Only the data
 * owner writes that state. Other peers send RPCs: the owner stores what fits and sends the rest,
 * or any withdrawn food, back to the requester through the give RPC. Every peer's Update compares
 * the stored item with what is on screen and rebuilds the display when it changes. The owner also
 * sweeps matching ground drops into the crate at an interval. When the piece is destroyed, the
 * owner spills the contents as drops.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace TigerPlates
{
    /// <summary>
    /// A food box. One crate holds one food type, up to the configured capacity
    /// (see <see cref="Plugin.Capacity"/>), together with the metadata of the stored batch. Food goes in by
    /// using it on the crate, via "Store All" (alt plus use), or by being swept up from the ground nearby.
    ///
    /// Authority: the object's owner applies every change and streams it over the zdo. Everyone else
    /// requests it as an RPC.
    /// </summary>
    public class PantryCrate : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Children found in Awake: the crate child's renderers are hidden while a food model is
        /// shown, and the item child is the parent of the plate and food objects.
        /// </summary>
        internal const string CrateChildName = "lpc_crate";
        internal const string ItemChildName = "lpc_item";

        /// <summary>
        /// An empty item string means the crate is unassigned. The metadata is the FoodMeta byte
        /// form, which is empty after a clear.
        /// </summary>
        private const string ZdoItem = "lynx_pc_item";
        private const string ZdoAmount = "lynx_pc_amount";
        private const string ZdoMeta = "lynx_pc_meta";

        /// <summary>
        /// Add and Give carry the prefab name, a count and a FoodMeta package. The Register calls
        /// in Awake must use the same argument types as every InvokeRPC, or peers cannot decode
        /// them.
        /// </summary>
        private const string RpcAdd = "LPC_Add2";
        private const string RpcTake = "LPC_Take";
        private const string RpcClear = "LPC_Clear";
        private const string RpcGive = "LPC_Give2";

        /// <summary>
        /// Shared by all crates and resolved from the "item" layer on the first Awake. Zero means
        /// not yet resolved.
        /// </summary>
        private static int _itemMask;

        private ZNetView _nview;
        private Piece _piece;
        private Transform _itemRoot;
        private Renderer[] _crateRenderers;
        /// <summary>
        /// What the display was last built from. Update compares these with the live values so the
        /// model is rebuilt only when one of them changes.
        /// </summary>
        private string _shownItem;
        private int _shownVersion = -1;
        private bool _shownUpgraded;
        /// <summary>
        /// Time of the owner's next ground sweep.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// Reused on every sweep so that a drop with several colliders in the sphere is handled
        /// only once.
        /// </summary>
        private readonly HashSet<ItemDrop> _seen = new HashSet<ItemDrop>();
        /// <summary>
        /// Material instances made by TintWarm. They are owned by this crate and destroyed in
        /// ReleaseTint.
        /// </summary>
        private readonly List<Material> _tintedMats = new List<Material>();

        /// <summary>
        /// One plate material shared by all crates, rebuilt only when the configured plate colour
        /// differs from the colour it was made with.
        /// </summary>
        private static Material _plateMat;
        private static Color _plateMatColor;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();

            Transform crate = transform.Find(CrateChildName);
            // Without a crate child the array is empty, so RefreshVisual has no renderers to
            // toggle.
            _crateRenderers = crate ? crate.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            _itemRoot = transform.Find(ItemChildName);

            if (_itemMask == 0)
            {
                _itemMask = LayerMask.GetMask("item");
            }

            // Without data the component sets up no RPCs, no destroy hook and no initial display.
            if (_nview == null || _nview.GetZDO() == null)
            {
                return;
            }

            _nview.Register<string, int, ZPackage>(RpcAdd, RPC_Add);
            _nview.Register<int>(RpcTake, RPC_Take);
            _nview.Register(RpcClear, RPC_Clear);
            _nview.Register<string, int, ZPackage>(RpcGive, RPC_Give);

            // The destroy hook spills the stored food. OnDestroyed checks ownership, so only one
            // peer spills.
            WearNTear wnt = GetComponent<WearNTear>();
            if (wnt)
            {
                wnt.m_onDestroyed += OnDestroyed;
            }

            // A random offset of up to one second spreads the first sweeps of many crates loaded
            // together across different frames.
            _nextScan = Time.time + UnityEngine.Random.Range(0f, 1f);
            RefreshVisual();
        }

        /// <summary>
        /// Guards every read of the networked data. The Stored properties fall back to empty values
        /// when it is false.
        /// </summary>
        private bool Valid
        {
            get { return _nview != null && _nview.IsValid(); }
        }

        private string StoredItem
        {
            get { return Valid ? _nview.GetZDO().GetString(ZdoItem, "") : ""; }
        }

        private FoodMeta StoredMeta
        {
            get { return Valid ? FoodMeta.FromBytes(_nview.GetZDO().GetByteArray(ZdoMeta)) : new FoodMeta(); }
        }

        private int StoredAmount
        {
            get { return Valid ? _nview.GetZDO().GetInt(ZdoAmount, 0) : 0; }
        }

        /// <summary>
        /// Read from config on every use. A lowered capacity does not trim a larger stored amount;
        /// it only blocks further additions, because AcceptOwner clamps the free room at zero.
        /// </summary>
        private static int Cap
        {
            get { return Plugin.Capacity.Value; }
        }

        private void Update()
        {
            // Every peer polls the networked data here, so displays follow the owner's writes
            // without a dedicated refresh RPC.
            if (!Valid)
            {
                return;
            }

            // A rebuild happens when the item changes, when the plugin bumps its visual version
            // after a display setting changes, or when the upgraded state flips, for example when
            // the amount drops to zero.
            if (StoredItem != _shownItem || _shownVersion != Plugin.VisualVersion || UpgradedNow() != _shownUpgraded)
            {
                RefreshVisual();
            }

            // Only the owner sweeps, because picking drops up writes the crate data.
            if (_nview.IsOwner() && Time.time >= _nextScan)
            {
                _nextScan = Time.time + Plugin.PickupInterval.Value;
                PullNearbyItems();
            }
        }

        /// <summary>
        /// Shares its rule with the hover prefix, so the gold tint and the "hearty" label always
        /// agree.
        /// </summary>
        private bool UpgradedNow()
        {
            return HoldsUpgradedFood(GetItemData(StoredItem));
        }

        /// <summary>
        /// Build the model of the food held, on a round plate. While a food model is shown the crate's own
        /// meshes are hidden; when the food cannot be built the crate's own meshes stay.
        /// </summary>
        private void RefreshVisual()
        {
            // The shown state is recorded before any early return. A crate without an item root,
            // or a food that fails to build, therefore is not retried every frame.
            string item = StoredItem;
            _shownItem = item;
            _shownVersion = Plugin.VisualVersion;
            _shownUpgraded = UpgradedNow();

            if (!_itemRoot)
            {
                return;
            }

            // Destroy is deferred to the end of the frame, so the old children still count in
            // childCount until then.
            for (int i = _itemRoot.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_itemRoot.GetChild(i).gameObject);
            }
            ReleaseTint();

            bool built = false;
            if (!string.IsNullOrEmpty(item))
            {
                float foodSize = Plugin.ItemDisplaySize.Value;
                // The plate diameter is the food size times the plate scale. Example: size 0.5 and
                // scale 1.6 give a 0.8 plate. BuildPlate returns the plate's top height, or 0 with
                // plates off.
                float plateTop = BuildPlate(foodSize * Plugin.PlateScale.Value);
                // the food's base sits a little below the plate's surface, so it rests in the dish.
                float foodBase = plateTop > 0f ? plateTop * 0.85f : 0f;

                // Children from here on belong to the food model; the plate was added before it.
                // The tint loop starts here so the plate keeps its own colour.
                int firstChild = _itemRoot.childCount;
                // Build reports a positive size on success. Zero means no model could be made for
                // this item.
                built = ItemModelBuilder.Build(item, _itemRoot, foodSize, foodBase, false) > 0f;
                if (built && _shownUpgraded && Plugin.UpgradedTint.Value)
                {
                    for (int i = firstChild; i < _itemRoot.childCount; i++)
                    {
                        TintWarm(_itemRoot.GetChild(i));
                    }
                }

                // On failure every child is removed, plate included, so the crate shows only its
                // own meshes.
                if (!built)
                {
                    for (int i = _itemRoot.childCount - 1; i >= 0; i--)
                    {
                        UnityEngine.Object.Destroy(_itemRoot.GetChild(i).gameObject);
                    }
                }
            }

            // The crate meshes are hidden only while a food model is actually shown.
            foreach (Renderer r in _crateRenderers)
            {
                if (r)
                {
                    r.enabled = !built;
                }
            }
        }

        /// <summary>
        /// Give an upgraded food a gold warmth. The tint is applied to the renderer's own material copies,
        /// so other displays of the same food are not affected; the copies are destroyed with the display.
        /// </summary>
        private void TintWarm(Transform root)
        {
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Reading Renderer.materials gives per-renderer instances. They are recorded for
                // destruction so that repeated rebuilds do not leak materials.
                Material[] mats = r.materials;
                _tintedMats.AddRange(mats);
                foreach (Material m in mats)
                {
                    if (m == null)
                    {
                        continue;
                    }

                    if (m.HasProperty("_Color"))
                    {
                        // Multiplying shifts the colour toward gold. Example: white (1, 1, 1)
                        // becomes (1, 0.82, 0.6).
                        m.SetColor("_Color", m.GetColor("_Color") * new Color(1f, 0.82f, 0.6f));
                    }
                    if (m.HasProperty("_EmissionColor"))
                    {
                        m.EnableKeyword("_EMISSION");
                        m.SetColor("_EmissionColor", new Color(0.18f, 0.08f, 0f));
                    }
                }
                // The tinted instances are assigned back so the renderer uses the modified array.
                r.materials = mats;
            }
        }

        /// <summary>
        /// Runs before each rebuild and on destroy. The tinted food objects are destroyed at the
        /// same time, so these instances are no longer in use.
        /// </summary>
        private void ReleaseTint()
        {
            foreach (Material m in _tintedMats)
            {
                UnityEngine.Object.Destroy(m);
            }
            _tintedMats.Clear();
        }

        private void OnDestroy()
        {
            ReleaseTint();
        }

        private float BuildPlate(float diameter)
        {
            // Returns 0 when plates are turned off, which tells RefreshVisual to seat the food at
            // height 0.
            return !Plugin.ShowPlate.Value ? 0f : ItemModelBuilder.BuildPlate(_itemRoot, diameter, GetPlateMaterial());
        }

        /// <summary>
        /// The plate borrows its shader from the first configured item prefab that has a mesh material and
        /// swaps in a grain we draw ourselves: a rendered ring pattern around the centre.
        /// </summary>
        private static Material GetPlateMaterial()
        {
            Color color = Plugin.PlateColor.Value;
            // The cached material is reused while the configured colour is unchanged. A new colour
            // builds a fresh material and destroys the previous one further down.
            if (_plateMat && _plateMatColor == color)
            {
                return _plateMat;
            }

            Material shared = null;
            // The list is scanned in configured order, and the first prefab with a mesh material
            // wins. Names missing from the item database are skipped.
            foreach (string name in Plugin.SplitList(Plugin.PlateShaderItems.Value))
            {
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
                if (!prefab)
                {
                    continue;
                }
                foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer.sharedMaterial)
                    {
                        shared = renderer.sharedMaterial;
                        break;
                    }
                }
                if (shared)
                {
                    break;
                }
            }
            // No material is found when no listed prefab resolves, for example before the item
            // database exists. Nothing is cached then, so a later call searches again.
            if (!shared)
            {
                return null;
            }

            // A new Material copied from the shared one, so the source prefab's material is not
            // altered.
            var mat = new Material(shared)
            {
                name = "tigerplate_wood",
                mainTexture = MakeWoodTexture(color),
                mainTextureScale = Vector2.one,
                mainTextureOffset = Vector2.zero
            };
            if (mat.HasProperty("_BumpMap"))
            {
                // Removes the borrowed normal map, which was made for the source item's texture
                // and not for the ring pattern.
                mat.SetTexture("_BumpMap", null);
            }
            if (mat.HasProperty("_Color"))
            {
                // White, because the plate colour is already baked into the generated texture.
                mat.SetColor("_Color", Color.white);
            }

            if (_plateMat)
            {
                UnityEngine.Object.Destroy(_plateMat);
            }
            _plateMat = mat;
            _plateMatColor = color;
            Plugin.Log.LogDebug("Plate material from shader '" + shared.shader.name + "' (" + shared.name + ")");
            return mat;
        }

        /// <summary>Annual rings drawn from the distance to the centre, perturbed by a slow wobble so they are
        /// irregular the way a log's rings are. Built with mipmaps so the dense ring pattern blends as it
        /// foreshortens.</summary>
        private static Texture2D MakeWoodTexture(Color baseColor)
        {
            // Texture coordinates run from -0.5 to 0.5 around the centre. A frequency of 95 gives
            // a ring period of 2π/95, about 0.066, which is roughly 8.4 pixels across 128 pixels.
            const int size = 128;
            // Clamp wrapping stops the pattern from bleeding across opposite edges when it is
            // sampled near the rim.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "tigerplate_wood_tex",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x / (size - 1f) - 0.5f;
                    float dy = y / (size - 1f) - 0.5f;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    // Slow, broad wobble rather than high-frequency speckle: fine noise is what aliased.
                    float angle = Mathf.Atan2(dy, dx);
                    float wobble = 0.012f * Mathf.Sin(angle * 5f) + 0.006f * Mathf.Sin(angle * 13f + 1.3f);
                    float rings = 0.5f + 0.5f * Mathf.Sin((radius + wobble) * 95f);
                    // Narrow the rings into dark bands between wide lighter wood, like a plank.
                    rings = Mathf.Pow(rings, 3f);
                    // one slow grain that turns with the plank, not per-pixel salt-and-pepper.
                    float grain = Mathf.PerlinNoise(x * 0.35f, y * 0.05f);
                    // The shade ranges from 0.64 (dark ring, no grain) to 0.96 (no ring, full
                    // grain) of the base colour.
                    float shade = 0.82f + 0.14f * grain - 0.18f * rings;
                    Color c = baseColor * shade;
                    c.a = 1f;
                    pixels[y * size + x] = c;
                }
            }
            tex.SetPixels(pixels);
            // Apply with true builds the mip chain and uploads the pixels.
            tex.Apply(true);
            return tex;
        }

        public string GetHoverName()
        {
            ItemDrop.ItemData data = GetItemData(StoredItem);
            // An unassigned crate shows the piece's own name. Otherwise it shows the food name
            // with the optional quality prefix.
            return data == null ? _piece.m_name : QualityPrefix(data) + data.m_shared.m_name;
        }

        /// <summary>
        /// Whether the crate holds a raised-quality batch of a food that normally has only one quality level.
        /// Read from the metadata the crate stores with the food.
        /// </summary>
        private bool HoldsUpgradedFood(ItemDrop.ItemData data)
        {
            // The amount check matters because a crate emptied by taking keeps its metadata until
            // it is cleared. Such a crate does not count as upgraded.
            return data != null && data.m_shared.m_maxQuality <= 1 && StoredAmount > 0 && StoredMeta.Quality > 1;
        }

        /// <summary>The highlight colour matches the warmth tint of the displayed food.</summary>
        private string QualityPrefix(ItemDrop.ItemData data)
        {
            return HoldsUpgradedFood(data) ? "<color=#FFB060>$lpc_hearty</color> " : "";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (!Valid)
            {
                return "";
            }
            Localization loc = Localization.instance;
            string item = StoredItem;
            int amount = StoredAmount;

            // This access check passes false for both flags, the same call Interact makes with
            // true as its third argument. Without access only the name and a no-access line are
            // shown.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return loc.Localize(_piece.m_name + "\n$piece_noaccess");
            }

            var sb = new StringBuilder();
            ItemDrop.ItemData data = GetItemData(item);
            // The only way to assign a food is UseItem, because taking, storing all and sweeping
            // all require an item that is already set.
            if (data == null)
            {
                sb.Append(_piece.m_name).Append(" <color=#999999>($lpc_unassigned)</color>\n");
                sb.Append("[<color=yellow><b>1-8</b></color>] $lpc_assign_hint");
                return loc.Localize(sb.ToString());
            }

            sb.Append(QualityPrefix(data)).Append(data.m_shared.m_name);
            sb.Append("  <color=orange>").Append(amount).Append("</color> / ").Append(Cap).Append('\n');
            sb.Append("[<color=yellow><b>$KEY_Use</b></color>] $lpc_take\n");
            // The clear-key line mirrors Interact: with stock the key takes one, and when empty it
            // clears the assignment.
            if (amount > 0)
            {
                sb.Append("[<color=yellow><b>").Append(Plugin.ClearKey.Value).Append(" + $KEY_Use</b></color>] $lpc_take_one\n");
            }
            sb.Append("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $lpc_store_all");
            if (amount <= 0)
            {
                sb.Append("\n[<color=yellow><b>").Append(Plugin.ClearKey.Value).Append(" + $KEY_Use</b></color>] $lpc_clear");
            }
            return loc.Localize(sb.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use is ignored, so keeping the key down does not repeat takes.
            if (hold || !Valid)
            {
                return false;
            }
            var player = user as Player;
            // Only the local player acts. Requests and replies are then tied to this peer.
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true))
            {
                // Returning true consumes the use even when access is denied.
                return true;
            }

            string item = StoredItem;
            if (ZInput.GetKey(Plugin.ClearKey.Value, false))
            {
                if (string.IsNullOrEmpty(item))
                {
                    return true;
                }
                // With the clear key, a stocked crate gives one item and an empty crate is
                // unassigned.
                if (StoredAmount > 0)
                {
                    TakeAmount(player, item, 1);
                }
                else
                {
                    // The owner checks again that the amount is zero, so food added in the
                    // meantime is not wiped. The message is shown locally whatever the owner
                    // decides.
                    _nview.InvokeRPC(RpcClear);
                    player.Message(MessageHud.MessageType.Center, "$lpc_msg_cleared");
                }
                return true;
            }

            if (string.IsNullOrEmpty(item))
            {
                player.Message(MessageHud.MessageType.Center, "$lpc_assign_hint");
                return true;
            }
            // Alt moves all matching stacks from the inventory. A plain use takes up to one full
            // stack.
            if (alt)
            {
                StoreAll(player, item);
            }
            else
            {
                TakeStack(player, item);
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            var player = user as Player;
            if (!Valid || player == null || player != Player.m_localPlayer)
            {
                return false;
            }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true))
            {
                return true;
            }
            if (!Plugin.IsAllowed(item))
            {
                player.Message(MessageHud.MessageType.Center, "$lpc_msg_notfood");
                return true;
            }

            string name = item.m_dropPrefab.name;
            string current = StoredItem;
            // An unassigned crate counts as empty whatever amount is stored.
            int existing = string.IsNullOrEmpty(current) ? 0 : StoredAmount;
            if (!string.IsNullOrEmpty(current) && current != name)
            {
                ItemDrop.ItemData have = GetItemData(current);
                player.Message(MessageHud.MessageType.Center, "$lpc_msg_wrongfood " + (have != null ? have.m_shared.m_name : current));
                return true;
            }

            FoodMeta meta = FoodMeta.From(item);
            // Batches are compared only when food is held. An empty crate takes any batch and
            // adopts its metadata.
            if (existing > 0 && !FoodMeta.CanMerge(StoredMeta, meta))
            {
                player.Message(MessageHud.MessageType.Center, "$lpc_msg_differentbatch");
                return true;
            }

            // Example: capacity 50, 40 stored, a stack of 20 gives n = 10. Ten are removed and the
            // stack keeps the other 10.
            int n = Mathf.Min(item.m_stack, Cap - existing);
            if (n <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$lpc_msg_full");
                return true;
            }

            // Items leave the inventory before the request. Whatever the owner cannot accept comes
            // back through the give RPC.
            player.GetInventory().RemoveItem(item, n);
            _nview.InvokeRPC(RpcAdd, name, n, meta.ToPackage());
            return true;
        }

        private void TakeStack(Player player, string item)
        {
            ItemDrop.ItemData data = GetItemData(item);
            if (data == null)
            {
                return;
            }
            // Asks for one full stack of the food's stack size. TakeAmount then limits it to the
            // stock and to inventory room.
            TakeAmount(player, item, data.m_shared.m_maxStackSize);
        }

        private void TakeAmount(Player player, string item, int count)
        {
            int amount = StoredAmount;
            if (amount <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$lpc_msg_empty");
                return;
            }
            ItemDrop.ItemData data = GetItemData(item);
            if (data == null)
            {
                return;
            }
            // Example: 3 stored and a request of 20 gives 3. A count of 0 still asks for 1.
            int want = Mathf.Min(amount, Mathf.Max(1, count));

            // Only what fits is requested, and the owner subtracts exactly that amount from the
            // stock.
            int room = RoomFor(player.GetInventory(), data, StoredMeta, want);
            if (room <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$lpc_msg_invfull");
                return;
            }
            _nview.InvokeRPC(RpcTake, room);
        }

        private void StoreAll(Player player, string item)
        {
            Inventory inv = player.GetInventory();
            // The amount and crateMeta below are kept up to date locally after each stack, and the
            // networked data is not read again between requests.
            int amount = StoredAmount;
            if (amount >= Cap)
            {
                player.Message(MessageHud.MessageType.Center, "$lpc_msg_full");
                return;
            }
            FoodMeta crateMeta = StoredMeta;
            int moved = 0;
            int skipped = 0;
            // Loops over a copy because RemoveItem changes the inventory's own list. Equipped
            // items and other foods are skipped.
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (amount >= Cap)
                {
                    break;
                }
                if (it.m_dropPrefab == null || it.m_dropPrefab.name != item || it.m_equipped)
                {
                    continue;
                }
                FoodMeta meta = FoodMeta.From(it);
                // A mismatching batch is counted so the final message can say why nothing moved.
                if (amount > 0 && !FoodMeta.CanMerge(crateMeta, meta))
                {
                    skipped++;
                    continue;
                }

                // Example: capacity 50, 35 held, stacks of 10 and 10. The first adds 10 and the
                // second adds 5, leaving 5 in the inventory.
                int n = Mathf.Min(it.m_stack, Cap - amount);
                inv.RemoveItem(it, n);
                _nview.InvokeRPC(RpcAdd, item, n, meta.ToPackage());
                // the owner recomputes with the same merge rule, so the two copies agree.
                crateMeta = FoodMeta.Merge(crateMeta, amount, meta, n);
                amount += n;
                moved += n;
            }
            // The batch message appears only when nothing moved and at least one stack was refused
            // for its metadata.
            if (moved <= 0)
            {
                player.Message(MessageHud.MessageType.Center, skipped > 0 ? "$lpc_msg_differentbatch" : "$lpc_msg_nothing");
            }
        }

        /// <summary>How much of <paramref name="want"/> fits in the inventory: free slots plus matching stacks.
        /// Never request more than the inventory can accept, or the surplus is dropped on the ground.</summary>
        private static int RoomFor(Inventory inv, ItemDrop.ItemData template, FoodMeta meta, int want)
        {
            // Example: 2 empty slots with a stack size of 20 give 40, and a matching stack of 12
            // adds 8 more. The scan stops early once the room covers the request.
            int max = template.m_shared.m_maxStackSize;
            int room = inv.GetEmptySlots() * max;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (room >= want)
                {
                    break;
                }
                // Stacks are matched by display name, then by identical quality, variant and data
                // entries.
                if (it.m_shared.m_name != template.m_shared.m_name)
                {
                    continue;
                }
                FoodMeta m = FoodMeta.From(it);
                // The equal count combined with the one-way lookup below makes this a full
                // dictionary equality check.
                if (m.Quality != meta.Quality || m.Variant != meta.Variant || m.Data.Count != meta.Data.Count)
                {
                    continue;
                }
                bool differs = false;
                foreach (var pair in m.Data)
                {
                    if (!meta.Data.TryGetValue(pair.Key, out string other) || other != pair.Value)
                    {
                        differs = true;
                        break;
                    }
                }
                if (differs)
                {
                    continue;
                }
                room += Mathf.Max(0, max - it.m_stack);
            }
            return Mathf.Min(room, want);
        }

        // ---------------------------------------------------------------- RPC, owner side

        private void RPC_Add(long sender, string item, int amount, ZPackage metaPkg)
        {
            // Only the owner writes. Non-positive amounts are dropped, so nothing is added and
            // nothing refunded.
            if (!_nview.IsOwner() || amount <= 0)
            {
                return;
            }
            FoodMeta incoming = FoodMeta.Read(metaPkg);
            // Example: capacity 50, 45 held, 10 sent. Five are accepted and 5 are sent back to the
            // sender.
            int accepted = AcceptOwner(item, amount, incoming);
            int refund = amount - accepted;
            if (refund > 0)
            {
                // Pantry is full, or holds a different batch: give it back rather than losing it.
                _nview.InvokeRPC(sender, RpcGive, item, refund, incoming.ToPackage());
            }
        }

        /// <summary>Store up to the free capacity and merge the metadata. A different batch is refused
        /// rather than merged.</summary>
        private int AcceptOwner(string item, int amount, FoodMeta incoming)
        {
            ZDO zdo = _nview.GetZDO();
            // Also called directly by the sweep, which has no sender to refund.
            string current = zdo.GetString(ZdoItem, "");
            int existing = zdo.GetInt(ZdoAmount, 0);
            if (!string.IsNullOrEmpty(current) && current != item)
            {
                return 0;
            }
            // A stale amount under an empty item is treated as zero.
            if (string.IsNullOrEmpty(current))
            {
                existing = 0;
            }

            FoodMeta held = FoodMeta.FromBytes(zdo.GetByteArray(ZdoMeta));
            if (existing > 0 && !FoodMeta.CanMerge(held, incoming))
            {
                return 0;
            }

            // The clamp covers an amount that is already above a lowered capacity, which gives 0
            // instead of a negative number.
            int n = Mathf.Clamp(Cap - existing, 0, amount);
            if (n <= 0)
            {
                return 0;
            }

            if (string.IsNullOrEmpty(current))
            {
                zdo.Set(ZdoItem, item);
            }
            // The merge weights the held and incoming metadata by their counts, existing and n.
            // StoreAll uses the same call to predict this result.
            zdo.Set(ZdoMeta, FoodMeta.Merge(held, existing, incoming, n).ToBytes());
            zdo.Set(ZdoAmount, existing + n);
            return n;
        }

        private void RPC_Take(long sender, int want)
        {
            if (!_nview.IsOwner() || want <= 0)
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            string item = zdo.GetString(ZdoItem, "");
            int amount = zdo.GetInt(ZdoAmount, 0);
            // The request is limited to the current stock, which may have dropped since the
            // requester read it.
            int n = Mathf.Min(want, amount);
            if (string.IsNullOrEmpty(item) || n <= 0)
            {
                return;
            }
            // The item and metadata are kept at zero stock, so the crate stays assigned to this
            // food until it is cleared.
            zdo.Set(ZdoAmount, amount - n);
            FoodMeta meta = FoodMeta.FromBytes(zdo.GetByteArray(ZdoMeta));
            _nview.InvokeRPC(sender, RpcGive, item, n, meta.ToPackage());
        }

        private void RPC_Clear(long sender)
        {
            if (!_nview.IsOwner())
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // A crate that still holds food is never cleared.
            if (zdo.GetInt(ZdoAmount, 0) > 0)
            {
                return;
            }
            // All three keys are reset, and the empty byte array clears the metadata.
            zdo.Set(ZdoItem, "");
            zdo.Set(ZdoAmount, 0);
            zdo.Set(ZdoMeta, new byte[0]);
        }

        private void RPC_Give(long sender, string item, int amount, ZPackage metaPkg)
        {
            Player player = Player.m_localPlayer;
            // Runs on the requesting peer. Gives are accepted only from the current data owner and
            // go to this peer's own player.
            if (!player || amount <= 0 || !Valid || sender != _nview.GetZDO().GetOwner())
            {
                return;
            }
            GiveToPlayer(player, item, amount, FoodMeta.Read(metaPkg));
        }

        // ---------------------------------------------------------------- item binding

        /// <summary>
        /// Build the item with the metadata it was stored with.
        /// </summary>
        private static ItemDrop.ItemData MakeItem(GameObject prefab, ItemDrop drop, int n, FoodMeta meta)
        {
            // Clones the prefab's template item. Count, world level and batch metadata are then
            // set on the clone.
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = n;
            data.m_worldLevel = Game.m_worldLevel;
            meta.ApplyTo(data);
            return data;
        }

        private static void GiveToPlayer(Player player, string item, int amount, FoodMeta meta)
        {
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // With an unknown prefab the amount is logged and dropped.
            if (!drop)
            {
                Plugin.Log.LogWarning("Unknown item '" + item + "' while giving " + amount + "; lost");
                return;
            }

            Inventory inv = player.GetInventory();
            // At least 1, so a zero stack size cannot make the loop below spin forever.
            int stackMax = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int remaining = amount;
            while (remaining > 0)
            {
                int n = Mathf.Min(remaining, stackMax);
                ItemDrop.ItemData data = MakeItem(prefab, drop, n, meta);

                // A stack that does not fit is dropped 0.6 units in front of the player and one
                // unit up, not lost.
                if (inv.CanAddItem(data, n) && inv.AddItem(data))
                {
                    player.ShowPickupMessage(data, n);
                }
                else
                {
                    Transform t = player.transform;
                    ItemDrop.DropItem(data, n, t.position + t.forward * 0.6f + Vector3.up, t.rotation);
                }
                remaining -= n;
            }
        }

        // ---------------------------------------------------------------- auto pickup

        /// <summary>
        /// Sweeps nearby world drops of the stored item into the pantry. Owner only; drops owned by someone
        /// else are requested first and picked up on a later sweep.
        /// </summary>
        private void PullNearbyItems()
        {
            float radius = Plugin.PickupRadius.Value;
            string stored = StoredItem;
            // A radius of zero or below turns sweeping off. Nothing is swept for an unassigned
            // crate.
            if (radius <= 0f || string.IsNullOrEmpty(stored))
            {
                return;
            }

            // Stop sweeping the ground once there is no room left, so a full pantry leaves the rest lying.
            if (StoredAmount >= Cap)
            {
                return;
            }

            _seen.Clear();
            foreach (Collider hit in Physics.OverlapSphere(transform.position, radius, _itemMask))
            {
                var drop = hit.GetComponentInParent<ItemDrop>();
                if (!drop || !_seen.Add(drop))
                {
                    continue;
                }
                // Drops are matched by prefab name, the same form as the stored item.
                if (Utils.GetPrefabName(drop.gameObject) != stored)
                {
                    continue;
                }

                ZNetView nview = drop.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid())
                {
                    continue;
                }

                // Only whole stacks are taken. A drop that would overflow the capacity is left
                // lying instead of being split. StoredAmount is read again on each pass, so it
                // includes drops already taken this sweep.
                int n = drop.m_itemData.m_stack;
                if (StoredAmount + n > Cap)
                {
                    continue;
                }
                FoodMeta incoming = FoodMeta.From(drop.m_itemData);
                if (StoredAmount > 0 && !FoodMeta.CanMerge(StoredMeta, incoming))
                {
                    continue;
                }

                // A drop that cannot be picked up yet is skipped. If another peer holds it,
                // ownership is requested so a later sweep can take it.
                if (!drop.CanPickup(true))
                {
                    if (!nview.IsOwner())
                    {
                        drop.RequestOwn();
                    }
                    continue;
                }

                // The drop is destroyed only when its full stack was stored.
                if (AcceptOwner(stored, n, incoming) == n)
                {
                    ZNetScene.instance.Destroy(drop.gameObject);
                }
            }
        }

        // ---------------------------------------------------------------- destruction

        /// <summary>Pantries spill. Owner only, so it cannot duplicate; everyone else just goes away.</summary>
        private void OnDestroyed()
        {
            // Only the owner spills. Other peers' copies of the data would otherwise drop the same
            // food again.
            if (!Valid || !_nview.IsOwner())
            {
                return;
            }

            string item = StoredItem;
            int amount = StoredAmount;
            if (string.IsNullOrEmpty(item) || amount <= 0)
            {
                return;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                return;
            }

            FoodMeta meta = StoredMeta;
            int stackMax = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            // Example: 45 stored with a stack size of 20 drops stacks of 20, 20 and 5. Each lands
            // within 0.3 of a point half a unit above the crate and gets a random turn.
            while (amount > 0)
            {
                int n = Mathf.Min(amount, stackMax);
                ItemDrop.ItemData data = MakeItem(prefab, drop, n, meta);
                Vector3 pos = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
                ItemDrop.DropItem(data, n, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                amount -= n;
            }
            // The amount is zeroed after spilling.
            _nview.GetZDO().Set(ZdoAmount, 0);
        }

        /// <summary>
        /// Resolve a stored prefab name to the prefab's item data. Batch metadata lives in the
        /// <see cref="FoodMeta"/> stored with the crate, not on this.
        /// </summary>
        private static ItemDrop.ItemData GetItemData(string item)
        {
            // Null for an empty name, a missing item database, an unknown prefab or a prefab
            // without an ItemDrop.
            if (string.IsNullOrEmpty(item) || !ObjectDB.instance)
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            // Returns the prefab's own item data object, not a copy. Callers in this class only
            // read from it.
            return drop ? drop.m_itemData : null;
        }
    }
}
