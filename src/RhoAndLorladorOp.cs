/*
 * Gives items and effects to a game mod built on BepInEx and Harmony. RhoPin animates 64 red
 * sprite motes that gather into rings around a held Herobrine, follow it, then scatter and fade on
 * release. RhoStasis catches the use of any hand item whose prefab name begins with Item_RhoStone,
 * pushes each active Herobrine's stasis deadline five seconds ahead, and gives newly held ones a
 * pin and a LetGo coroutine that waits out the deadline. LorladorOp registers the Wither's command
 * block, swaps it for the broken one, and runs the timed /op transformation. Its swap and operator
 * state live in game flags, and Harmony patches act on them for damage, hand cosmetics and a
 * console command. SafeAudio plays one-shot sounds and logs each distinct failure once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Hold builds the motes once, LateUpdate places and tints them every frame, and Release
    /// scatters them and destroys the object.
    /// </summary>
    public class RhoPin : MonoBehaviour
    {
        /// <summary>
        /// Created on the first Hold and then shared by the renderers of every pin.
        /// </summary>
        static Material mat;

        /// <summary>
        /// These four lists run in parallel, one entry per mote, so index i refers to the same mote
        /// in each.
        /// </summary>
        readonly List<SpriteRenderer> motes = new List<SpriteRenderer>();
        /// <summary>
        /// Holds the assembly start points until Release, which overwrites them with each mote's
        /// position at that moment so the burst starts where the mote is.
        /// </summary>
        readonly List<Vector3> from = new List<Vector3>();
        readonly List<Vector3> burst = new List<Vector3>();
        readonly List<float> seed = new List<float>();

        Herobrine held;
        float born;
        /// <summary>
        /// A negative value means not yet released. Release stores the time here, and that also
        /// stops a second Release from running.
        /// </summary>
        float releasedAt = -1f;
        /// <summary>
        /// Follows the held body until release and stays frozen afterwards. Centre() also returns
        /// it when the held Herobrine is gone.
        /// </summary>
        Vector3 centre;

        static readonly Color Red = new Color(1.0f, 0.16f, 0.10f);

        /// <summary>
        /// Three rings of 18 plus 10 strays make 64 motes: indices 0 to 53 are ring slots and 54 to
        /// 63 are strays.
        /// </summary>
        const int PerRing = 18, Strays = 10;

        /// <summary>
        /// Must be called once, right after AddComponent. A negative layer leaves the motes on the
        /// default layer. Every mote starts fully transparent, and its sprite is null if no frames
        /// are loaded.
        /// </summary>
        internal void Hold(Herobrine h, int layer)
        {
            held = h; born = SceneClock.Now;
            var frames = HerobrineFX.GenericFrames;
            if (mat == null) mat = new Material(Shader.Find("Sprites/Default")) { name = "rho_pin" };
            // Computed before the start points so that they scatter around the body and not around
            // the origin.
            centre = Centre();
            for (int i = 0; i < 3 * PerRing + Strays; i++)
            {
                var m = new GameObject("Mote");
                m.transform.SetParent(transform, false);
                if (layer >= 0) m.layer = layer;
                var sr = m.AddComponent<SpriteRenderer>();
                sr.sharedMaterial = mat;
                sr.sprite = frames != null && frames.Length > 0
                    ? frames[UnityEngine.Random.Range(0, frames.Length)] : null;
                sr.color = new Color(Red.r, Red.g, Red.b, 0f);
                motes.Add(sr);
                // every mote assembles from out of the room
                from.Add(centre + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2.5f, 5.0f) * 1.25f);
                // The seed lies between 0 and 100 and sets each mote's phase and noise. Burst
                // stays zero until Release fills it.
                burst.Add(Vector3.zero); seed.Add(UnityEngine.Random.value * 100f);
            }
        }

        internal void Release()
        {
            if (releasedAt >= 0f) return;
            releasedAt = SceneClock.Now;
            for (int i = 0; i < motes.Count; i++)
            {
                if (motes[i] == null) continue;
                var away = motes[i].transform.position - centre;
                // The mote is pushed outward from the centre by 2.5 to 5.625 units. A mote within
                // 0.01 of the centre (squared length 1e-4) gets a random direction, because
                // normalizing a near-zero vector gives no usable one.
                burst[i] = (away.sqrMagnitude > 1e-4f ? away.normalized : UnityEngine.Random.onUnitSphere)
                         * UnityEngine.Random.Range(2.0f, 4.5f) * 1.25f;
                from[i] = motes[i].transform.position;
            }
            // The 0.8 s delay outlasts the 0.7 s fade in LateUpdate, so the motes vanish before
            // the object goes.
            Destroy(gameObject, 0.8f);
        }

        /// <summary>
        /// The point is 1.125 units above the body's pivot. If the Herobrine is destroyed, the
        /// motes keep the last centre.
        /// </summary>
        Vector3 Centre()
            => held != null ? held.transform.position + Vector3.up * 1.125f : centre;

        // Three tilted rings about the body, plus ten strays drifting through it.
        Vector3 Slot(int i, float t)
        {
            if (i >= 3 * PerRing)  // volume, so bodies close to the camera still read as full
            {
                // Each stray cycles through life from 0 to 1 at 0.55 cycles per second, offset by
                // its seed. Its radius shrinks from 2.75 to 0.6875 as life² grows, and its height
                // slides from 1.125 to -0.225 scaled by sin(seed×3). When life wraps back to 0,
                // the mote jumps back out.
                float s = seed[i];
                float life = Mathf.Repeat(t * 0.55f + s, 1f);
                float ang = s * 6.28f + life * 5f;
                float rad = Mathf.Lerp(2.2f, 0.55f, life * life) * 1.25f;
                return centre + new Vector3(Mathf.Cos(ang) * rad,
                                            Mathf.Lerp(0.5f, -0.1f, life) * 2.25f * Mathf.Sin(s * 3f),
                                            Mathf.Sin(ang) * rad);
            }
            // For example, i = 40 gives ring 2, slot 4.
            int ring = i / PerRing, k = i % PerRing;
            // Ring 0 sits 0.81 below the centre, ring 1 at it, and ring 2 0.81 above.
            float y = (ring - 1) * 0.36f * 2.25f;
            // Angular speeds in radians per second are 1.1 for ring 0, -1.6 for ring 1 (the
            // opposite way) and 1.8 for ring 2.
            float count = ring == 1 ? -1.6f : 1.1f + ring * 0.35f;
            // Each ring gets its own tilt about x (18°, -12° and 24°) and a yaw of ring×2.1 rad,
            // so no two rings share a plane.
            float tilt = (ring == 1 ? -12f : ring == 0 ? 18f : 24f) * Mathf.Deg2Rad;
            float yaw = ring * 2.1f;
            // The 18 slots are 2π/18 ≈ 0.349 rad apart, and the whole ring turns with time.
            float a = k * Mathf.PI * 2f / PerRing + t * count;
            // The radius breathes between 0.7125 and 0.8375.
            float rr = (0.62f + 0.05f * Mathf.Sin(t * 3f + ring)) * 1.25f;
            var p = new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr);
            // The tilt is applied first and the yaw second, so the yaw turns the already tilted
            // ring.
            p = Quaternion.Euler(0f, yaw * Mathf.Rad2Deg, 0f) * (Quaternion.Euler(tilt * Mathf.Rad2Deg, 0f, 0f) * p);
            return centre + Vector3.up * y + p;
        }

        void LateUpdate()
        {
            // Slot positions use the age, so ring phase starts from zero at Hold. Noise and frame
            // cycling use the scene time.
            float t = SceneClock.Now, age = t - born;
            if (releasedAt < 0f) centre = Centre();
            var cam = Camera.main;
            // Each mote is turned to match the main camera's rotation so it faces the view as a
            // billboard, with no rotation if there is no main camera.
            var face = cam != null ? cam.transform.rotation : Quaternion.identity;
            var frames = HerobrineFX.GenericFrames;

            for (int i = 0; i < motes.Count; i++)
            {
                var m = motes[i];
                if (m == null) continue;
                Vector3 pos; float a;
                if (releasedAt >= 0f)
                {
                    // f goes from 0 to 1 over 0.7 s and is eased out as 1-(1-f)². Alpha falls
                    // linearly from 1 to 0 over the same time.
                    float f = Mathf.Clamp01((t - releasedAt) / 0.7f);
                    pos = from[i] + burst[i] * (1f - (1f - f) * (1f - f));
                    float k = 1f - f; a = k;
                }
                else
                {
                    // Assembly is staggered in 12 groups delayed by 0 to 0.33 s, then eased as a
                    // cubic. For a mote with i%12 = 0 at age 0.35 s, f = 0.5 becomes 0.875.
                    float f = Mathf.Clamp01((age - i % 12 * 0.03f) / 0.7f);
                    f = 1f - (1f - f) * (1f - f) * (1f - f);
                    // The lerp targets the moving slot, so motes land on the rings already
                    // travelling with them.
                    pos = Vector3.Lerp(from[i], Slot(i, age), f);
                    a = f;
                }
                m.transform.SetPositionAndRotation(pos, face);
                // Glow varies per mote between about 0.65 and 1. Lower glow mixes in an extra
                // 0.2×(1-glow) of red and also lowers alpha.
                float glow = 0.65f + 0.35f * Mathf.PerlinNoise(t * 6f, seed[i]);
                // Size is about 0.1375 to 0.2 units.
                m.transform.localScale = Vector3.one * (0.11f + 0.05f * Mathf.PerlinNoise(seed[i], t * 2f)) * 1.25f;
                m.color = new Color(Red.r * glow + 0.2f * (1f - glow), Red.g * glow, Red.b * glow, a * glow);
                // Frames advance 8 per second, and each mote is offset by its seed.
                if (frames != null && frames.Length > 0) m.sprite = frames[(int)(t * 8f + seed[i]) % frames.Length];
            }
        }
    }

    // Stops every Herobrine in the world for five seconds.
    internal static class RhoStasis
    {
        /// <summary>
        /// Each use sets the deadline this many seconds from now, so a repeat use extends the
        /// stasis and does not stack it.
        /// </summary>
        internal const float Seconds = 5f;

        /// <summary>
        /// Holds at most one pin per Herobrine. LetGo removes the entry when the stasis ends.
        /// </summary>
        static readonly Dictionary<Herobrine, RhoPin> pins = new Dictionary<Herobrine, RhoPin>();

        // The stone is used from a hand, so the use is caught where its buff activates.
        [HarmonyPatch(typeof(HandItem_Buff), "Activate")]
        static class StonePatch
        {
            /// <summary>
            /// Runs after the buff has activated. Failures are logged as warnings and not thrown
            /// back into the game's activation.
            /// </summary>
            static void Postfix(HandItem_Buff __instance)
            {
                try
                {
                    string id = __instance?.item?.prefabName;
                    if (id == null || !id.StartsWith("Item_RhoStone", StringComparison.OrdinalIgnoreCase)) return;
                    Hold();
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[rho] the stone's stasis: {e.Message}"); }
            }
        }

        /// <summary>
        /// Loops over an array copy of the manager's collection and skips null or inactive entries.
        /// </summary>
        internal static void Hold()
        {
            RhoScene.Preload();
            foreach (var h in HerobrineManager.All.ToArray())
            {
                if (h == null || !h.isActiveAndEnabled) continue;
                // Read before the deadline is written. Only a Herobrine not already in stasis gets
                // a pin, sound and coroutine. One already held only has its deadline moved, and
                // its running LetGo picks that up.
                bool fresh = !h.InStasis;
                h.stasisUntil = SceneClock.Now + Seconds;
                if (fresh)
                {
                    // An existing live pin is reused rather than duplicated.
                    if (!pins.TryGetValue(h, out var pin) || pin == null)
                    {
                        pin = new GameObject("Rho Stasis").AddComponent<RhoPin>();
                        pin.Hold(h, -1);
                        pins[h] = pin;
                    }
                    if (RhoScene.TimeStop != null) AudioSource.PlayClipAtPoint(RhoScene.TimeStop, h.transform.position, 1f);
                    // The class is static, so the plugin instance hosts the coroutine.
                    Plugin.Instance.StartCoroutine(LetGo(h));
                    Plugin.Log.LogInfo("[rho] a stone: Herobrine held");
                }
            }
        }

        /// <summary>
        /// Loops because the deadline can move while it waits. A use at time 0 and another at 3 s
        /// means the first wait ends at 5 s, sees a deadline of 8 s, and waits 3 s more.
        /// </summary>
        static IEnumerator LetGo(Herobrine h)
        {
            while (h != null && SceneClock.Now < h.stasisUntil) yield return SceneClock.Wait(h.stasisUntil - SceneClock.Now);
            if (pins.TryGetValue(h, out var pin))
            {
                // The entry is removed before Release, so a later Hold builds a fresh pin.
                pins.Remove(h);
                if (pin != null) pin.Release();
            }
            // If the Herobrine is destroyed, its pin is still released but no sound plays.
            if (h == null) yield break;
            if (RhoScene.TimeResume != null) AudioSource.PlayClipAtPoint(RhoScene.TimeResume, h.transform.position, 0.8f);
            Plugin.Log.LogInfo("[rho] a stone: Herobrine let go");
        }
    }

    /// <summary>
    /// Swap and operator status are game flags, while the scream in progress is only the static
    /// becoming field.
    /// </summary>
    internal static class LorladorOp
    {
        /// <summary>
        /// Is() recognises this item by its prefab name. HeldId keys its custom body and its hand
        /// asset.
        /// </summary>
        internal const string Prefab = "Item_CommandBlock_Wither";
        internal const string HeldId = "cmd:wither_command_block";

        internal const string RightHands = "admin_op_hands";
        internal const string LeftHands = "admin_op_hands_left";

        /// <summary>
        /// Set at the end of Register and null until then. Swap and the console command do nothing
        /// while it is null.
        /// </summary>
        internal static Item_Object Obj;

        const string SwapFlag = "hnr_lorlador_cmd_swapped";
        const string OpFlag = "hnr_lorlador_op";
        const string Scream = "lorlador_op_scream";
        const string Chances = "lorlador_so_many_chances";
        internal const float Rest = 5f;
        internal const float OpMelee = 3f;
        internal const float OpBoost = 1.25f;
        /// <summary>
        /// A damage multiplier while the Operator effect is on, so a hit of 10 becomes 5.
        /// </summary>
        internal const float OpGuard = 0.5f;

        static Texture2D skin;
        /// <summary>
        /// Ensures only one load attempt, even if it fails and skin stays null.
        /// </summary>
        static bool skinTried;
        static string model;

        /// <summary>
        /// True from the start of the Become coroutine until the transformation finishes or is cut
        /// short. While it is set, Op refuses and Guard cancels all damage.
        /// </summary>
        static bool becoming;

        static readonly Color Red = new Color(1f, 0.333f, 0.333f);

        internal static readonly MCEffect Operator = new MCEffect
        {
            id = "operator",
            name = "Operator",
            about = new[] { "The power to remove him." },
            iconFile = "operator.png",
            harmful = false,
        };

        internal static readonly List<MCEffect> Effects = new List<MCEffect> { Operator };

        internal static bool Is(Item it) => it != null && it.prefabName == Prefab;

        /// <summary>
        /// Returns false when there is no game manager, when the flag is missing, or on any
        /// exception.
        /// </summary>
        static bool Flag(string n)
        {
            if (CL_GameManager.gMan == null) return false;
            try { return CL_GameManager.GetGameFlag(n)?.state ?? false; }
            catch { return false; }
        }

        static void SetFlag(string n, bool v)
        {
            if (CL_GameManager.gMan == null) return;
            try { CL_GameManager.SetGameFlag(n, v, ""); }
            catch (Exception e) { Plugin.Log.LogWarning($"[lorlador-op] flag {n}: {e.Message}"); }
        }

        internal static bool Swapped => Flag(SwapFlag);
        internal static bool On => Flag(OpFlag);
        internal static bool Screaming => becoming;

        /// <summary>
        /// Back to full health, and full hunger too when asked.
        /// </summary>
        internal static void Restore(ENT_Player pl, bool hunger)
        {
            // Does nothing for a missing or dead player. Max raises health to the maximum if Heal
            // left it short and keeps any value already above it. Hunger means food 20, saturation
            // 20 and exhaustion 0.
            if (pl == null || pl.dead) return;
            pl.Heal(pl.maxHealth);
            pl.health = Mathf.Max(pl.health, pl.maxHealth);
            if (hunger)
            {
                MCSurvival.Food = 20;
                MCSurvival.Saturation = 20f;
                MCSurvival.Exhaustion = 0f;
            }
        }

        /// <summary>The way you chose.</summary>
        internal static bool Decided => EndDimension.YourWay || EndDimension.RhoAccepted;

        /// <summary>
        /// Ready means a way has been chosen, the player is not yet an operator, and no scream is
        /// under way.
        /// </summary>
        internal static bool OpReady => Decided && !On && !becoming;

        internal static Texture2D Skin
        {
            get
            {
                if (!skinTried)
                {
                    skinTried = true;
                    string pack = Path.Combine(Plugin.AssetDir, "miner", "lorlador_op");
                    string meta = Path.Combine(pack, "model.json");
                    // model is set only when model.json exists and model_skin.png loads. Otherwise
                    // skin.png is tried and model stays null.
                    if (File.Exists(meta) && (skin = MinerPickaxe.Load(Path.Combine(pack, "model_skin.png"))) != null)
                        model = meta;
                    else
                        skin = MinerPickaxe.Load(Path.Combine(pack, "skin.png"));
                }
                return skin;
            }
        }

        /// <summary>
        /// Null whenever no skin is available, and also when only the plain skin.png was loaded.
        /// </summary>
        internal static string Model => Skin != null ? model : null;

        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
                                      CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            // The item is built on a clone of the hammer prefab, and registration returns quietly
            // if the hammer is not found.
            var src = MinerPickaxe.FindItem(holders, "Item_Hammer");
            if (src == null) return;

            MCItems.CustomBodies[HeldId] = () => WitherHusk.CommandBlockBody(0.32f);

            var go = UnityEngine.Object.Instantiate(src, container);
            go.name = Prefab;
            var asset = go.GetComponent<Item_Object>();
            // The clone's item data is edited in place. Setting prefabName to Prefab is what lets
            // Is() recognise it.
            var it = asset.itemData;
            it.prefabName = Prefab;
            it.itemAsset = asset;
            it.allowCosmetics = false;
            it.itemName = "Command Block";
            it.itemTags = new List<string> { "commandblock" };
            it.data = new List<string>();
            it.upDirection = Vector3.forward;
            var icon = MinerPickaxe.Load(Path.Combine(WitherSkull.Dir, "command_block_icon.png"));
            if (icon != null)
                it.normalSprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height),
                    new Vector2(0.5f, 0.5f), icon.width * 4f);

            // The hammer's own visuals are hidden, and its colliders are removed immediately so
            // only the new 0.32 box remains.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            var held = WitherHusk.CommandBlockBody(0.32f);
            if (held != null)
            {
                held.transform.SetParent(go.transform, false);
                held.layer = go.layer;
            }
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.32f;

            var buddy = MCItems.BuddyHandFor(HeldId, "WitherCommandBlock", container);
            // The hand asset is replaced only if the buddy hand was built. Otherwise the hammer's
            // is kept.
            if (buddy != null) it.handItemAsset = buddy;

            target.database.itemPrefabs.Add(go);
            // The dictionary is refreshed after the add so lookups include the new prefab.
            target.RefreshDictionary();
            Obj = asset;
            Plugin.Log.LogInfo("[lorlador-op] the Wither's command block registered");
        }

        /// <summary>A fresh clone of the plain command block.</summary>
        internal static Item BrokenClone()
            => CommandBlock.Obj != null ? EnderChest.Bind(CommandBlock.Obj.itemData.GetClone(null)) : null;

        /// <summary>
        /// The swap: his broken command block goes, the Wither's comes into his hands,
        /// and his own shows in the Wither's husk.
        /// </summary>
        internal static void Swap(Item it, WitherHusk husk)
        {
            // Acts only on a broken plain command block, and only once while the swap flag is
            // clear. It also needs the registered item and a husk.
            if (!CommandBlock.IsBroken(it) || Swapped || Obj == null || husk == null) return;

            var mine = EnderChest.Bind(Obj.itemData.GetClone(null));

            if (MinerInv.Active)
            {
                // The new block goes into the slot the old one had.
                MinerInv.Rebuild();
                // The old item's tag is read before it is discarded. A negative tag puts the new
                // block at 0.
                int what = MinerInv.GetTag(it);
                MinerInv.Discard(it);
                MinerInv.Sync();
                MinerInv.Rebuild();
                MinerInv.Insert(mine, what >= 0 ? what : 0, true);
            }
            else
            {
                // The old block leaves the hand that held it before the new one is given.
                int idx = MinerInv.HandHolding(it);
                // If the block is in no hand, nothing is destroyed, but the new block is still
                // given.
                if (idx >= 0) Inventory.instance?.DestroyItemInHand(idx);
                Inventory.instance?.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), mine, true, false);
            }

            // The flag, the save mark and the husk's block are updated only after the inventory
            // change.
            SetFlag(SwapFlag, true);
            MCSave.MarkDirty();
            husk.ShowCommandBlock(true);
            Plugin.Log.LogInfo("[lorlador-op] Lorlador's command block in the Wither's T, the Wither's in his hands");
        }

        internal static (bool ok, string msg) Op(ENT_Player pl, Item with)
        {
            // Checked in order: wrong item, already an operator or screaming, then not decided or
            // no living player. Success only starts the scream. The operator flag is set when it
            // ends.
            if (!Is(with)) return (false, "You do not have permission to use this command");
            if (On || becoming) return (false, "Nothing changed. The player already is an operator");
            if (!Decided || pl == null || pl.dead) return (false, "Not yet");
            Plugin.Instance?.StartCoroutine(Become(pl));
            return (true, "Made Lorlador a server operator");
        }

        /// <summary>
        /// Null when no smoke frames are loaded, and then no dust particles are spawned.
        /// </summary>
        static Sprite[] Dust => FlintSteel.Smoke != null && FlintSteel.Smoke.Length > 0 ? FlintSteel.Smoke : null;

        /// <summary>
        /// Red of random brightness between 0.6 and 1, with no green or blue.
        /// </summary>
        static Color DustColour() => new Color(UnityEngine.Random.Range(0.6f, 1f), 0f, 0f);

        /// <summary>
        /// A quarter of the collider's half-height above its centre, or 1 unit above the pivot when
        /// there is no collider.
        /// </summary>
        static Vector3 Chest(ENT_Player pl)
            => pl.cCon != null ? pl.cCon.bounds.center + Vector3.up * (pl.cCon.bounds.extents.y * 0.25f)
                               : pl.transform.position + Vector3.up;

        // He screams, the smoke gathers in on his chest, the camera shakes harder and
        // harder, and at the end of the scream the whole thing bursts.
        static IEnumerator Become(ENT_Player pl)
        {
            // Set before anything else so damage is cancelled and a second /op is refused from the
            // very start.
            becoming = true;
            Plugin.Log.LogInfo("[lorlador-op] /op Lorlador: he screams");

            yield return VoiceLines.Preload(Scream);
            yield return VoiceLines.Preload(Chances);
            VoiceLines.Hush(pl.transform);

            VoiceLines.Say("lorlador", new VoiceLines.Line
            {
                clip = Scream,
                subtitles = new List<VoiceLines.Subtitle>
                {
                    new VoiceLines.Subtitle { at = 0f, text = "*screaming*" },
                },
            }, pl.transform);

            // With the 3.4 s fallback the burst comes at 3.25 s. Burst time never drops below 0.5
            // s.
            float end = VoiceLines.Length(Scream, 3.4f);
            float t = 0f, owed = 0f;
            float burstAt = Mathf.Max(0.5f, end - 0.15f);

            while (t < burstAt)
            {
                // The scream is cut short if the player is gone, dead or replaced. becoming is
                // cleared and the operator flag is never set, so /op can be tried again.
                if (pl == null || pl.dead || pl != ENT_Player.playerObject) { becoming = false; yield break; }
                float dt = Time.deltaTime;
                t += dt;
                float k = Mathf.Clamp01(t / burstAt);

                // The per-frame shake grows with k²: dt×6×0.004 at the start, rising to dt×6×0.054
                // at the end.
                CL_CameraControl.Shake?.Invoke(dt * 6f * (0.004f + 0.05f * k * k));

                // Fractional particles carry over between frames. The rate rises from 40 to 420
                // per second, so at 60 fps the last frames spawn about 7 each.
                owed += dt * (40f + 380f * k * k);
                var dust = Dust;
                var c = Chest(pl);
                float spread = OpBoost;
                while (owed >= 1f)
                {
                    owed--;
                    // Without smoke frames the count is still drained, so it does not pile up.
                    if (dust == null) continue;
                    // Spawn distance runs from 1.4 to 2.6 times 1.25 at first. Its upper bound
                    // shrinks to 1.8×1.25 by the end, so the cloud tightens.
                    var at = c + UnityEngine.Random.onUnitSphere * spread * UnityEngine.Random.Range(1.4f, 2.6f - 0.8f * k);
                    int life = UnityEngine.Random.Range(12, 20);
                    var drift = Vector3.Cross(at - c, Vector3.up).normalized * spread * 0.03f;
                    // The velocity is the offset to the chest divided by the particle's lifetime
                    // count, plus a small sideways drift around the vertical axis so the dust
                    // swirls.
                    MCParticles.Sprite(dust, at, (c - at) / life + drift, 0f, 1f, life, UnityEngine.Random.Range(0.1f, 0.18f) * (1f + k * 0.5f), DustColour());
                }
                yield return null;
            }

            // becoming is cleared last, so damage stays cancelled until the flag, the heal and the
            // hands are all in place.
            Burst(pl);
            SetFlag(OpFlag, true);
            Restore(pl, false);
            MCSave.MarkDirty();

            WearHands(pl, true);
            becoming = false;
            Plugin.Log.LogInfo("[lorlador-op] Lorlador is an operator");

            yield return SceneClock.Wait(1.9f);
            // The second line plays only if the player is still alive and still an operator after
            // the 1.9 s pause.
            if (pl == null || pl.dead || !On) yield break;
            VoiceLines.Hush(pl.transform);
            VoiceLines.Say("lorlador", new VoiceLines.Line
            {
                clip = Chances,
                subtitles = new List<VoiceLines.Subtitle>
                {
                    new VoiceLines.Subtitle { at = 0f,   text = "I gave you so many chances..." },
                    new VoiceLines.Subtitle { at = 3.3f, text = "YOUR WORLD'S DONE!" },
                },
            }, pl.transform);
        }

        static void Burst(ENT_Player pl)
        {
            var at = Chest(pl);
            float k = OpBoost;

            if (FlintSteel.Explode.Length > 0)
            {
                HerobrineFX.PlayNear(FlintSteel.Explode, at, 1.0f, 10f, 0.6f);
                HerobrineFX.PlayNear(FlintSteel.Explode, at, 0.8f, 10, 0.85f);
            }
            CL_CameraControl.Shake?.Invoke(0.22f);

            var dust = Dust;
            if (dust != null)
            {
                // 520 dust puffs leave the chest in random directions at 0.1 to 0.6875 speed, with
                // a slight upward push.
                for (int i = 0; i < 520; i++)
                {
                    var d = UnityEngine.Random.onUnitSphere;
                    float speed = UnityEngine.Random.Range(0.08f, 0.55f) * k;
                    MCParticles.Sprite(dust, at + d * k * 0.3f, d * speed + Vector3.up * 0.02f * k, 0.02f, 0.88f,
                        UnityEngine.Random.Range(24, 60), UnityEngine.Random.Range(0.14f, 0.3f), DustColour());
                }
            }
            if (FlintSteel.Explosion != null)
            {
                // 26 short flashes are scattered within 2.75 units of the chest, tinted red to
                // orange.
                for (int i = 0; i < 26; i++)
                {
                    float v = UnityEngine.Random.Range(0.55f, 0.9f);
                    MCParticles.Sprite(FlintSteel.Explosion, at + UnityEngine.Random.insideUnitSphere * k * 2.2f,
                        Vector3.zero, 0f, 1f, 6 + UnityEngine.Random.Range(0, 6), UnityEngine.Random.Range(0.9f, 1.6f),
                        new Color(1f, v * 0.35f, v * 0.3f));
                }
            }
        }

        /// <summary>
        /// Resolved once by reflection. If the method is missing it stays null and WearHands does
        /// nothing.
        /// </summary>
        static readonly MethodInfo LoadHand =
            AccessTools.Method(typeof(CL_CosmeticManager), "LoadHandCosmetic", null, null);

        /// <summary>
        /// The operator's hands over the admin's own, and back when the power goes.
        /// </summary>
        internal static void WearHands(ENT_Player pl, bool op)
        {
            // Applies only to the player whose character id is "admin".
            if (pl?.hands == null || LoadHand == null || HNRCharacters.IdOf(pl) != "admin") return;
            try
            {
                // Each hand's current cosmetics are cleared before the right and left sets are
                // loaded by name and side.
                foreach (var h in pl.hands) h?.currentCosmetics?.Clear();
                LoadHand.Invoke(null, new object[] { new string[] { op ? RightHands : "admin_hands", "right" } });
                LoadHand.Invoke(null, new object[] { new string[] { op ? LeftHands : "admin_hands_left", "left" } });
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[lorlador-op] hands: {e.Message}"); }
        }

        /// <summary>On taking the way: a line in chat when he carries the block.</summary>
        internal static void Decide(ENT_Player pl)
        {
            // The chat line appears only when the player is not yet an operator and carries the
            // Wither's block.
            if (pl == null || On || !Carrying()) return;
            MCChat.Add("§oThe Command Block feels stronger.", Red);
            Plugin.Log.LogInfo("[lorlador-op] Rho's trade behind him: the command block feels stronger");
        }

        static bool Carrying()
        {
            var inv = Inventory.instance;
            if (inv == null) return false;
            try
            {
                // Errors while listing the inventory are ignored, and the check falls through to
                // both hands and the carried list.
                foreach (var it in inv.GetItems(true, true, true))
                    if (Is(it)) return true;
            }
            catch { }
            return Is(MinerInv.HandItem(0)) || Is(MinerInv.HandItem(1)) || MinerInv.Carried.Exists(Is);
        }

        /// <summary>A death takes the swap and the power back.</summary>
        internal static void Died(ENT_Player pl)
        {
            // Both flags are cleared on every death, and the husk hides its block again. The hands
            // go back only if the player was an operator.
            bool had = Swapped || On;
            becoming = false;
            if (On) WearHands(pl, false);
            SetFlag(SwapFlag, false);
            SetFlag(OpFlag, false);
            WitherHusk.Current?.ShowCommandBlock(false);
            if (had)
                Plugin.Log.LogInfo("[lorlador-op] a death taken back: Lorlador himself again, the Wither's block back in its T");
        }

        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        [HarmonyPriority(Priority.Last)]
        static class Guard
        {
            // After everything else, so whatever reductions run first are already in it.
            static void Prefix(ENT_Player __instance, Damageable.DamageInfo info)
            {
                // Only the local player's damage is changed.
                if (info == null || __instance == null || __instance != ENT_Player.playerObject) return;
                // During the scream every hit is cancelled outright.
                if (LorladorOp.becoming) { info.amount = 0f; return; }
                if (MCEffects.Has(__instance, Operator)) info.amount *= OpGuard;
            }
        }

        /// <summary>
        /// While he is an operator, the admin hands are loaded as the operator's.
        /// </summary>
        [HarmonyPatch(typeof(PerkModule_PlayerHandCosmeticOverride), "Initialize")]
        static class HandsPatch
        {
            /// <summary>
            /// The original name is carried in __state, so Postfix can put it back after
            /// Initialize. The operator hands apply only for that call, and later calls see the
            /// admin name again.
            /// </summary>
            static void Prefix(PerkModule_PlayerHandCosmeticOverride __instance, out string __state)
            {
                __state = null;
                if (__instance == null || !On) return;
                if (__instance.cosmeticName == "admin_hands" || __instance.cosmeticName == "admin_hands_left")
                {
                    __state = __instance.cosmeticName;
                    __instance.cosmeticName = __state == "admin_hands" ? RightHands : LeftHands;
                }
            }
            static void Postfix(PerkModule_PlayerHandCosmeticOverride __instance, string __state)
            {
                if (__state != null && __instance != null) __instance.cosmeticName = __state;
            }
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        static class Commands
        {
            static void Postfix()
            {
                try
                {
                    // Gives the Wither's block directly for testing, and only to the admin
                    // character during a run with the item registered and no swap yet.
                    CommandConsole.AddCommand("hnr-lorlador-cmd", args =>
                    {
                        var pl = ENT_Player.playerObject;
                        var inv = Inventory.instance;
                        if (pl == null || inv == null || HNRCharacters.IdOf(pl) != "admin" || Obj == null)
                        {
                            CommandConsole.Log("hnr-lorlador-cmd: Lorlador only, in a run");
                            return;
                        }
                        if (Swapped)
                        {
                            CommandConsole.Log("hnr-lorlador-cmd: swapped already");
                            return;
                        }

                        // Lorlador's own broken command block goes first, so a full inventory
                        // cannot refuse the one item this command is for.
                        foreach (var it in new List<Item>(inv.GetItems(true, true, true)))
                            if (CommandBlock.IsBroken(it)) MinerInv.Discard(it);
                        if (CommandBlock.IsBroken(MinerInv.HandItem(0))) MinerInv.Discard(MinerInv.HandItem(0));
                        if (CommandBlock.IsBroken(MinerInv.HandItem(1))) MinerInv.Discard(MinerInv.HandItem(1));
                        // Synced once after all discards, before the new block is added.
                        MinerInv.Sync();

                        inv.AddItemToInventoryScreen(new Vector3(0, 0, 1), EnderChest.Bind(Obj.itemData.GetClone(null)), true, false);
                        SetFlag(SwapFlag, true);
                        WitherHusk.Current?.ShowCommandBlock(true);
                        CommandConsole.Log("the Wither's command block given, Lorlador's in its T");
                    }, true);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[lorlador-op] commands: {e.Message}"); }
            }
        }
    }

    /// <summary>
    /// One-shot sounds, played so that an exception from another mod's patch is
    /// logged once instead of thrown through the caller.
    /// </summary>
    internal static class SafeAudio
    {
        /// <summary>
        /// Keys are the exception type name plus its message, so each distinct failure is logged
        /// only once.
        /// </summary>
        static readonly HashSet<string> told = new HashSet<string>();

        internal static void OneShot(AudioSource source, AudioClip clip, float volume = 1f)
        {
            // A missing source or clip is skipped silently.
            if (source == null || clip == null) return;
            try { source.PlayOneShot(clip, volume); }
            catch (Exception e)
            {
                if (told.Add(e.GetType().Name + e.Message))
                    Plugin.Log.LogWarning($"[audio] a sound ({clip.name}) couldn't play - another mod's patch " +
                        $"failed on it: {e.GetType().Name}: {e.Message}");
            }
        }
    }
}
