/*
 * Manages a carried staff item: Register loads its held sprite, orb frames, orb placement from
 * orb.json, flame strips per power level and sounds, then builds the item through Torch.MakeHeld.
 * At runtime Toggle stores a clone of the registered item in `held` and sets Out. Want puts the
 * staff away whenever the carrier stops qualifying, and Away stops the hum, cancels spells and
 * discards the clone. Found discards any clone that is not the held one, and a scene change resets
 * Out and held. Play and Hum drive two lazily built audio sources that persist across scenes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using static CL_AssetManager;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace HerobrineNotRemoved
{
    internal static class ArchieStaff
    {
        internal const string Prefab = "Item_HNR_ArchieStaff";
        internal const string Title = "Staff";

        /// <summary>
        /// The registered item, set by Register; it stays null when registration fails, and Toggle
        /// then refuses to bring the staff out.
        /// </summary>
        internal static Item_Object Obj;
        /// <summary>The held picture, 100 PPU.</summary>
        internal static Sprite Held;

        /// <summary>The orb's animation frames.</summary>
        internal static readonly List<Sprite> OrbFrames = new List<Sprite>();
        /// <summary>The grey orb frames.</summary>
        internal static readonly List<Sprite> OrbGrey = new List<Sprite>();
        /// <summary>The flame frames, one strip per power level.</summary>
        internal static readonly List<Sprite>[] Fire = new List<Sprite>[5];
        /// <summary>The orb's floor height, from orb.json.</summary>
        internal static float OrbFloor = float.NegativeInfinity;
        /// <summary>Each orb frame's own bottom edge.</summary>
        internal static float[] OrbBottom = new float[0];
        /// <summary>Where the orb sits and the grip line, from orb.json.</summary>
        internal static Vector2 OrbAt, GripAt;
        /// <summary>Seconds per orb frame (orb.json frame_time).</summary>
        internal static float OrbFrameTime = 0.1f;

        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "archie_staff");
        private static Texture2D icon;
        /// <summary>
        /// A null load is not cached, so each access retries the file until it succeeds.
        /// </summary>
        internal static Texture2D Icon => icon != null ? icon : icon = MinerPickaxe.Load(Path.Combine(
            Plugin.AssetDir, "miner", "icons", Prefab + ".png"));

        private static Item held;
        private static Material staffMat;
        internal static Material StaffMat
        {
            get
            {
                // Returns null and caches nothing until HandRig.ClimberMaterial exists, so a later
                // call can still build the copy.
                if (staffMat != null) return staffMat;
                Material climber = HandRig.ClimberMaterial;
                if (climber == null) return null;
                staffMat = new Material(climber) { name = "hnr_staff_held" };
                // Only the new copy's _StaminaAmount is zeroed, and only where its shader has that
                // property; the climber material itself is left as it was.
                if (staffMat.HasProperty("_StaminaAmount")) staffMat.SetFloat("_StaminaAmount", 0f);
                Plugin.Log.LogInfo("[staff] lit by " + staffMat.shader.name);
                return staffMat;
            }
        }

        /// <summary>The staff is out.</summary>
        internal static bool Out { get; private set; }
        /// <summary>
        /// Null whenever the staff is put away, even if a clone reference still lingers.
        /// </summary>
        internal static Item HeldItem => Out ? held : null;

        /// <summary>
        /// Matches by prefab name alone, so every clone of the staff counts.
        /// </summary>
        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;

        /// <summary>Put the staff away or bring it out.</summary>
        internal static bool Toggle()
        {
            // Returns true both when putting away and when bringing out; it returns false only
            // when no item was registered.
            if (Out)
            {
                Away();
                return true;
            }
            if (Obj == null) return false;
            // Whatever EnderChest.Bind returns becomes the held clone; the main slot is then
            // chosen and the inventory marked dirty.
            held = EnderChest.Bind(Obj.itemData.GetClone(null));
            Out = true;
            MinerInv.Chose(MinerInv.MainId);
            MinerInv.MarkDirty();
            return true;
        }

        /// <summary>Put it away: the held clone is discarded.</summary>
        internal static void Away()
        {
            // Does nothing when already away with no clone, so repeated calls are harmless.
            if (!Out && held == null) return;
            StopHum();
            ArchieSpells.Cancel();
            Out = false;
            // Out and held are cleared before Discard runs, so HeldItem and Want already report no
            // staff during that call.
            Item it = held;
            held = null;
            // A clone that is already destroyed is not discarded a second time.
            if (it != null && !it.hasBeenDestroyed) MinerInv.Discard(it);
            MinerInv.MarkDirty();
        }

        /// <summary>
        /// The held clone, while a living Archie player carries it; otherwise
        /// the staff is put away.
        /// </summary>
        internal static Item Want(ENT_Player pl)
        {
            if (!Out) return null;
            // A missing or destroyed clone, no player, a dead player, or a character id other than
            // "archie" all put the staff away.
            if (held == null || held.hasBeenDestroyed || pl == null || pl.dead ||
                HNRCharacters.IdOf(pl) != "archie")
            {
                Away();
                return null;
            }
            return held;
        }

        /// <summary>Discards any clone other than the held staff.</summary>
        internal static void Found(Item it)
        {
            // Keeps only the exact held instance, compared by reference, while the staff is out;
            // any other staff clone is discarded.
            if (Out && object.ReferenceEquals(it, held)) return;
            MinerInv.Discard(it);
        }
        /// <summary>
        /// Registration: the held picture, the orb frames, the placing file,
        /// the flame strips, the item itself and its sounds.
        /// </summary>
        internal static void Register(List<WKDatabaseHolder> holders, WKDatabaseHolder target,
            Transform container)
        {
            // Without held.png registration stops here, before any frames load, so Obj stays null.
            Texture2D held = MinerPickaxe.Load(Path.Combine(Dir, "held.png"));
            if (held == null)
            {
                Plugin.Log.LogWarning("[staff] no picture: not registered");
                return;
            }
            held.filterMode = FilterMode.Point;
            held.wrapMode = TextureWrapMode.Clamp;
            // At 100 pixels per unit with a centred pivot, a 64-pixel-tall picture is 0.64 units
            // tall.
            Held = Sprite.Create(held, new Rect(0, 0, held.width, held.height),
                new Vector2(0.5f, 0.5f), 100f);
            Held.name = "hnr_staff_held";

            Torch.LoadFrames(OrbFrames, Dir, "orb_");
            Torch.LoadFrames(OrbGrey, Dir, "orb_grey_");
            // OrbBottom is indexed in step with OrbFrames, one bottom edge per frame.
            OrbBottom = new float[OrbFrames.Count];
            for (int i = 0; i < OrbFrames.Count; i++) OrbBottom[i] = Bottom(OrbFrames[i]);
            // Any throw, such as a missing file or a missing orb or grip array, lands in the
            // catch, which resets OrbAt to (0, 1.8); GripAt keeps whatever it already held.
            try
            {
                var p = JsonUtility.FromJson<Placing>(File.ReadAllText(
                    Path.Combine(Dir, "orb.json")));
                OrbAt = new Vector2(p.orb[0], p.orb[1]);
                GripAt = new Vector2(p.grip[0], p.grip[1]);
                // Only the second floor value, the height, is kept.
                if (p.floor != null && p.floor.Length == 2) OrbFloor = p.floor[1];
                // A zero or negative frame_time keeps the 0.1 second default.
                if (p.frame_time > 0f) OrbFrameTime = p.frame_time;
                // Each power from Low to Max indexes Fire by its value; for example Big reads
                // flame_big_0.png, flame_big_1.png and so on, and a strip with no files leaves its
                // slot null.
                if (p.flame_ppu > 0f && p.flame_pivot != null && p.flame_pivot.Length == 2)
                    for (ArchieMana.Power q = ArchieMana.Power.Low; q <= ArchieMana.Power.Max; q++)
                        Fire[(int)q] = Frames("flame_" + q.ToString().ToLowerInvariant() + "_",
                            p.flame_ppu, new Vector2(p.flame_pivot[0], p.flame_pivot[1]));
                else Plugin.Log.LogWarning("[staff] orb.json: no fire's placing");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[staff] orb.json: " + e.Message);
                OrbAt = new Vector2(0f, 1.8f);
            }

            Obj = Torch.MakeHeld(holders, target, container, Prefab, Title, "hnrstaff",
                Body(), Icon, new List<Sprite>(new[] { Held }), -1,
                new Vector3(0.5f, 0.5f, 0.125f), Vector3.zero);
            HandItem worn = Obj != null ? Obj.itemData.handItemAsset : null;
            // Adds ArchieStaffHand to the hand item's object, if the built item has one.
            if (worn != null) worn.gameObject.AddComponent<ArchieStaffHand>();
            if (Obj != null)
            {
                // The sound loaders run as coroutines on the plugin's object, and only once the
                // item is built.
                Plugin.Instance.StartCoroutine(LoadSounds());
                Plugin.Instance.StartCoroutine(ArchieSpells.LoadSounds());
                Plugin.Instance.StartCoroutine(ArchieHex.LoadSounds());
                Plugin.Instance.StartCoroutine(ArchieWrite.LoadSounds());
                Plugin.Instance.StartCoroutine(ArchieWrite.Preload());
            }
            // The ?? 0 lets strips that stayed null log as zero frames.
            if (Obj != null) Plugin.Log.LogInfo("[staff] registered; orb: " + OrbFrames.Count +
                " frames (" + OrbGrey.Count + " grey); fire: max " +
                (Fire[(int)ArchieMana.Power.Max]?.Count ?? 0) + ", big " +
                (Fire[(int)ArchieMana.Power.Big]?.Count ?? 0) + ", medium " +
                (Fire[(int)ArchieMana.Power.Medium]?.Count ?? 0) + ", low " +
                (Fire[(int)ArchieMana.Power.Low]?.Count ?? 0));
        }

        /// <summary>The placing file (orb.json): orb pivot, grip line, floor,
        /// frame time and the flame strips' scale and pivot.</summary>
        [Serializable] private class Placing
        {
            /// <summary>
            /// The field names are the JSON keys read by JsonUtility.
            /// </summary>
            public float[] orb;
            public float[] grip;
            public float[] floor;
            public float frame_time;
            public float flame_ppu;
            public float[] flame_pivot;
        }

        /// <summary>The item's body: a voxel mesh built from the icon, half size.</summary>
        private static GameObject Body()
        {
            // With no icon there is no body, and MakeHeld receives null.
            if (Icon == null) return null;
            GameObject go = new GameObject("ArchieStaffBody");
            go.AddComponent<MeshFilter>().sharedMesh = MinerPickaxe.BuildVoxelMesh(Icon);
            go.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Icon);
            // The voxel mesh is shown at half scale.
            go.transform.localScale = Vector3.one * 0.5f;
            return go;
        }

        /// <summary>A scene change drops the held staff.</summary>
        static ArchieStaff() => SceneManager.activeSceneChanged += (a, b) =>
        {
            // Only the flags are reset here, without Away, so no discard, spell cancel or hum stop
            // runs on a scene change.
            Out = false;
            held = null;
        };
        /// <summary>The lowest lit pixel of a frame, in units below the pivot.</summary>
        private static float Bottom(Sprite s)
        {
            try
            {
                // Rows are scanned from y = 0, the texture's bottom row, and the first row holding
                // any pixel with nonzero alpha wins; with pivot y 16, 16 PPU and a lowest lit row
                // of 2, the result is (16 − 2) / 16 = 0.875.
                Texture2D t = s.texture;
                Color32[] pix = t.GetPixels32();
                int w = t.width;
                for (int y = 0; y < t.height; y++)
                    for (int x = 0; x < w; x++)
                        if (pix[y * w + x].a > 0)
                            return (s.pivot.y - y) / s.pixelsPerUnit;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[staff] orb bottom: " + e.Message); }
            // Reached when every pixel is transparent or reading the pixels threw; the result is
            // half the sprite's bounds height.
            return s.bounds.extents.y;   // fully blank: roughly the frame's own bottom
        }

        /// <summary>
        /// One animation strip of numbered frames, at its own scale and pivot;
        /// null when there are none.
        /// </summary>
        private static List<Sprite> Frames(string stem, float ppu, Vector2 pivot)
        {
            // Counts up from 0 and stops at the first missing file, so a gap in the numbering ends
            // the strip there.
            var frames = new List<Sprite>();
            for (int i = 0; ; i++)
            {
                Texture2D t = MinerPickaxe.Load(Path.Combine(Dir, stem + i + ".png"));
                if (t == null) break;
                Sprite s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), pivot, ppu);
                s.name = "hnr_" + stem + i;
                frames.Add(s);
            }
            return frames.Count > 0 ? frames : null;
        }

        /// <summary>The staff's sounds, loaded in a coroutine of their own.</summary>
        internal static AudioClip[] SndHum = new AudioClip[0], SndCharge = new AudioClip[0],
            SndDeplete = new AudioClip[0];
        /// <summary>
        /// Each set tries name1 up to nameN as .ogg files, skipping missing files and failed loads;
        /// a set's array is replaced only after its loads finish, so it reads as empty until then.
        /// </summary>
        private static IEnumerator LoadSounds()
        {
            string dir = Path.Combine(Dir, "sounds");
            foreach (var set in new (string name, int n, Action<AudioClip[]> set)[]
            {
                ("hum", 3, c => SndHum = c), ("charge", 3, c => SndCharge = c),
                ("deplete", 2, c => SndDeplete = c)
            })
            {
                var clips = new List<AudioClip>();
                for (int i = 1; i <= set.n; i++)
                {
                    string p = Path.Combine(dir, set.name + i + ".ogg");
                    if (!File.Exists(p)) continue;
                    using (UnityWebRequest w = UnityWebRequestMultimedia.GetAudioClip(
                        "file://" + p, AudioType.OGGVORBIS))
                    {
                        ((DownloadHandlerAudioClip)w.downloadHandler).compressed = true;
                        // Clips load one at a time, each request yielding until it completes.
                        yield return w.SendWebRequest();
                        if (w.result == UnityWebRequest.Result.Success)
                            clips.Add(HnrClip.Named(w));
                    }
                }
                set.set(clips.ToArray());
            }
            Plugin.Log.LogInfo("[staff] sounds: hum " + SndHum.Length + ", charge " +
                SndCharge.Length + ", deplete " + SndDeplete.Length);
        }
        /// <summary>
        /// Builds the source once into the given field, on an object kept across scene loads, fully
        /// 2D and routed to the game mixer when one exists.
        /// </summary>
        private static AudioSource Voice(ref AudioSource src, string name)
        {
            if (src != null) return src;
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            if (AudioManager.instance != null)
                src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            return src;
        }
        private static AudioSource fx, hum;
        internal static void Play(AudioClip[] set, float volume, float pitchMin, float pitchMax)
        {
            if (set == null || set.Length == 0) return;
            AudioSource src = Voice(ref fx, "HNR_StaffSound");
            // Attaches the mixer later if AudioManager was missing when the source was made.
            if (src.outputAudioMixerGroup == null && AudioManager.instance != null)
                src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            // Stopping first means a new Play cuts off the previous clip on the shared effects
            // source.
            src.Stop();
            // The integer Random.Range excludes its upper bound, so the index stays within 0 to
            // Length − 1.
            src.clip = set[UnityEngine.Random.Range(0, set.Length)];
            src.volume = volume;
            src.pitch = UnityEngine.Random.Range(pitchMin, pitchMax);
            try { src.Play(); }
            catch (Exception e) { Plugin.Log.LogWarning("[staff] sound: " + e.Message); }
        }

        /// <summary>
        /// One hum from the set on its own source, unless one is still playing
        /// (the clip's played length returned).
        /// </summary>
        internal static bool Hum(float volume, float pitch, out float length)
        {
            length = 0f;
            if (SndHum.Length == 0) return false;
            AudioSource src = Voice(ref hum, "HNR_StaffHum");
            // While a hum is still playing, no new one starts, and length stays 0.
            if (src.isPlaying) return false;
            if (src.outputAudioMixerGroup == null && AudioManager.instance != null)
                src.outputAudioMixerGroup = AudioManager.instance.gameMixer;
            src.clip = SndHum[UnityEngine.Random.Range(0, SndHum.Length)];
            src.volume = volume;
            src.pitch = pitch;
            try { src.Play(); }
            catch (Exception e) { Plugin.Log.LogWarning("[staff] hum: " + e.Message); return false; }
            // The played length scales inversely with pitch: a 2 second clip at pitch 0.5 lasts 4
            // seconds; the divisor never drops below 0.1.
            length = src.clip.length / Mathf.Max(0.1f, pitch);
            return true;
        }
        internal static void StopHum()
        {
            // Only the hum source is stopped; an effect playing on the other source continues.
            if (hum != null && hum.isPlaying) hum.Stop();
        }
    }
}
