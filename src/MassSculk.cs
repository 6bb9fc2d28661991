/*
 * Turns the game's death floor into sculk while MinerInv.Active holds. A Harmony postfix on the
 * floor's Update checks each frame that the floor and climber are in an ordinary scene, and hands
 * the game its corruption texture back when they are not. Otherwise it loads the sculk assets
 * once, dresses the floor, and then drives the texture pulse, the height creep, the shrieks and
 * the souls. The sixteen pulse textures are rebuilt only when the tile count or brightness
 * changes, and they are cycled through a global shader texture. Loading a save pauses everything
 * until the floor has taken its saved state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /*
     * THE MASS BREATHES — the death floor as sculk.
     *  - its corruption texture is swapped for a pulsing sculk texture built
     *    from the sculk strip, sixteen steps to a cycle,
     *  - its drone becomes the sculk loop and its roar the sculk shrieks,
     *  - in the quiet, once in a while, a sculk shriek rolls up under the
     *    climber, and souls drift off the surface.
     */
    internal static class MassSculk
    {
        /// <summary>
        /// The strips are whole images flattened bottom row first, as Unity returns them, with
        /// square frames stacked vertically.
        /// </summary>
        static Color32[] strip; static Color32[] veinStrip; static AudioClip loop;
        /// <summary>
        /// The one-frame defaults keep the divisions in BuildCorrupt and the pulse clock valid
        /// before anything loads; corruptTiles records the tile count the current textures were
        /// built with.
        /// </summary>
        static int w = 16, frameCount = 1, veinFrames = 1, corruptTiles;
        static Texture2D[] corrupt;
        static AudioClip[] shrieks = new AudioClip[0];
        /// <summary>
        /// loading stops Load from starting twice, loaded gates all other work in Update, and
        /// nextShriek is a Time.time deadline.
        /// </summary>
        static bool loading, loaded; static float nextShriek;

        static string Dir { get { return Path.Combine(Plugin.AssetDir, "miner", "sculk"); } }
        // a clamped number read from a file in the sculk folder, or the default
        static float ReadFloat(string file, float dflt, float lo, float hi)
        {
            string p = Path.Combine(Dir, file);
            float v;
            // Parsing uses the invariant culture, so "0.5" reads the same under any locale; a "3"
            // in brightness.txt comes back clamped to 1.5, and a missing, unreadable or unparsable
            // file yields dflt.
            try { if (File.Exists(p) && float.TryParse(File.ReadAllText(p).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return Mathf.Clamp(v, lo, hi); }
            catch { }
            return dflt;
        }
        /// <summary>
        /// Runs as a coroutine on the plugin: the textures load at once, then the clips one after
        /// another, and loaded is set only after the last clip request ends.
        /// </summary>
        static IEnumerator Load()
        {
            loading = true;
            string d = Dir;
            Texture2D t = MinerPickaxe.Load(Path.Combine(d, "sculk.png"));
            // The frame count is height over width, so a 16 by 64 strip gives four frames; it is
            // never below one.
            if (t != null) { w = t.width; strip = t.GetPixels32(); frameCount = Mathf.Max(1, t.height / w); }
            Texture2D vt = MinerPickaxe.Load(Path.Combine(d, "sculk_vein.png"));
            if (vt != null) { veinStrip = vt.GetPixels32(); veinFrames = Mathf.Max(1, vt.height / vt.width); }
            // the soul frames, sculk_soul_0..sculk_soul_10, one animated sequence
            var souls = new System.Collections.Generic.List<Sprite>();
            // Missing soul files are skipped, so the sequence holds only the frames that exist, in
            // number order.
            for (int k = 0; k <= 10; k++)
            {
                Texture2D s = MinerPickaxe.Load(Path.Combine(d, "sculk_soul_" + k + ".png"));
                if (s != null) { s.filterMode = FilterMode.Point; souls.Add(Sprite.Create(s, new Rect(0, 0, s.width, s.height), new Vector2(0.5f, 0.5f), s.width)); }
            }
            // Fills the static souls field that Souls reads; the local list shadows it inside this
            // method.
            MassSculk.souls = souls.ToArray();
            shrieks = new AudioClip[0];
            // Looks for shriek1.ogg through shriek5.ogg in the sculk folder.
            yield return Clips("shriek", 5, r => shrieks = r);
            yield return Clip(Path.Combine(d, "sculk_loop.ogg"), c => loop = c);
            loaded = true;
            Plugin.Log.LogInfo("[sculk] loaded: " + frameCount + " frames, " + veinFrames + " vein frames, " + souls.Count
                + " soul frames, " + shrieks.Length + " shrieks, loop " + (loop != null));
        }
        static IEnumerator Clips(string name, int n, Action<AudioClip[]> done)
        {
            List<AudioClip> got = new List<AudioClip>();
            // Each clip is awaited before the next starts; absent or failed ones leave c null and
            // are dropped.
            for (int i = 1; i <= n; i++) { AudioClip c = null; yield return Clip(Path.Combine(Dir, name + i + ".ogg"), x => c = x); if (c != null) got.Add(c); }
            done(got.ToArray());
        }
        static IEnumerator Clip(string p, Action<AudioClip> done)
        {
            // A missing file reports null at once, while a request that does not succeed never
            // calls done, so the caller keeps its earlier value.
            if (!File.Exists(p)) { done(null); yield break; }
            using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + p, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success) done(HnrClip.Named(req));
            }
        }

        const int PulseSteps = 16;
        const int MaxChannel = 70;
        static bool settling; // a save's death floor is being rebuilt — wait
        static float settleSince;
        const float SettleAtMost = 5f; // the wait never outlasts this
        static Texture gameTex; static DEN_DeathFloor dressed;
        static AudioClipHandlerOverride roar;
        static readonly int CorruptId = Shader.PropertyToID("_CORRUPTTEXTURE");
        /// <summary>
        /// How far the corruption line rises above the floor, in world units, at full effect; it is
        /// read from creep.txt in Dress.
        /// </summary>
        static float creep = 2.5f;

        /// <summary>
        /// This lies below brightness's 0.05 minimum, so it never matches a value that has been
        /// read.
        /// </summary>
        static float corruptLight = -1f;
        /// <summary>
        /// Starts empty so the first check is always logged.
        /// </summary>
        static string why = "";

        /// <summary>
        /// Stops at the first reason the Mass should stay plain and logs the reason only when it
        /// changes, so the log shows transitions rather than every frame; it returns true only when
        /// no reason applies.
        /// </summary>
        static bool Here(DEN_DeathFloor m, out ENT_Player pl)
        {
            pl = ENT_Player.playerObject;
            string n = null;
            // The wait ends after five unscaled seconds even if the floor never reports that its
            // save data has loaded.
            if (settling && Time.unscaledTime - settleSince > SettleAtMost) settling = false;
            if (!MinerInv.Active || m == null || m != DEN_DeathFloor.instance) n = "not this run's";
            else if (!m.isActiveAndEnabled) n = "put away";
            else if (pl == null || pl.dead) n = "no climber";
            else if (!WorldLoader.isLoaded || CL_GameManager.IsLoading() || settling) n = "the world being made";
            else if (Dungeon.Active) n = "in a fracture";
            else if (EndDimension.Inside) n = "in the End";
            else if (Maze.Inside) n = "in the maze";
            else if (BazaarVoid.Inside) n = "in the Bazaar";
            else if (KingAudience.Running || KingAudience.Court != null) n = "at the King's court";
            else if (RhoFarewell.Running) n = "at the farewell";
            string now = n ?? "here";
            if (now != why) { why = now; Plugin.Log.LogInfo("[sculk] the Mass: " + now); }
            return n == null;
        }
        /// <summary>
        /// True when the floor is shown with no other goo visual override and the climber is
        /// between low and high units above it; for example, 12 above passes (0, 30) and 1 below
        /// fails.
        /// </summary>
        static bool Alive(DEN_DeathFloor m, ENT_Player pl, float low, float high)
        {
            if (!m.IsActive() || m.visualRoot == null || !m.visualRoot.activeInHierarchy || DEN_DeathFloor.currentGooVisualOverride != null) return false;
            float rise = pl.transform.position.y - m.transform.position.y;
            return rise >= low && rise <= high;
        }
        static bool Ours(Texture t) { if (t == null || corrupt == null) return false; foreach (Texture2D cc in corrupt) if (cc == t) return true; return false; }
        // the live texture is the Mass's while it is unset, one of ours, or
        // the game's own corruption texture; any other owner's is left alone
        static bool MassOwnsTexture(DEN_DeathFloor m)
        {
            Texture cur = Shader.GetGlobalTexture(CorruptId);
            return cur == null || Ours(cur) || cur == m.corruptionTexture;
        }
        // if one of ours is live, the game gets its own corruption texture back
        static void Restore()
        {
            if (!Ours(Shader.GetGlobalTexture(CorruptId))) return;
            // Falls back to the live instance's texture when Dress has not saved one.
            Texture tex = gameTex != null ? gameTex : (DEN_DeathFloor.instance != null ? DEN_DeathFloor.instance.corruptionTexture : null);
            if (tex != null) Shader.SetGlobalTexture(CorruptId, tex);
        }
        static void Lift(DEN_DeathFloor m, ENT_Player pl)
        {
            if (FXManager.fxMan == null || !m.setCorruptionHeight || !MassOwnsTexture(m)) return;
            float bw = m.transform.position.y;
            // Camera height above the floor (or the feet plus one), minus 15, over 15, clamped:
            // nothing up to 15 above and full effect from 30, so 22.5 above gives 0.5.
            float dw = Mathf.Clamp01(((pl.cam != null ? pl.cam.transform.position.y : pl.transform.position.y + 1f) - bw - 15f) / 15f);
            dw = dw * dw * (3f - 2f * dw);
            FXManager.fxMan.OverrideCorruptionHeightFrame(bw + creep * dw);
        }

        /// <summary>
        /// Builds PulseSteps square textures of tiles by tiles blocks, each w pixels wide, after
        /// destroying the previous set.
        /// </summary>
        static void BuildCorrupt(int tiles, float light)
        {
            if (strip == null) return;
            if (corrupt != null) foreach (Texture2D cc in corrupt) if (cc != null) UnityEngine.Object.Destroy(cc);
            int n = w * tiles, cells = w * w;
            // THE 16 PULSE STEPS, EACH THE TWO NEIGHBOURING STRIP FRAMES MIXED:
            Color32[][] steps = new Color32[PulseSteps][];
            for (int step = 0; step < PulseSteps; step++)
            {
                float pos = step * frameCount / (float)PulseSteps;
                int frame = (int)pos, next = (frame + 1) % frameCount;
                float mix = pos - frame;
                // With frameCount 4, step 5 gives pos 1.25, so frame 1 is mixed a quarter of the
                // way toward frame 2, and step 15 mixes frame 3 back toward frame 0. Offsets count
                // from the end because the rows run bottom up, which makes frame 0 the top of the
                // image.
                int fromOff = (frameCount - 1 - frame) * cells, toOff = (frameCount - 1 - next) * cells;
                steps[step] = new Color32[cells];
                for (int p = 0; p < cells; p++) steps[step][p] = Color32.Lerp(strip[fromOff + p], strip[toOff + p], mix);
            }
            // FIXED SEED, SO EVERY BUILD IS THE SAME DARK.
            // each tile gets a turn, a mirror, a pulse offset, a shade and maybe a vein
            System.Random rng = new System.Random(20261020);
            int count = tiles * tiles;
            int[] turns = new int[count]; bool[] mirror = new bool[count]; int[] offset = new int[count];
            float[] shade = new float[count]; bool[] veined = new bool[count];
            // The vein roll is drawn only when a vein strip has loaded, so the layout differs
            // between builds with and without veins. Shade runs from 0.8 to 1.1, and about 18% of
            // tiles get veins.
            for (int t = 0; t < count; t++) { turns[t] = rng.Next(4); mirror[t] = rng.Next(2) == 0; offset[t] = rng.Next(PulseSteps); shade[t] = 0.8f + (float)rng.NextDouble() * 0.3f; veined[t] = veinStrip != null && rng.NextDouble() < 0.18; }
            // a smooth 8x8 light noise across the whole texture
            float[] grid = new float[64]; for (int g = 0; g < 64; g++) grid[g] = 0.55f + (float)rng.NextDouble() * 0.45f;
            int veinCells = veinStrip != null ? cells : 0;
            float[] noise = new float[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                float gx = x * 8f / n, gy = y * 8f / n;
                int ix = (int)gx, iy = (int)gy; float fx = gx - ix, fy = gy - iy;
                fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
                // With n 512, x 100 gives gx 1.5625, cell 1, and a fraction that smooths to about
                // 0.59. The modulo 8 joins the last cell to the first, so the noise has no seam
                // where the Repeat-wrapped texture meets itself.
                float a00 = grid[iy % 8 * 8 + ix % 8], a10 = grid[iy % 8 * 8 + (ix + 1) % 8], a01 = grid[(iy + 1) % 8 * 8 + ix % 8], a11 = grid[(iy + 1) % 8 * 8 + (ix + 1) % 8];
                noise[y * n + x] = Mathf.Lerp(Mathf.Lerp(a00, a10, fx), Mathf.Lerp(a01, a11, fx), fy);
            }
            corrupt = new Texture2D[PulseSteps];
            // One buffer serves every step, since each pixel is overwritten.
            Color32[] pixels = new Color32[n * n];
            for (int step = 0; step < PulseSteps; step++)
            {
                // The vein frame moves with the step: with 4 vein frames, step 5 uses frame 5*4/16
                // = 1, counted from the end like the sculk frames. Indexing uses the sculk tile
                // size.
                int veinOff = veinStrip != null ? (veinFrames - 1 - step * veinFrames / PulseSteps) * veinCells : 0;
                Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
                tex.name = "mass_sculk_" + step;
                for (int ty = 0; ty < tiles; ty++) for (int tx = 0; tx < tiles; tx++)
                {
                    int t = ty * tiles + tx;
                    // The per-tile offset keeps neighbouring blocks from pulsing in step.
                    Color32[] frame = steps[(step + offset[t]) % PulseSteps];
                    for (int py = 0; py < w; py++) for (int px = 0; px < w; px++)
                    {
                        int sx = mirror[t] ? w - 1 - px : px, sy = py;
                        // The mirror flips x, then each turn maps (sx, sy) to (w-1-sy, sx), a
                        // quarter rotation of the source lookup.
                        for (int r = 0; r < turns[t]; r++) { int tmp = sx; sx = w - 1 - sy; sy = tmp; }
                        int src = sy * w + sx;
                        Color32 c = frame[src];
                        float red = c.r, green = c.g, blue = c.b;
                        if (veined[t])
                        {
                            Color32 vv = veinStrip[veinOff + src]; // the veins, where their own alpha shows
                            if (vv.a > 0) { red = Mathf.Lerp(red, vv.r, 0.85f); green = Mathf.Lerp(green, vv.g, 0.85f); blue = Mathf.Lerp(blue, vv.b, 0.85f); }
                        }
                        // With the default brightness of 0.75, a shade of 1 and noise of 0.8, each
                        // channel is scaled by 0.6.
                        int ox = tx * w + px, oy = ty * w + py; float lit = light * shade[t] * noise[oy * n + ox]; red *= lit; green *= lit; blue *= lit;
                        // no channel brighter than MaxChannel, keeping the hue
                        float peak = Mathf.Max(red, Mathf.Max(green, blue));
                        // For example, (140, 70, 35) scales by 0.5 to (70, 35, 17.5), which is
                        // stored as 70, 35, 17.
                        if (peak > MaxChannel) { float scale = MaxChannel / peak; red *= scale; green *= scale; blue *= scale; }
                        pixels[oy * n + ox] = new Color32((byte)red, (byte)green, (byte)blue, 255);
                    }
                }
                // Apply's second argument drops the CPU copy, so these textures cannot be read
                // back.
                tex.SetPixels32(pixels); tex.Apply(false, true); corrupt[step] = tex;
            }
            corruptTiles = tiles; corruptLight = light;
            Plugin.Log.LogInfo("[sculk] corruption texture: " + tiles + " x " + tiles + " blocks (" + n + " px), brightness " + light.ToString("0.##"));
        }

        static void Dress(DEN_DeathFloor mass)
        {
            // Dressing happens once per floor instance; a new instance re-reads the settings
            // files.
            if (dressed == mass) return;
            // Keeps the game's texture for Restore.
            dressed = mass; gameTex = mass.corruptionTexture;
            // The default of 32 tiles with a w of 16 gives a 512 pixel texture.
            int bv = Mathf.RoundToInt(ReadFloat("tiles.txt", 32f, 1f, 64f));
            float ce = ReadFloat("brightness.txt", 0.75f, 0.05f, 1.5f);
            creep = ReadFloat("creep.txt", 2.5f, 0f, 20f);
            if (corrupt == null || bv != corruptTiles || !Mathf.Approximately(ce, corruptLight))
                BuildCorrupt(bv, ce);
            // THE LOOP — in place of the game's drone, quieter and pitched lower per set
            if (loop != null && mass.audiosets != null)
                for (int i = 0; i < mass.audiosets.Count; i++)
                {
                    AudioSource src = mass.audiosets[i].audioSource;
                    if (src == null) continue;
                    bool was = src.isPlaying;
                    src.clip = loop;
                    // The pitch falls by 0.1 per set: 1, 0.9, 0.8 and so on.
                    src.pitch = 1f - i * 0.1f;
                    mass.audiosets[i].volume *= 0.6f;
                    // Restarts sources that were sounding so they carry on with the loop.
                    if (was) src.Play();
                }
            // THE SHRIEKS TAKE OVER THE GAME'S ROAR — through a clip override, put first
            if (shrieks.Length > 0 && mass.clipHandler != null)
            {
                // One override is shared by every floor and kept across scene loads.
                if (roar == null)
                {
                    roar = ScriptableObject.CreateInstance<AudioClipHandlerOverride>();
                    roar.name = "MassSculk";
                    roar.setOverrides = new List<AudioClipHandlerOverride.AudioSetOverride>
                    {
                        new AudioClipHandlerOverride.AudioSetOverride { groupName = "goo", setName = "roar", clips = new List<AudioClip>(shrieks) }
                    };
                    UnityEngine.Object.DontDestroyOnLoad(roar);
                }
                if (mass.clipHandler.overrides == null) mass.clipHandler.overrides = new List<AudioClipHandlerOverride>();
                // The Contains check keeps the override from being inserted twice into the same
                // handler.
                if (!mass.clipHandler.overrides.Contains(roar)) mass.clipHandler.overrides.Insert(0, roar);
            }
            // The first shriek comes 8 to 14 seconds after dressing.
            nextShriek = Time.time + UnityEngine.Random.Range(8f, 14f);
            Plugin.Log.LogInfo("[sculk] the Mass is sculk");
        }
        static void Shriek(DEN_DeathFloor mass, ENT_Player pl)
        {
            if (shrieks.Length == 0 || Time.time < nextShriek) return;
            // The timer moves on even when the climber is out of range, so a missed chance waits a
            // whole new interval.
            nextShriek = Time.time + UnityEngine.Random.Range(9f, 18f);
            if (!Alive(mass, pl, 0f, 30f)) return;
            // Sounds on the floor's surface directly beneath the climber.
            Vector3 at = new Vector3(pl.transform.position.x, mass.transform.position.y, pl.transform.position.z);
            HerobrineFX.PlayNear(shrieks, at, 0.75f, 12f, UnityEngine.Random.Range(0.92f, 1f));
        }
        static float nextSoul;
        static Sprite[] souls;
        static void Souls(DEN_DeathFloor mass, ENT_Player pl)
        {
            if (souls == null || souls.Length == 0 || Time.time < nextSoul) return;
            // Souls rise every 0.35 to 0.9 seconds, within 7 units of the climber.
            nextSoul = Time.time + UnityEngine.Random.Range(0.35f, 0.9f);
            if (!Alive(mass, pl, -2f, 25f)) return;
            float sy = mass.transform.position.y; // the Mass's surface
            Vector2 around = UnityEngine.Random.insideUnitCircle * 7f;
            MCParticles.Soul(souls, new Vector3(pl.transform.position.x + around.x, sy + 0.15f, pl.transform.position.z + around.y));
        }

        // a save with a death floor in it starts the wait
        [HarmonyPatch(typeof(CL_SaveManager), "LoadSave", new Type[] { typeof(CL_SaveManager.SaveState), typeof(CL_SaveManager.SessionSave) })]
        static class LoadSavePatch
        {
            static void Prefix(CL_SaveManager.SaveState save)
            {
                // Saves without goo data do not start the wait.
                if (save == null || save.gooData == null) return;
                settling = true;
                settleSince = Time.unscaledTime;
            }
        }

        // the death floor has taken its saved state — the wait is over
        [HarmonyPatch(typeof(DEN_DeathFloor), "LoadDataFromSave")]
        static class SettledPatch { static void Postfix() { settling = false; } }

        [HarmonyPatch(typeof(DEN_DeathFloor), "Update")]
        static class MassUpdate
        {
            static void Postfix(DEN_DeathFloor __instance)
            {
                try
                {
                    ENT_Player pl;
                    // Restores the texture every frame the Mass is not here, so other scenes never
                    // keep the sculk look.
                    if (!Here(__instance, out pl)) { Restore(); return; }
                    if (!loaded)
                    {
                        // Until loading finishes, nothing else runs, and the loading flag stops a
                        // second coroutine from starting.
                        if (!loading && Plugin.Instance != null) Plugin.Instance.StartCoroutine(Load());
                        return;
                    }
                    Dress(__instance);
                    if (corrupt != null && MassOwnsTexture(__instance))
                        Shader.SetGlobalTexture(CorruptId, corrupt[(int)(Time.time * 16f / frameCount) % PulseSteps]);
                    // Lift, Shriek and Souls each repeat their own ownership or range checks.
                    Lift(__instance, pl);
                    Shriek(__instance, pl);
                    // Errors are logged by message only, so the game's own Update goes on.
                    Souls(__instance, pl);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[sculk] " + e.Message); }
            }
        }

        // AWAY, the game's own texture comes back
        [HarmonyPatch(typeof(DEN_DeathFloor), "OnDisable")]
        static class MassAway { static void Postfix() { try { Restore(); } catch { } } }
    }
}
