/*
 * Gives one character extra troll hearts that soak up damage before his health, draws those hearts
 * and a glitching portrait of him, and registers three tinted copies of the rebar as debug items.
 * The heart state lives in static per-slot arrays that three paths share: Tick rerolls the slots
 * on a clock, Feed refills them, and the Damage prefix drains them. Draw and DrawTroll read the
 * same arrays each frame. BobPortrait keeps one cached grid per character id, and Break scrambles
 * that grid on a timer inside Draw. BrianKiller.Make clones the rebar's item, projectile, hit
 * effect and held model, then adds the clone to the item database.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    // Pop Bob's troll hearts: they reroll every few seconds and soak up damage before his health does.
    internal static class BobHearts
    {
        /// <summary>
        /// Slot capacity; Count picks 5 or 6 of these slots, so every loop indexed by Count stays
        /// inside the arrays.
        /// </summary>
        const int Most = 6;
        /// <summary>
        /// Reroll deadlines fall 4 to 6 seconds apart, and a heart shows its glitch frames for 0.35
        /// seconds after any change.
        /// </summary>
        const float JumpMin = 4f, JumpMax = 6f, GlitchTime = 0.35f;

        /// <summary>
        /// Per slot: value is half-heart points from 0 to 2, nextJump is a deadline on TrollClock,
        /// and glitchUntil is a deadline on unscaled time.
        /// </summary>
        static readonly float[] value = new float[Most], nextJump = new float[Most], glitchUntil = new float[Most];
        
        // The heart pictures: full, half and container, with hardcore variants.
        static Texture2D full, half, container, fullHard, halfHard;
        /// <summary>
        /// Each set is indexed by the held level 0 to 2 and then by one of 4 frames, filled by the
        /// lazy load in DrawTroll.
        /// </summary>
        static readonly Texture2D[][] glitch = new Texture2D[3][], glitchHard = new Texture2D[3][]; // [held 0..2][frame]: glitch frames
        /// <summary>
        /// Set after the first load attempt, so missing files are not retried on every frame.
        /// </summary>
        static bool artTried;

        static readonly AccessTools.FieldRef<ENT_Player, List<AudioSource>> Channels =
            AccessTools.FieldRefAccess<ENT_Player, List<AudioSource>>("audioChannels");

        /// <summary>
        /// Only the live local player whose character id is popbob gets the hearts, the shield and
        /// the doubled healing.
        /// </summary>
        internal static bool Is(ENT_Player pl) { return pl != null && pl == ENT_Player.playerObject && HNRCharacters.IdOf(pl) == "popbob"; }

        internal static int Count { get { return CheatersBlessing.On ? 6 : 5; } }

        internal const float Points = 10f;

        /// <summary>
        /// On the first call every deadline is still 0, so each slot rerolls at once as long as the
        /// clock is already past 0.
        /// </summary>
        internal static void Tick(ENT_Player pl)
        {
            float now = TrollClock.Now;
            for (int i = 0; i < Count; i++)
            {
                // A deadline passed, or one further out than a jump can be, is set anew with a fresh value.
                if (now < nextJump[i] && nextJump[i] <= now + JumpMax) continue;
                // Random.Range over floats gives the next reroll between 4 and 6 seconds ahead.
                nextJump[i] = now + UnityEngine.Random.Range(JumpMin, JumpMax);
                // The integer Range excludes its upper bound, so a reroll yields an empty, half or
                // full heart.
                value[i] = UnityEngine.Random.Range(0, 3);
                glitchUntil[i] = Time.unscaledTime + GlitchTime;
            }
        }

        /// <summary>
        /// Fills the slots left to right, topping each one up to 2 points; any points left after
        /// the last slot are dropped.
        /// </summary>
        internal static void Feed(float points)
        {
            for (int i = 0; i < Count && points > 0f; i++)
            {
                // Worked example: with values [2, 1, 0] and 2 points, slot 0 takes 0, slot 1 takes
                // 1 and slot 2 takes 1.
                float got = Mathf.Min(2f - value[i], points);
                if (got <= 0f) continue;
                value[i] += got;
                points -= got;
                glitchUntil[i] = Time.unscaledTime + GlitchTime;
            }
        }

        // Damage is taken from the troll hearts first; what is left reaches his health.
        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        [HarmonyPriority(Priority.Low)]
        static class ShieldPatch
        {
            /// <summary>
            /// Low priority makes this prefix run after other prefixes, so __runOriginal shows
            /// whether one of them already cancelled the hit.
            /// </summary>
            static bool Prefix(ENT_Player __instance, Damageable.DamageInfo info, bool __runOriginal)
            {
                // If another prefix has already cancelled the hit, the cancel is kept and the
                // hearts are left untouched.
                if (!__runOriginal) return false;
                // Non-positive hits, dead players and a zero maxHealth pass straight through; the
                // zero check also keeps the division below from dividing by zero.
                if (info == null || info.amount <= 0f || __instance.dead || __instance.maxHealth <= 0f) return true;
                if (!Is(__instance)) return true;
                // Converts the hit to points on a 20-point scale; for example, 15 damage against
                // 100 maxHealth becomes 3 points.
                float want = info.amount * 20f / __instance.maxHealth, took = 0f;
                
                // Wither sickness goes past the troll hearts.
                bool sick = info.tags != null && info.tags.Contains("hnr_wither_sickness");
                // Right to left, as hearts are lost.
                for (int i = Count - 1; i >= 0 && want > 0f && !sick; i--)
                {
                    // Continuing that example, slots holding [.., 1, 2] lose 2 from the last slot
                    // and 1 from the one before, which leaves 0 points wanted.
                    float give = Mathf.Min(value[i], want);
                    if (give <= 0f) continue;
                    value[i] -= give;
                    want -= give;
                    took += give;
                    glitchUntil[i] = Time.unscaledTime + GlitchTime;
                }
                if (took > 0f) Plugin.Log.LogInfo($"[bob] the trollfaces took {took:0.#} of it, {want:0.#} left for him");
                // The tolerance absorbs float residue; a fully absorbed hit skips the original
                // Damage, so health is untouched and only the feedback plays.
                if (want <= 0.0001f) { Felt(__instance, info); return false; }
                info.amount = want * __instance.maxHealth / Points;
                return true;
            }
        }

        // The felt half of a hit the troll hearts took whole: the shake, the screen's hurt and the hurt sound.
        internal static void Felt(ENT_Player pl, Damageable.DamageInfo info)
        {
            try
            {
            if (pl == null || info == null || info.HasTag("NoEffects")) return;
            // A null type is treated as an empty string, so the comparisons below need no null
            // checks.
            string kind = (info.type ?? "").ToLowerInvariant();
            Vector2 dir = Vector2.zero;
            // An unset hit position leaves the direction at zero, which makes the hurt overlay
            // undirected.
            if (info.position != Vector3.zero && pl.cam != null)
            {
                var cam = pl.cam.transform;
                Vector3 from = info.sourceEntity != null ? info.sourceEntity.transform.position : info.position;
                // Projects the direction to the source onto the camera's view plane and expresses
                // it in camera space, giving the screen side the hit came from.
                dir = cam.InverseTransformVector(Vector3.ProjectOnPlane((from - cam.position).normalized, cam.forward));
            }
            // A light hit gets a fixed small shake; any other hit scales its shake by the hit's
            // intensity.
            bool light = info.isLight || info.HasTag("LightAttack");
            var ui = CL_GameManager.gMan != null ? CL_GameManager.gMan.uiMan : null;
            if (light) { CL_CameraControl.Shake(0.02f); ui?.Hurt(dir, 0.45f); }
            else { CL_CameraControl.Shake(0.1f * info.intensity); ui?.Hurt(dir, 0.6f); }

            // Heat and falling are tested before light, so a light heat or fall hit still plays
            // its sound, while poison and other light hits stay silent.
            string clip = kind == "steam" || kind == "heat" ? "hurt-heat"
                : kind == "falling" ? "hurt-falling"
                : kind == "poison" || light ? null : "hurt";
            var src = Channels(pl);
            // The sound plays on audio channel 1, so the channel list must hold at least two
            // sources.
            if (clip != null && pl.clipHandler != null && src != null && src.Count > 1)
                pl.clipHandler.GetGroup("player".AsSpan()).GetSet(clip.AsSpan()).Play(1f, src[1]);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[bob] felt: " + e.Message); }
        }

        /// <summary>
        /// The slot must be below Most, since it indexes the arrays directly.
        /// </summary>
        internal static void Draw(int slot, float x, float y)
        {
            DrawTroll(value[slot], glitchUntil[slot], x, y);
        }

        // One troll heart, flickering while glitched.
        internal static void DrawTroll(float held, float until, float x, float y)
        {
            // The art is loaded lazily on the first draw.
            if (full == null && !artTried)
            {
                artTried = true;
                string dir = System.IO.Path.Combine(HNRMenu.Dir, "characters", "popbob");
                full = MinerPickaxe.Load(System.IO.Path.Combine(dir, "heart_troll_full.png"));
                half = MinerPickaxe.Load(System.IO.Path.Combine(dir, "heart_troll_half.png"));
                container = MinerPickaxe.Load(System.IO.Path.Combine(dir, "heart_troll_container.png"));
                fullHard = MinerPickaxe.Load(System.IO.Path.Combine(dir, "heart_troll_full_hardcore.png"));
                halfHard = MinerPickaxe.Load(System.IO.Path.Combine(dir, "heart_troll_half_hardcore.png"));
                for (int h = 0; h < 3; h++)
                {
                    glitch[h] = new Texture2D[4]; glitchHard[h] = new Texture2D[4];
                    for (int f = 0; f < 4; f++)
                    {
                        glitch[h][f] = MinerPickaxe.Load(System.IO.Path.Combine(dir, $"heart_troll_glitch_{h}_{f}.png"));
                        glitchHard[h][f] = MinerPickaxe.Load(System.IO.Path.Combine(dir, $"heart_troll_glitch_hc_{h}_{f}.png"));
                    }
                }
            }
            // Besides the glitch window after each change, each draw has a 0.6% chance of a stray
            // twitch.
            bool g = Time.unscaledTime < until || UnityEngine.Random.value < 0.006f;
            // The integer Range from -1 to 2 jitters the heart by -1, 0 or +1 pixel on each axis.
            if (g) { x += UnityEngine.Random.Range(-1, 2); y += UnityEngine.Random.Range(-1, 2); }
            // The small bias keeps exact values on their level: 1.0 shows half, 1.2 rounds up to
            // full, and 0.0005 shows empty.
            int held2 = Mathf.Clamp(Mathf.CeilToInt(held - 0.001f), 0, 2);
            // Hardcore art is used only when its full-heart texture actually loaded.
            bool hard = RunMode.Hard && fullHard != null;
            // Half of the glitched draws show a glitch frame; when that frame is missing, the
            // normal heart is drawn instead.
            if (g && UnityEngine.Random.value < 0.5f)
            {
                // A quarter of the time he flickers to something random instead of to what he really is
                var set = (hard ? glitchHard : glitch)[UnityEngine.Random.value < 0.25f ? UnityEngine.Random.Range(0, 3) : held2];
                var frame = set != null ? set[UnityEngine.Random.Range(0, set.Length)] : null;
                if (frame != null) { MCAssets.Blit(frame, x, y, 9f, 9f); return; }
            }
            // The container is drawn first and the filling is drawn over it, so a held level of 0
            // leaves just the empty container.
            MCAssets.Blit(container, x, y, 9f, 9f);
            if (held2 >= 2) MCAssets.Blit(hard ? fullHard : full, x, y, 9f, 9f);
            else if (held2 == 1) MCAssets.Blit(hard ? halfHard : half, x, y, 9f, 9f);
        }

        // Healing is doubled for him.
        [HarmonyPatch(typeof(ENT_Player), "Heal")]
        static class HealPatch
        {
            static void Prefix(ENT_Player __instance, ref float amount)
            {
                // Because amount is passed by ref, the doubled value reaches the original Heal;
                // zero or negative amounts are left alone.
                if (amount > 0f && Is(__instance)) amount *= 2f;
            }
        }
    }

    // Bob's portrait, drawn as a grid of cells that glitch, now and then with a trollface over it.
    internal sealed class BobPortrait
    {
        /// <summary>
        /// Cells must equal Cols times Rows, and the UV math in Draw repeats 16 and 20 as literals.
        /// </summary>
        const int Cols = 16, Rows = 20, Cells = 320;
        /// <summary>
        /// One instance per character is kept, so its grid damage and timers carry over from frame
        /// to frame.
        /// </summary>
        static BobPortrait bob, trolord;

        readonly string id;
        Texture2D troll;
        int[] src;                         // the cell each cell draws from, -1 for none
        Vector2[] slip;                    // per cell, a small offset into the picture
        bool[] trollBlock;                 // the cells the trollface covers
        float nextTick, nextTroll, trollUntil;
        bool trollWhole;

        BobPortrait(string id) { this.id = id; }

        /// <summary>
        /// Any id other than these two gets null, and the caller then has no portrait object.
        /// </summary>
        internal static BobPortrait For(string id)
        {
            if (id == "popbob") return bob ?? (bob = new BobPortrait(id));
            if (id == "twisted_bob") return trolord ?? (trolord = new BobPortrait(id));
            return null;
        }

        internal void Draw(Rect r, Texture2D picture)
        {
            if (picture == null) return;
            // The first draw with a picture sets the grid to identity, so every cell shows its own
            // piece, and schedules the first trollface.
            if (src == null)
            {
                src = new int[Cells]; slip = new Vector2[Cells]; trollBlock = new bool[Cells];
                for (int i = 0; i < Cells; i++) src[i] = i;
                troll = MinerPickaxe.Load(System.IO.Path.Combine(HNRMenu.Dir, "characters", id, "trollface.png"));
                nextTroll = Time.unscaledTime + UnityEngine.Random.Range(2f, 5f);
            }
            float now = Time.unscaledTime;
            // However many intervals have passed, Break runs at most once per draw.
            if (now >= nextTick) { nextTick = now + UnityEngine.Random.Range(0.04f, 0.12f); Break(); }
            if (now >= nextTroll)
            {
                nextTroll = now + UnityEngine.Random.Range(2.5f, 7f);
                trollUntil = now + UnityEngine.Random.Range(0.1f, 0.45f);
                trollWhole = UnityEngine.Random.value < 0.45f;
                int cx = UnityEngine.Random.Range(0, Cols), cy = UnityEngine.Random.Range(0, Rows), rad = UnityEngine.Random.Range(2, 6);
                // Marks a diamond of cells within Manhattan distance rad of a random cell, plus
                // about 4% scattered cells. For example, with rad 2 the diamond reaches two
                // columns left or right of the centre on its own row.
                for (int i = 0; i < Cells; i++)
                    trollBlock[i] = Mathf.Abs(i % Cols - cx) + Mathf.Abs(i / Cols - cy) <= rad || UnityEngine.Random.value < 0.04f;
            }
            bool masked = troll != null && now < trollUntil;
            if (masked && trollWhole) { GUI.DrawTexture(r, troll, ScaleMode.ScaleToFit); return; }
            // Sizes of one cell in screen units; each rect below is overlapped by 0.6 to hide
            // seams.
            float cw = r.width / Cols, ch = r.height / Rows;
            for (int i = 0; i < Cells; i++)
            {
                if (src[i] < 0) continue; // a patch of nothing, where the world behind shows
                int dx = i % Cols, dy = i / Cols;
                var here = new Rect(r.x + dx * cw, r.y + dy * ch, cw + 0.6f, ch + 0.6f); // a sliver over the seams
                if (masked && trollBlock[i])
                {
                    // Samples the trollface at the same cell's UV, so the covered pieces line up
                    // into one face; v is flipped because texture v runs upward, so row 0 samples
                    // v from 0.95 to 1.
                    GUI.DrawTextureWithTexCoords(here, troll, new Rect(dx / 16f, 1f - (dy + 1) / 20f, 1f / 16f, 1f / 20f));
                    continue;
                }
                // The source cell's column and row, plus its slip in cell units; a slip.x of 0.5
                // samples half a cell to the side.
                float sx = src[i] % Cols + slip[i].x, sy = src[i] / Cols + slip[i].y;
                GUI.DrawTextureWithTexCoords(here, picture, new Rect(sx / 16f, 1f - (sy + 1f) / 20f, 1f / 16f, 1f / 20f));
            }
        }

        // A few cells are put back, a few swapped, a few blanked, a few slipped, and now and then a band is shifted sideways.
        void Break()
        {
            // Ten restorations per call pull the grid back toward the intact picture and offset
            // the damage added below.
            for (int i = 0; i < 10; i++) { int c = UnityEngine.Random.Range(0, Cells); src[c] = c; slip[c] = Vector2.zero; }
            // Integer Range makes 0 to 3 swaps.
            for (int s = UnityEngine.Random.Range(0, 4); s > 0; s--)
            {
                // 60% of swaps pick a partner within 2 columns and 2 rows, clamped to the valid
                // index range; the rest pick any cell. Blank -1 entries move with these swaps too.
                int a = UnityEngine.Random.Range(0, Cells),
                    b = UnityEngine.Random.value < 0.6f ? Mathf.Clamp(a + UnityEngine.Random.Range(-2, 3) + Cols * UnityEngine.Random.Range(-2, 3), 0, Cells - 1) : UnityEngine.Random.Range(0, Cells);
                (src[a], src[b]) = (src[b], src[a]);
            }
            // A blanked cell stays blank until a restore or a band shift rewrites it.
            for (int b = UnityEngine.Random.Range(0, 4); b > 0; b--) src[UnityEngine.Random.Range(0, Cells)] = -1;
            for (int k = UnityEngine.Random.Range(0, 5); k > 0; k--)
                slip[UnityEngine.Random.Range(0, Cells)] = new Vector2(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(-0.3f, 0.3f));
            if (UnityEngine.Random.value < 0.12f)
            {
                // The band wraps around: x 1 with shift -3 gives ((-2 % 16) + 16) % 16 = 14.
                int row = UnityEngine.Random.Range(0, Rows), rows = UnityEngine.Random.Range(1, 4), shift = UnityEngine.Random.Range(-3, 4);
                for (int y = row; y < Mathf.Min(Rows, row + rows); y++)
                    for (int x = 0; x < Cols; x++)
                        src[y * Cols + x] = y * Cols + ((x + shift) % Cols + Cols) % Cols;
            }
        }
    }

    // Brian's Killer and two siblings: copies of the rebar with tinted materials, registered as debug items.
    internal static class BrianKiller
    {
        internal const string Prefab = "brian_killer";
        
        // The two siblings, each with its own tint.
        internal const string PhaseEnder = "phase_ender", StormKiller = "storm_killer";
        static readonly Color PhaseColour = new Color(0.42f, 0.08f, 0.70f);
        static readonly Color StormColour = new Color(0.30f, 0.29f, 0.33f);

        // A tinted copy of a material, its main texture a flat patch of the colour.
        static Material Tint(Material from, string prefab, Color colour)
        {
            // A 2×2 texture without mipmaps, filled with the one colour, stands in as the flat
            // main texture.
            var matTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var c32 = (Color32)colour; matTex.SetPixels32(new[] { c32, c32, c32, c32 }); matTex.Apply(false);
            // Copying keeps the source material's shader and settings; a null slot gets a fresh
            // Standard material.
            var m = from != null ? new Material(from) : new Material(Shader.Find("Standard"));
            m.name = prefab + "_tint"; m.mainTexture = matTex;
            if (m.HasProperty("_Color")) m.color = colour;
            // Emission is 40% of the tint, and black turns emission fully off.
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", colour == Color.black ? Color.black : colour * 0.4f);
            return m;
        }

        static void Blacken(GameObject go, string prefab, Color colour)
        {
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                // sharedMaterials returns an array, so it is edited and then assigned back for the
                // change to take effect.
                var shared = mr.sharedMaterials; // each material replaced by a tinted copy
                for (int i = 0; i < shared.Length; i++) shared[i] = Tint(shared[i], prefab, colour);
                mr.sharedMaterials = shared;
            }
        }

        /// <summary>
        /// Builds three items from the same donor, one Make call each; a failed call only logs and
        /// returns, so the other items can still register.
        /// </summary>
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            Make(holders, target, container, Prefab, Color.black);
            Make(holders, target, container, PhaseEnder, PhaseColour);
            Make(holders, target, container, StormKiller, StormColour);
        }

        static void Make(List<CL_AssetManager.WKDatabaseHolder> holders, CL_AssetManager.WKDatabaseHolder target, Transform container, string Prefab, Color colour)
        {
            // Each Make call looks up the rebar again and needs its held item to be a
            // HandItem_Shoot.
            var rebar = MinerPickaxe.FindItem(holders, "Item_Rebar");
            var shoot = rebar != null ? rebar.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Shoot : null;
            // Without a donor nothing is cloned or registered for this name.
            if (shoot == null) { Plugin.Log.LogWarning("[brian_killer] no rebar donor"); return; }
            var go = UnityEngine.Object.Instantiate(rebar, container);
            go.name = Prefab;
            var io = go.GetComponent<Item_Object>();
            var item = io.itemData;
            item.prefabName = Prefab; item.itemName = Prefab; item.itemAsset = io;
            item.allowCosmetics = false;
            // A new list is built, so the donor's tag list object itself is not modified.
            item.itemTags = new List<string>(item.itemTags ?? new List<string>()) { "debug" }; // tagged as a debug item
            var prop = go.GetComponent<CL_Prop>();
            if (prop != null) prop.entityPrefabID = Prefab;
            Blacken(go, Prefab, colour);
            GameObject proj = null;
            if (shoot.projectile != null)
            {
                proj = UnityEngine.Object.Instantiate(shoot.projectile, container);
                proj.name = "Projectile_" + Prefab;
                Blacken(proj, Prefab, colour);
                // the projectile's stuck-in effect too
                var p = proj.GetComponent<Projectile>();
                // The hit effect is cloned and tinted, then assigned only on the cloned
                // projectile.
                if (p != null && p.hitEffect != null)
                {
                    var stuck = UnityEngine.Object.Instantiate(p.hitEffect, container);
                    stuck.name = Prefab + "_stuck";
                    Blacken(stuck, Prefab, colour);
                    p.hitEffect = stuck;
                }
            }
            // the held model, its rebar sprites tinted
            var handItem = UnityEngine.Object.Instantiate(shoot.gameObject, container);
            handItem.name = "Item_Hands_" + Prefab;
            // Only the rebar-named sprites are tinted; the colour multiplies the sprite, so black
            // turns them into a silhouette.
            foreach (var sr in handItem.GetComponentsInChildren<SpriteRenderer>(true))
                if (sr.sprite != null && sr.sprite.name.StartsWith("Item_Hands_Rebar")) sr.color = colour;
            var handShoot = handItem.GetComponent<HandItem_Shoot>();
            // The cloned held model fires the tinted projectile when one exists; otherwise it
            // keeps the rebar's own projectile.
            if (proj != null) handShoot.projectile = proj;
            item.handItemAsset = handShoot;
            // The dictionary is refreshed after the add, so the new prefab can be looked up by
            // name.
            target.database.itemPrefabs.Add(go);
            target.RefreshDictionary();
            Plugin.Log.LogInfo($"[{Prefab}] registered: spawnitem {Prefab}");
        }
    }
}
