/*
 * Supplies the inventory's view of game items: stack limits, whether two items merge, display
 * names, weapon attribute lines, durability bars and icons. Most queries try specialised lookups
 * first (pickaxe tiers, item definitions, salvage data, special items) and fall back to the game's
 * own item fields. An icon that no lookup supplies is built lazily. PlainIcon queues the item once
 * per prefab name and returns null. Each Pump call photographs one queued model, shrinks it to a
 * 32x32 icon and caches it, or caches a checkerboard if no usable picture results. Callers
 * therefore get null for that prefab until Pump has reached it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    internal static class MinerItems
    {
        /// <summary>
        /// Used when neither an item definition nor salvage data gives a stack limit.
        /// </summary>
        internal const int DefaultMaxStack = 1;
        /// <summary>
        /// Icon cache keyed by prefab name, with the empty string for a null name. Only Pump adds
        /// to it, with either a photographed icon or the shared checkerboard.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Items waiting for Pump to photograph them, in request order.
        /// </summary>
        private static readonly Queue<Item> wanted = new Queue<Item>();
        /// <summary>
        /// Prefab keys that have ever been queued. Keys are never removed, so each prefab is
        /// photographed at most once.
        /// </summary>
        private static readonly HashSet<string> queued = new HashSet<string>();
        /// <summary>
        /// Matches any rich-text tag such as "&lt;b&gt;" or "&lt;/color&gt;", so Name can strip
        /// them.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Tags =
            new System.Text.RegularExpressions.Regex("<[^>]*>");
        private static readonly Color AttrGrey = MCAssets.Argb(0xFFAAAAAAu);
        private static readonly Color AttrGreen = MCAssets.Argb(0xFF00AA00u);
        /// <summary>
        /// Checkerboard shared by every failed icon, built on first use by Missing.
        /// </summary>
        private static Texture2D missing;

        internal static int MaxStack(Item item)
        {
            // A definition's stack size wins and is clamped to at least 1, so a definition stack
            // of 0 still gives 1. Otherwise a positive salvage limit is used, and failing that the
            // default of 1.
            MCItemDef d = MCItems.DefOf(item);
            if (d != null)
                return Mathf.Max(1, d.stack);
            int infinity = MinerSalvage.MaxStack(item);
            return infinity > 0 ? infinity : DefaultMaxStack;
        }

        // Items in use never stack. Otherwise same kind or same prefab name,
        // then either a stackable definition or the same stored data beyond
        // the slot refs.
        internal static bool SameStack(Item a, Item b)
        {
            if (a != null && b != null && (a.HasTag("inuse") || b.HasTag("inuse"))) return false;
            // Shop listings and owned items don't merge, nor do listings of
            // different shops or prices.
            if (a == null || b == null) return false;
            // Reached only with both items non-null. Purchase state and the shop and price data
            // entries must agree before any kind or prefab match counts.
            if (a.HasTag("unpurchased") != b.HasTag("unpurchased") ||
                MCItems.Data(a, "hnr_shop") != MCItems.Data(b, "hnr_shop") ||
                MCItems.Data(a, "hnr_price") != MCItems.Data(b, "hnr_price"))
                return false;
            // A salvage kind match accepts the pair before the prefab, bound and data checks, so
            // such items stack even with different prefab names.
            if (MinerSalvage.SameKind(a, b)) return true;
            if (a.prefabName != b.prefabName) return false;
            // Bound stuff stacks only with itself.
            if (a.HasTag("hnr_bound") != b.HasTag("hnr_bound")) return false;
            MCItemDef d = MCItems.DefOf(a);
            // A stackable definition skips the data comparison entirely.
            if (d != null && d.Stackable) return true;
            // The lists are copied so RemoveAll leaves the items' own data untouched, and null
            // data counts as empty.
            List<string> da = new List<string>(a.data ?? new List<string>());
            List<string> db = new List<string>(b.data ?? new List<string>());
            // Slot and count entries only record where an item sits and how many there are. They
            // are dropped so two otherwise identical items still match.
            da.RemoveAll(s => s.StartsWith("mcslot:") || s.StartsWith("mccount:"));
            db.RemoveAll(s => s.StartsWith("mcslot:") || s.StartsWith("mccount:"));
            // The comparison is by position, so the same entries in a different order do not
            // stack.
            if (da.Count != db.Count) return false;
            for (int i = 0; i < da.Count; i++)
                if (da[i] != db[i]) return false;
            return true;
        }

        internal static string Name(Item item)
        {
            // Names are tried in order: tier title, definition name, salvage name, then the game's
            // own name. A null item gives the empty string.
            if (item == null) return "";
            var t = MinerPickaxe.TierOf(item);
            if (t != null) return t.title;
            MCItemDef d = MCItems.DefOf(item);
            if (d != null) return d.name;
            string r = MinerSalvage.RoachName(item);
            if (r != null) return r;
            // The game's own name, with rich-text tags stripped.
            string n = string.IsNullOrEmpty(item.itemName) ? item.prefabName : item.itemName;
            // For example "<b>Rope</b> " becomes "Rope". The ?? "" covers an item whose item name
            // and prefab name are both missing.
            return Tags.Replace(n ?? "", "").Trim();
        }

        // Minecraft-style "When in Hand" lines for weapons. Null where there
        // are no such lines to show.
        internal static List<(string text, Color color)> Attributes(Item item)
        {
            var t = MinerPickaxe.TierOf(item);
            // Only pickaxe-tier items get these lines, and spears are excluded.
            if (t == null || t.kind == MinerPickaxe.Kind.Spear) return null;
            // Rounds to two decimals and prints with the invariant culture, dropping trailing
            // zeros: 2.0 prints "2", 1.5 prints "1.5", 1.256 prints "1.26".
            string N(float v) => Math.Round(v, 2).ToString("0.##",
                                System.Globalization.CultureInfo.InvariantCulture);
            // The first entry is an empty spacer line. Damage and speed are the tier's base values
            // multiplied by the enchantment factors.
            return new List<(string, Color)> {
                ("", AttrGrey),
                ("When in Hand:", AttrGrey),
                (" " + N(t.mcDamage * Enchants.DamageFactor(item)) + " Attack Damage", AttrGreen),
                (" " + N(CombatFatigue.Speed(t) * Enchants.SpeedFactor(item)) +
                    " Attack Speed", AttrGreen),
            };
        }

        // The (left, max) pair for an item's durability bar, or null when
        // the item has none to show.
        internal static (float left, float max)? Durability(Item item)
        {
            // Endermites report their own life values. Bound kit items never show a bar.
            if (Endermite.Is(item)) return EndermiteLife.Of(item);
            if (KnightKit.IsBound(item)) return default((float, float)?);
            var t = MinerPickaxe.TierOf(item);
            if (t == null)
            {
                // Despite its name, left holds the maximum here. A bar is shown only when that
                // maximum is positive.
                float left = MCItems.MaxDurability(item);
                return left > 0f
                    ? (MCItems.DurabilityLeft(item), left) : default((float, float)?);
            }
            if (t.unbreakable) return default((float, float)?);
            // Tier items report their remaining uses against the tier's maxUses, unless the tier
            // is unbreakable.
            return (MinerPickaxe.Uses(item), (float)t.maxUses);
        }

        // The item's icon; enchanted and anomalous items also get the
        // enchantment glint.
        internal static Texture2D Icon(Item item)
        {
            var plain = PlainIcon(item);
            // A null plain icon usually means the photograph is still queued, so null is passed
            // through and the caller can ask again later.
            if (plain == null) return null;
            // Anomalous items and cursed enchanted items pass 1 as the last Glint.On argument.
            // Other enchanted items pass 0.
            if (Anomalous(item)) return Glint.On(plain, 1f, 1f);
            return !Enchants.Any(item)
                ? plain : Glint.On(plain, 1f, Enchants.Cursed(item) ? 1f : 0f);
        }

        // The game's own right-click use gate.
        internal static bool Ingested(Item item, HandItem hi)
        {
            // Food hand items always count as ingested. Grub buffs never do, and neither does any
            // hand item that is not a buff.
            if (hi is HandItem_Food) return true;
            if (!(hi is HandItem_Buff) || hi is HandItem_Buff_Grub) return false;
            var i = item ?? hi.item;
            // For the remaining buff items, a missing item or a food-tagged item counts. An
            // artifact without the food tag does not.
            return i == null || i.HasTag("food") || !i.HasTag("artifact");
        }

        /// <summary>
        /// A case-insensitive substring test on the prefab name.
        /// </summary>
        private static bool Anomalous(Item item) =>
            item != null && item.prefabName != null &&
            item.prefabName.IndexOf("Beans_Periphery",
                StringComparison.OrdinalIgnoreCase) >= 0;

        private static Texture2D PlainIcon(Item item)
        {
            if (item == null) return null;
            // First match wins. The special items are checked before the generic lookups, so their
            // own icons take precedence.
            if (FlintSteel.Is(item)) return FlintSteel.IconNow();
            if (Trident.Is(item)) return Trident.IconNow();
            if (CuprumUnlock.Is(item)) return CuprumUnlock.Icon;
            if (UnitHead.Is(item)) return UnitHead.Icon;
            if (UnitHead.IsBone(item)) return UnitHead.BoneIcon;
            if (WitherSkull.Is(item)) return WitherSkull.Icon;
            if (EnderPearl.Is(item)) return EnderPearl.IconFor(item);
            string id = MCItems.IdOf(item);
            if (id != null)
            {
                var mc = MCData.Icon(id);
                if (mc != null) return mc;
            }
            var t = MinerPickaxe.TierOf(item);
            if (t != null && t.icon != null) return t.icon.texture;
            var r = MinerSalvage.Icon(item);
            if (r != null) return r;
            var trinket = TrinketIcons.Get(item);
            if (trinket != null) return trinket;
            // No lookup had an icon, so the cache and the photograph queue are consulted.
            string key = item.prefabName ?? "";
            Texture2D icon;
            if (icons.TryGetValue(key, out icon))
                return icon;
            // HashSet.Add returns false for a key already present, so a pending prefab is not
            // queued twice.
            if (queued.Add(key))
                wanted.Enqueue(item);
            return null;
        }

        // One photograph per main-thread tick.
        internal static void Pump()
        {
            if (wanted.Count == 0) return;
            Item item = wanted.Dequeue();
            // Uses the same key rule as PlainIcon, so the cached entry is found later.
            string key = item.prefabName ?? "";
            Texture2D pic = null;
            // An exception is logged and then treated like a missing picture.
            try { pic = Photograph(item); }
            catch (Exception e) { Plugin.Log.LogWarning("[mcinv] icon for " + key + ": " + e.Message); }
            if (pic == null)
            {
                Plugin.Log.LogWarning("[mcinv] no picture for " + key + " (asset " +
                    (item.itemAsset != null ? item.itemAsset.name : "none") + ")");
                pic = Missing();
            }
            // Failures are cached too, as the checkerboard. Together with queued, this means a
            // prefab is never retried.
            icons[key] = pic;
        }

        // Photographs the item's model: its renderers are copied, posed
        // relative to the root, under a rig far below the world, framed by
        // an orthographic camera looking along the item's up direction,
        // rendered, read back and downsampled.
        private static Texture2D Photograph(Item item)
        {
            // Prefers the Item_Object on the asset manager's prefab and falls back to the item's
            // own asset.
            var go = CL_AssetManager.GetAssetGameObject(item.prefabName, "");
            var root = go != null ? go.GetComponent<Item_Object>() : null;
            if (root == null) root = item.itemAsset;
            if (root == null) return null;
            // Must equal Shot, which Downsample uses to index the pixels it reads.
            const int shot = 128;

            var rig = new GameObject("MinerIconRig");
            rig.transform.position = new Vector3(0f, -10000f, 0f);
            // Used below to keep each renderer's pose relative to the root, whatever the root's
            // own position in the world.
            Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
            var pieces = new List<Renderer>();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Skips disabled renderers and those with any inactive object between them and the
                // root.
                if (!r.enabled || !ActiveUnder(r.transform, root.transform)) continue;
                Matrix4x4 m = rig.transform.localToWorldMatrix * toRoot *
                              r.transform.localToWorldMatrix;
                // Layer 31 matches the culling masks of the camera and light below, so only these
                // copies are drawn and lit.
                var go2 = new GameObject("piece") { layer = 31 };
                go2.transform.SetParent(rig.transform, false);
                go2.transform.position = m.GetColumn(3);
                go2.transform.rotation = m.rotation;
                go2.transform.localScale = m.lossyScale;
                if (r is MeshRenderer && r.GetComponent<MeshFilter>()?.sharedMesh != null)
                {
                    go2.AddComponent<MeshFilter>().sharedMesh = r.GetComponent<MeshFilter>().sharedMesh;
                    go2.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                }
                else if (r is SkinnedMeshRenderer sr && sr.sharedMesh != null)
                {
                    go2.AddComponent<MeshFilter>().sharedMesh = sr.sharedMesh;
                    go2.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                }
                else if (r is SpriteRenderer s2 && s2.sprite != null)
                {
                    var sp = go2.AddComponent<SpriteRenderer>();
                    sp.sprite = s2.sprite;
                    sp.sharedMaterial = s2.sharedMaterial;
                    sp.color = s2.color;
                }
                else
                {
                    // Any other renderer type, or a renderer with no mesh or sprite, is dropped.
                    UnityEngine.Object.Destroy(go2);
                    continue;
                }
                pieces.Add(go2.GetComponent<Renderer>());
            }
            // Nothing drawable yields null, and Pump then caches the checkerboard.
            if (pieces.Count == 0) { UnityEngine.Object.Destroy(rig); return null; }

            var bounds = pieces[0].bounds;
            foreach (var r in pieces) bounds.Encapsulate(r.bounds);
            // The item's up direction is used as the view direction when it has real length, and
            // world forward otherwise.
            Vector3 fwd = item.upDirection.sqrMagnitude > 0.01f
                ? item.upDirection.normalized : Vector3.forward;
            fwd = rig.transform.TransformDirection(fwd);
            // LookRotation needs an up vector that is not parallel to the view, so world forward
            // replaces world up when the view is nearly vertical.
            Vector3 horiz = Mathf.Abs(Vector3.Dot(fwd, Vector3.up)) > 0.95f
                ? Vector3.forward : Vector3.up;
            Vector3 ext = bounds.extents;
            // The axis with the longest extent, with ties going to x, then y.
            Vector3 axis = ext.x >= ext.y && ext.x >= ext.z ? Vector3.right
                : ext.y >= ext.z ? Vector3.up : Vector3.forward;
            // An elongated model viewed roughly along its long axis is looked
            // at along its shortest axis instead, with the long axis tilted
            // up in the frame.
            float d0 = Vector3.Dot(ext, axis);
            // d0 is the half-length along the long axis and d1 is half the sum of the other two
            // extents. For extents (0.1, 1, 0.1): axis is up, d0 = 1 and d1 = 0.1, which counts as
            // elongated. If the view is along up, tip becomes right, lat becomes forward and horiz
            // becomes (up + forward) normalized, which tilts the model 45 degrees in the frame.
            float d1 = Mathf.Max(Vector3.Dot(ext,
                Vector3.one - axis) * 0.5f, 0.001f);
            if (d0 > d1 * 2.5f && Mathf.Abs(Vector3.Dot(fwd, axis)) > 0.6f)
            {
                Vector3 tip = ext.x <= ext.y && ext.x <= ext.z ? Vector3.right
                    : ext.y <= ext.z ? Vector3.up : Vector3.forward;
                if (tip == axis) tip = axis == Vector3.forward ? Vector3.up
                    : Vector3.forward;
                fwd = tip;
                Vector3 lat = Vector3.Cross(fwd, axis).normalized;
                horiz = (axis + lat).normalized;
            }
            // The half-diagonal of the bounds, with a floor of 0.01 for degenerate models.
            float radius = Mathf.Max(bounds.extents.magnitude, 0.01f);

            var camGo = new GameObject("MinerIconCam");
            var cam = camGo.AddComponent<Camera>();
            // Disabled so it renders only on the explicit Render call below.
            cam.enabled = false;
            cam.orthographic = true;
            // The orthographic half-height is radius * 32/30, which leaves a small margin around
            // the model.
            cam.orthographicSize = radius * (float)Size / 30f;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            cam.cullingMask = unchecked((int)0x80000000);  // layer 31 only
            cam.nearClipPlane = 0.01f;
            // The camera sits 3 radii back and the far plane is 6 radii away, so everything within
            // a radius of the centre lies between 2 and 4 radii in front of the camera.
            cam.farClipPlane = radius * 6f;
            camGo.transform.position = bounds.center - fwd * radius * 3f;
            camGo.transform.rotation = Quaternion.LookRotation(fwd, horiz);

            var lightGo = new GameObject("MinerIconLight");
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.cullingMask = unchecked((int)0x80000000);
            light.intensity = 1.1f;    // over the sky ambient, not instead of it
            // Light comes from roughly the view direction, tilted downward and to the camera's
            // left.
            lightGo.transform.rotation =
                Quaternion.LookRotation(fwd + Vector3.down * 0.6f + camGo.transform.right * -0.4f);

            var target = RenderTexture.GetTemporary(shot, shot, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = target;
            // Ambient light is global, so it is saved here and restored in the finally block.
            Color savedAmbient = RenderSettings.ambientLight;
            RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.55f);
            RenderTexture prev = RenderTexture.active;
            Texture2D full;
            try
            {
                cam.Render();
                RenderTexture.active = target;
                full = new Texture2D(shot, shot, TextureFormat.RGBA32, false);
                full.ReadPixels(new Rect(0, 0, shot, shot), 0, 0);
                full.Apply(false);
            }
            finally
            {
                // Runs even if rendering throws, so the active render texture, the ambient light
                // and the temporary objects are always restored or released.
                RenderTexture.active = prev;
                RenderSettings.ambientLight = savedAmbient;
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(target);
                UnityEngine.Object.Destroy(camGo);
                UnityEngine.Object.Destroy(lightGo);
                UnityEngine.Object.Destroy(rig);
            }
            // Downsample may return null for a sparse or dark shot.
            Texture2D icon = Downsample(full);
            UnityEngine.Object.Destroy(full);
            return icon;
        }

        private static bool ActiveUnder(Transform t, Transform root)
        {
            // Walks from t up to and including root. If root is not an ancestor, the walk
            // continues to the top of the hierarchy.
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
                if (t == root) break;
            }
            return true;
        }

        /// <summary>
        /// Size is the icon side and Shot the photograph side, so each icon pixel covers a 4x4
        /// block.
        /// </summary>
        private const int Size = 32, Shot = 128, IconLayer = 31;

        // 4x4 average of the opaque pixels per output pixel, kept when at
        // least half the block is covered. A shot with fewer than 40 kept
        // pixels is redone keeping any covered block, so thin parts survive;
        // too few or too dark pixels give no icon.
        private static Texture2D Downsample(Texture2D shot, bool thin = false)
        {
            var px = shot.GetPixels32();
            var f = new Color32[Size * Size];
            var keep = new bool[Size * Size];
            int n = 0;
            float luma = 0f;
            const int scale = Shot / Size;
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    float r = 0, g = 0, b = 0;
                    int c = 0;
                    for (int dy = 0; dy < scale; dy++)
                        for (int dx = 0; dx < scale; dx++)
                        {
                            Color32 p = px[(y * scale + dy) * Shot + x * scale + dx];
                            // Pixels with alpha 96 or less count as empty.
                            if (p.a <= 96) continue;
                            r += p.r; g += p.g; b += p.b; c++;
                        }
                    // Normally at least 8 of the 16 pixels in a block must be covered. A thin pass
                    // keeps a block with any covered pixel.
                    if (c * 2 >= scale * scale || (thin && c > 0))
                    {
                        f[y * Size + x] = new Color32((byte)(r / c), (byte)(g / c), (byte)(b / c), 255);
                        keep[y * Size + x] = true;
                        n++;
                        // Adds the block's mean brightness on a 0 to 1 scale. Dividing by n below
                        // gives the average over kept pixels.
                        luma += (r + g + b) / (c * 3f * 255f);
                    }
                }
            // For example, 30 kept pixels with mean brightness 0.5 trigger one thin pass. The thin
            // flag prevents further recursion.
            if (!thin && n < 40 && luma / Mathf.Max(n, 1) >= 0.03f)
                return Downsample(shot, true);
            // Blocks that are not kept keep the default Color32, which is fully transparent.
            if (n < 8 || luma / Mathf.Max(n, 1) < 0.03f) return null;

            // A one-pixel black outline around the kept pixels.
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    // Only transparent cells that touch a kept cell on one of their four sides
                    // become outline.
                    if (keep[y * Size + x]) continue;
                    bool near = (x > 0 && keep[y * Size + x - 1]) ||
                                (x < Size - 1 && keep[y * Size + x + 1]) ||
                                (y > 0 && keep[(y - 1) * Size + x]) ||
                                (y < Size - 1 && keep[(y + 1) * Size + x]);
                    if (near) f[y * Size + x] = new Color32(0, 0, 0, 255);
                }

            var icon = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            // Point filtering keeps the pixels crisp when the icon is drawn scaled up.
            icon.filterMode = FilterMode.Point;
            icon.wrapMode = TextureWrapMode.Clamp;
            icon.SetPixels32(f);
            icon.Apply(false);
            return icon;
        }

        private static Texture2D Missing()
        {
            // Built once and shared across icons, so callers must not destroy it.
            if (missing != null) return missing;
            missing = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            missing.filterMode = FilterMode.Point;
            // Each 8x8 quadrant has one colour: magenta where exactly one of x < 8 and y < 8
            // holds, black otherwise.
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    missing.SetPixel(x, y, ((x < 8) ^ (y < 8)) ?
                        new Color(0.97f, 0f, 0.97f) : Color.black);
            missing.Apply(false);
            return missing;
        }
    }
}
