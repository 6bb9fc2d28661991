/*
 * Adds an animated foil glint to enchanted items, both to the sprites held in the player's hands
 * and to mesh bodies in the world. GlintFX runs late each frame, finds each hand's held item, and
 * swaps each eligible sprite renderer to a glinted copy from Glint.Glinted, or back to its source
 * through Glint.SourceOf. EnchantedBody is attached by Harmony postfixes on Item_Object.Start and
 * Item.GetDropObject, and it points each mesh renderer's property block at a texture from
 * Glint.On. Nothing happens until Glint.Load has read the foil pattern, because Ready gates every
 * update. Glinted textures and sprites are cached per source and repainted only when the time step
 * changes, so the originals stay untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved {
    // Puts the glint on the sprites of enchanted items held in the player's hands.
    // Runs late in the frame, after the held items have set their sprites.
    [DefaultExecutionOrder(10000)]
    public class GlintFX : MonoBehaviour {
        /// <summary>
        /// Because Unity's null check also treats a destroyed component as null, Ensure adds a
        /// fresh GlintFX once the old one is gone.
        /// </summary>
        static GlintFX instance;
        /// <summary>
        /// This list is reused by every Dress call so that collecting renderers does not allocate
        /// each frame.
        /// </summary>
        readonly List<SpriteRenderer> scratch = new List<SpriteRenderer>();

        internal static void Ensure(GameObject host) {
            if (instance == null) instance = host.AddComponent<GlintFX>();
        }

        void LateUpdate() {
            // Until the foil pattern has loaded, sprites are left as they are.
            if (!Glint.Ready) return;
            var player = ENT_Player.playerObject;
            if (player?.hands == null) return;
            try {
                foreach (var hand in player.hands) {
                    var item = hand?.inventoryHand?.currentItem;
                    // This has its own try, so a throw for one hand leaves hi null and skips only
                    // that hand.
                    HandItem hi = null; try { hi = hand?.GetHandItem(); } catch { }
                    if (hi == null) continue;

                    // Dress still runs when on is false, so sprites glinted in an earlier frame
                    // are put back once the item loses its enchantment or is destroyed; cursed
                    // items get the cyan copy.
                    var on = item != null && !item.hasBeenDestroyed && Enchants.Any(item);
                    Dress(hi, on, on && Enchants.Cursed(item));
                }
            } catch (Exception e) {
                // Any other throw ends the loop for this frame only, and the next LateUpdate tries
                // all hands again.
                Plugin.Log.LogWarning("[glint] hands: " + e.Message);
            }
        }

        void Dress(HandItem hi, bool on, bool cyan) {
            scratch.Clear();
            // Passing true also collects renderers on inactive children, so they are restored or
            // glinted along with the rest.
            hi.GetComponentsInChildren<SpriteRenderer>(true, scratch);
            foreach (var sr in scratch) {
                if (sr == null || sr.sprite == null) continue;
                var cur = sr.sprite;
                // When the renderer already shows a copy, its source is used instead, so a copy is
                // never glinted again.
                var src = Glint.SourceOf(cur);   // always work from the original sprite

                if (on && Eligible(sr, src)) {
                    var glinted = Glint.Glinted(src, cyan);
                    // The sprite is assigned only when it differs, which avoids setting it again
                    // every frame.
                    if (glinted != null && cur != glinted) sr.sprite = glinted;
                } else if (src != cur) {
                    sr.sprite = src;
                }
            }

            // A mesh body of the held item gets the glint through a property block; cleared when off.
            var post = hi.GetComponent<MCHeldFX>();
            // If the held item has no MCHeldFX, or that component has no Body, only the sprites
            // are handled.
            var body = post != null ? post.Body : null;
            if (body == null) return;
            // The shared block is filled from this renderer first, so any values already on it
            // carry over into SetPropertyBlock.
            body.GetPropertyBlock(block);
            var baked = body.sharedMaterial != null ? body.sharedMaterial.mainTexture as Texture2D : null;
            // Full strength with cyan at exactly 0 or 1 sends the call to Glint.On's fixed caches.
            // Clear removes every value in the block, so the renderer falls back to its material.
            if (on && baked != null) block.SetTexture(MainTex, Glint.On(baked, 1f, cyan ? 1f : 0f));
            else block.Clear();
            body.SetPropertyBlock(block);
        }

        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly Dictionary<Shader, bool> additive = new Dictionary<Shader, bool>();
        /// <summary>
        /// These caches are bounded: once a cache has more than 2048 (renderers) or 4096 (sprites)
        /// entries it is emptied, and its entries are worked out again on later calls.
        /// </summary>
        static readonly Dictionary<SpriteRenderer, bool> chargeRenderer = new Dictionary<SpriteRenderer, bool>();
        static readonly Dictionary<Sprite, bool> ownSprite = new Dictionary<Sprite, bool>();

        // Hand sprites, additive effect sprites and charge sprites are never glinted.
        static bool Eligible(SpriteRenderer sr, Sprite src) {
            // Renderers that carry a Hand_SpriteController are the hands themselves.
            if (sr.GetComponent<Hand_SpriteController>() != null) return false;  // hands
            var sh = sr.sharedMaterial != null ? sr.sharedMaterial.shader : null;
            if (sh != null) {
                if (!additive.TryGetValue(sh, out var add))
                    additive[sh] = add = sh.name.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0;
                if (add) return false;
            }
            // Cached: this runs for every renderer of the held item each frame.
            if (chargeRenderer.Count > 2048) chargeRenderer.Clear();
            if (!chargeRenderer.TryGetValue(sr, out var charge))
                chargeRenderer[sr] = charge = sr.name.IndexOf("Charge", StringComparison.OrdinalIgnoreCase) >= 0;
            if (charge) return false;
            if (ownSprite.Count > 4096) ownSprite.Clear();
            if (!ownSprite.TryGetValue(src, out bool own))
                ownSprite[src] = own = src.name.IndexOf("charge", StringComparison.OrdinalIgnoreCase) < 0
                                     && !src.name.StartsWith("HND_");
            return own;
        }
    }

    // Any item that gets a world body glints if it is enchanted.
    [HarmonyPatch(typeof(Item_Object), "Start")]
    static class EnchantedBodyPatch {
        /// <summary>
        /// Runs after Start, so an enchanted item that appears in the world gets an EnchantedBody;
        /// On reuses an existing component, so repeated calls never stack them.
        /// </summary>
        static void Postfix(Item_Object __instance) {
            if (__instance != null && __instance.itemData != null && Enchants.Any(__instance.itemData))
                EnchantedBody.On(__instance.gameObject);
        }
    }

    [HarmonyPatch(typeof(Item), "GetDropObject")]
    static class EnchantedDropPatch {
        /// <summary>
        /// The drop object returned by GetDropObject gets the same treatment, keyed on the item
        /// that made it.
        /// </summary>
        static void Postfix(Item __instance, Item_Object __result) {
            if (__result != null && __instance != null && Enchants.Any(__instance))
                EnchantedBody.On(__result.gameObject);
        }
    }

    // Shines the mesh body of an enchanted item in the world. Held sprites glint through GlintFX;
    // this covers the mesh renderers. Per renderer, the property block is cleared when off.
    public class EnchantedBody : MonoBehaviour {
        static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        static readonly int MainTex = Shader.PropertyToID("_MainTex");

        /// <summary>
        /// This flag records whether the last processed frame applied the glint. It lets a body
        /// that stops being enchanted clear its blocks once and then return early.
        /// </summary>
        bool was;

        internal Item Of;   // set by bodies that don't carry their item themselves
        /// <summary>
        /// A negative value means unset. For example, Preview 0.5 turns the glint on at strength
        /// 0.5, which lands in Glint.On's separate cache for partial strength; any Preview of 0.001
        /// or less turns it off.
        /// </summary>
        internal float Preview = -1f;   // when set, overrides the glint strength
        internal float PreviewCyan = -1f;

        readonly List<MeshRenderer> bodies = new List<MeshRenderer>();

        internal static EnchantedBody On(GameObject go) {
            if (go == null) return null;
            var existing = go.GetComponent<EnchantedBody>();
            return existing != null ? existing : go.AddComponent<EnchantedBody>();
        }

        /// <summary>
        /// The owner is looked up in a fixed order: Of, then the item data of Item_Object,
        /// SpearFlight, SpearStuck and TridentReturn. The result is null when none of them applies.
        /// </summary>
        Item Owner() {
            if (Of != null) return Of;
            var io = GetComponent<Item_Object>();
            if (io != null) return io.itemData;
            var flown = GetComponent<SpearFlight>();                  // spear in the air
            if (flown != null) return flown.item;
            var stuck = GetComponent<SpearStuck>();                   // stuck spear
            if (stuck != null) return stuck.Held;
            var ret = GetComponent<TridentReturn>();                  // trident flying back
            return ret != null ? ret.Carrying : null;
        }

        void LateUpdate() {
            if (!Glint.Ready) return;
            var item = Owner();
            bool on = Preview >= 0f ? Preview > 0.001f
                    : item != null && !item.hasBeenDestroyed && Enchants.Any(item);
            float strength = Preview >= 0f ? Preview : 1f;
            if (!on && !was) return;                      // nothing to add or to undo
            // PreviewCyan wins when it is set; otherwise a live cursed item gives 1 and anything
            // else gives 0.
            float cyan = PreviewCyan >= 0f ? PreviewCyan : item != null && !item.hasBeenDestroyed && Enchants.Cursed(item) ? 1f : 0f;
            was = on;
            bodies.Clear();
            // Passing false collects only active renderers.
            GetComponentsInChildren<MeshRenderer>(false, bodies);
            foreach (var mr in bodies) {
                var baked = mr.sharedMaterial != null ? mr.sharedMaterial.mainTexture as Texture2D : null;
                if (baked == null) continue;          // no texture to glint
                mr.GetPropertyBlock(block);
                // Glint.On hands back the baked texture itself for an unreadable source, so such a
                // renderer simply shows its own texture.
                if (on) block.SetTexture(MainTex, Glint.On(baked, strength, cyan));
                else block.Clear();
                mr.SetPropertyBlock(block);
            }
        }
    }

    // The glint: a foil pattern loaded from the mod's assets and worked into copies of
    // item textures and sprites. The originals are never changed.
    internal static class Glint {
        static Color32[] glint;   // the foil pattern
        static Color32[] cyanGlint; // the same, recoloured for the curse
        /// <summary>
        /// The pattern is stored row by row, gw pixels wide and gh high.
        /// </summary>
        static int gw, gh;

        // ---- the glint pattern ----
        // The foil is turned, slides over time and is sampled from each pixel's place on the item.

        const float Turn = 0.17453292f;                 // 10 degrees
        /// <summary>
        /// ItemSpan is how much of the foil one item width covers for mesh textures; sprites use
        /// HandSpan, which is twice as much, so their pattern looks finer.
        /// </summary>
        internal const float ItemSpan = 0.35f;
        /// <summary>
        /// With 30 steps, Step goes up 30 times a second, and the caches repaint only when it
        /// changes.
        /// </summary>
        const double Steps = 30;                        // the pattern advances in coarse steps
        const float HandSpan = 0.70f;

        internal static void Load(List<CL_AssetManager.WKDatabaseHolder> holders) {
            // If the file gives no texture, glint stays null, Ready stays false and every item
            // shows plain.
            var tex = MinerPickaxe.Load(Path.Combine(Plugin.AssetDir, "miner", "enchant", "glint.png"));
            if (tex != null) {
                glint = tex.GetPixels32();
                gw = tex.width; gh = tex.height;
                cyanGlint = new Color32[glint.Length];
                for (int i = 0; i < glint.Length; i++) {
                    var g = glint[i];
                    float lum = Mathf.Max(g.r, Mathf.Max(g.g, g.b));
                    // Each cyan pixel is built from the brightest channel: for example
                    // (200,100,50) gives lum 200, which becomes (40,184,200) with the alpha kept.
                    cyanGlint[i] = new Color32((byte)(lum * 0.20f), (byte)(lum * 0.92f), (byte)lum, g.a);
                }
            }
            Plugin.Log.LogInfo("[glint] " + (glint != null ? gw + "x" + gh : "no texture"));
        }

        internal static bool Ready => glint != null;

        /// <summary>
        /// For example, at 2.05 seconds of unscaled time the step is 61.
        /// </summary>
        static int Step => (int)(Time.unscaledTimeAsDouble * Steps);
        static readonly Dictionary<Texture2D, Living> living = new Dictionary<Texture2D, Living>();
        static readonly Dictionary<Texture2D, Living> livingCyan = new Dictionary<Texture2D, Living>();
        /// <summary>
        /// Entries here are for strengths below full or for a cyan mix between the two ends; there
        /// is one entry per source, and it is repainted whenever those values change.
        /// </summary>
        static readonly Dictionary<Texture2D, Living> rising = new Dictionary<Texture2D, Living>();

        /// <summary>
        /// Each cache entry holds a source's pixels, an output buffer and texture, and the step,
        /// strength and cyan it was last painted with.
        /// </summary>
        sealed class Living {
            internal Texture2D tex;
            internal Color32[] src, dst;
            internal int w, h;
            internal float cyan;
            internal int step = -1;
            internal float strength = 1f;
        }

        static void Drift(out float du, out float dv) {
            // The foil's offset, driven by unscaled time.
            double t = Time.unscaledTimeAsDouble * 1000 * 8;
            // t is seconds times 8000, so du wraps every 13.75 s and dv every 3.75 s. At 1 s, du
            // is about 0.073 and dv about 0.267.
            du = (float)(t % 110000 / 110000);
            dv = (float)(t % 30000 / 30000);
        }

        static Color32 At(float u, float v, float span, float du, float dv, float c, float s, float cyan) {
            u *= span; v *= span;
            // The point is scaled by span, turned by Turn, and shifted by the drift, with du
            // subtracted and dv added.
            float x = u * c - v * s - du, y = u * s + v * c + dv;
            int px = (int)Mathf.Repeat(x * gw, gw), py = (int)Mathf.Repeat(y * gh, gh);
            // Repeat wraps the point into the pattern, and Min keeps a rounding result of exactly
            // gw or gh inside the array.
            int i = Mathf.Min(gh - 1, py) * gw + Mathf.Min(gw - 1, px);
            if (cyan <= 0.001f) return glint[i];
            return cyan >= 0.999f ? cyanGlint[i] : Color32.Lerp(glint[i], cyanGlint[i], cyan);
        }

        // Glint over any texture (sprite atlas or mesh material), cached per source.
        internal static Texture2D On(Texture2D src, float strength = 1f, float cyan = 0f) {
            if (src == null || glint == null) return src;
            // Full strength with cyan at 0 or 1 counts as a fixed form, and it is cached in living
            // or livingCyan.
            bool fixedForm = strength >= 0.999f && (cyan <= 0.001f || cyan >= 0.999f);
            if (strength <= 0.001f) return src;
            var map = fixedForm ? (cyan >= 0.5f ? livingCyan : living) : rising;
            if (!map.TryGetValue(src, out var L)) {
                L = new Living { w = src.width, h = src.height };
                // An unreadable texture leaves tex null, and the entry is still stored, so later
                // calls return the source without trying to read it again.
                try { L.src = src.isReadable ? src.GetPixels32() : null; }
                catch { L.src = null; }                                     // unreadable => plain
                if (L.src != null) {
                    L.dst = new Color32[L.src.Length];
                    L.tex = new Texture2D(L.w, L.h, TextureFormat.RGBA32, false) {
                        filterMode = FilterMode.Point, wrapMode = src.wrapMode, name = src.name + "_glint"
                    };
                }
                map[src] = L;
            }
            if (L.tex == null) return src;
            // A repaint happens on a new step, and in the partial cache also when the strength or
            // cyan differs from the last paint.
            if (L.step != Step || (!fixedForm && (!Mathf.Approximately(L.strength, strength) || !Mathf.Approximately(L.cyan, cyan)))) {
                // Fixed forms snap cyan to 0 or 1, so an entry always matches the cache it sits
                // in.
                L.step = Step; L.strength = fixedForm ? 1f : strength; L.cyan = fixedForm ? (cyan >= 0.5f ? 1f : 0f) : cyan;
                float k = L.strength;
                Drift(out float du, out float dv);
                float c = Mathf.Cos(Turn), s = Mathf.Sin(Turn);
                float span = ItemSpan;
                for (int y = 0; y < L.h; y++)
                for (int x = 0; x < L.w; x++) {
                    int i = y * L.w + x;
                    var body = L.src[i];
                    if (body.a == 0) { L.dst[i] = body; continue; }   // transparent pixels stay as they are
                    // Pixel centres are used, and v is counted from the top row because row 0 of
                    // GetPixels32 is the bottom.
                    Color32 shine = At((x + 0.5f) / L.w, (L.h - y - 0.5f) / L.h, span, du, dv, c, s, L.cyan);
                    // With k=1, a body of (100,100,100) and a shine of (200,200,200): log is about
                    // 0.784, so the body scales to 64.7. Adding 190 gives 254 in each channel,
                    // capped at 255.
                    float log = (shine.r + shine.g + shine.b) / 765f * k;
                    float strokeT = 0.95f * k;
                    L.dst[i] = new Color32(
                        (byte)Mathf.Min(255f, body.r * (1 - 0.45f * log) + shine.r * strokeT),
                        (byte)Mathf.Min(255f, body.g * (1 - 0.45f * log) + shine.g * strokeT),
                        (byte)Mathf.Min(255f, body.b * (1 - 0.45f * log) + shine.b * strokeT),
                        body.a);   // alpha kept
                }
                L.tex.SetPixels32(L.dst);
                // Apply(false) uploads the pixels without building mipmaps.
                L.tex.Apply(false);
            }
            return L.tex;
        }

        // Source sprite behind a glinted copy (or itself), for putting it back.
        static readonly Dictionary<Sprite, Sprite> sourceOf = new Dictionary<Sprite, Sprite>();
        /// <summary>
        /// Returns the source of a registered copy; any other sprite, or null, comes back as
        /// itself.
        /// </summary>
        internal static Sprite SourceOf(Sprite s) => s != null && sourceOf.TryGetValue(s, out var src) ? src : s;

        /// <summary>
        /// Only pixels with alpha above 0 are stored, so each repaint touches just those.
        /// </summary>
        sealed class Copy {
            internal Sprite sprite;
            internal Texture2D tex;
            internal int[] solid;       // sprite pixels that had colour
            internal Color32[] colour;  // their original colour
            internal float[] u, v;      // and where each sits on the item
            internal Color32[] dst;
            internal int step = -1;
        }
        static readonly Dictionary<Sprite, Copy> copies = new Dictionary<Sprite, Copy>();
        static readonly Dictionary<Sprite, Copy> cyanCopies = new Dictionary<Sprite, Copy>();   // cursed copies kept apart

        // An unshared copy of a sprite with the glint worked in, measured off the whole item.
        // Drift is animated in visible steps, not a continuous creep.
        internal static Sprite Glinted(Sprite src, bool cyan = false) {
            if (src == null || glint == null) return null;
            var map = cyan ? cyanCopies : copies;
            if (!map.TryGetValue(src, out var C)) {
                C = new Copy();
                // The entry is stored before the readability checks, so an unreadable sprite keeps
                // an empty Copy and returns null on every call.
                map[src] = C;
                var tex = src.texture;
                bool readable;
                try { readable = tex != null && tex.isReadable; } catch { readable = false; }
                if (!readable) return null;
                var r = src.rect;
                int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                Color32[] pix;
                try { pix = tex.GetPixels32(); } catch { return null; }
                var si = new List<int>(); var sc = new List<Color32>(); var su = new List<float>(); var sv = new List<float>();
                C.dst = new Color32[w * h];
                int ox = Mathf.RoundToInt(r.x), oy = Mathf.RoundToInt(r.y);
                // Dividing by the longer side keeps the foil square: on a 32×16 sprite, u spans 0
                // to 1 and v spans 0 to 0.5.
                float mx = Mathf.Max(w, h);   // square: no stretch
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    // The sprite's rect is read out of the whole atlas texture at its offset.
                    var c = pix[(oy + y) * tex.width + ox + x];
                    // dst starts as a full copy, so transparent pixels keep their original values
                    // and are never repainted.
                    C.dst[y * w + x] = c;
                    if (c.a > 0) {
                        si.Add(y * w + x); sc.Add(c);
                        su.Add((x + 0.5f) / mx);
                        sv.Add((h - y - 0.5f) / mx);
                    }
                }
                C.solid = si.ToArray(); C.colour = sc.ToArray(); C.u = su.ToArray(); C.v = sv.ToArray();
                C.tex = new Texture2D(w, h, TextureFormat.RGBA32, false) {
                    filterMode = tex.filterMode, wrapMode = TextureWrapMode.Clamp,
                    name = src.name + (cyan ? "_curse" : "_glint")
                };
                C.tex.SetPixels32(C.dst);
                C.tex.Apply(false);
                C.sprite = Sprite.Create(C.tex, new Rect(0, 0, w, h),
                    new Vector2(src.pivot.x / src.rect.width, src.pivot.y / src.rect.height), src.pixelsPerUnit);
                C.sprite.name = src.name + (cyan ? "_curse" : "_glint");
                // Registering the copy here is what lets SourceOf and GlintFX put the original
                // back.
                sourceOf[C.sprite] = src;
            }
            if (C.sprite == null) return null;
            if (C.step != Step) {
                C.step = Step;
                Drift(out float du, out float dv);
                float co = Mathf.Cos(Turn), si2 = Mathf.Sin(Turn);
                for (int i = 0; i < C.solid.Length; i++) {
                    // Sprites are always painted at full strength, with cyan either fully on or
                    // off.
                    var shine = At(C.u[i], C.v[i], HandSpan, du, dv, co, si2, cyan ? 1f : 0f);
                    var c = C.colour[i];
                    float log = (shine.r + shine.g + shine.b) / 765f;
                    C.dst[C.solid[i]] = new Color32(
                        (byte)Mathf.Min(255f, c.r * (1 - 0.45f * log) + shine.r * 0.95f),
                        (byte)Mathf.Min(255f, c.g * (1 - 0.45f * log) + shine.g * 0.95f),
                        (byte)Mathf.Min(255f, c.b * (1 - 0.45f * log) + shine.b * 0.95f),
                        c.a);   // alpha kept: nothing outside the item
                }
                C.tex.SetPixels32(C.dst);
                C.tex.Apply(false);
            }
            return C.sprite;
        }
    }
}
