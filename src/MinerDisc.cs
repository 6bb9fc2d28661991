/*
 * Turns the rebar's throwable item into spinning disc items, one per disc tier, and drives their
 * throws and hits. Register clones the rebar's item, projectile and stuck-in-wall effect for each
 * tier, swaps in a voxel body built from the tier's art, and adds the item to the database.
 * LoadSounds fills the six sound sets that Play draws from; until it finishes, every set is empty
 * and Play stays silent. Harmony patches tag each thrown disc projectile with a DiscFlight, decide
 * where a disc sticks, and replace rebar sounds. The static claim slot (ClaimItem, ClaimTier,
 * ClaimTaken) carries a disc's item into the stuck copy while that copy is being instantiated.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// Shared static state for every disc tier; Register must run before ArtOf, Body, Shatter or
    /// StickAt can find any art.
    /// </summary>
    internal static class MinerDisc
    {
        /// <summary>
        /// Scale of the voxel body, and the base for the item and stuck colliders and the shatter
        /// spread.
        /// </summary>
        internal const float Size = 0.75f;
        internal const float Embed = 0.22f;
        internal const float SlideOut = 0.14f;
        internal const float MaxHold = 1.5f;
        internal const float ThrowCost = 0.5f;
        internal const float Wear = 0.5f;
        internal const float Speed = 22f;
        internal const float Range = 6f;
        internal const float HitRadius = 0.15f;

        /// <summary>
        /// Distance the stuck body and its box are pulled back along local -Z from the hit point,
        /// so the disc sits out of the surface rather than inside it.
        /// </summary>
        internal static float Outward => 0.155f;

        /// <summary>
        /// Everything drawn for one tier; stuck is the hit-effect template that stuck discs are
        /// cloned from.
        /// </summary>
        internal sealed class Art
        {
            internal Texture2D tex;
            internal Mesh mesh;
            internal Material mat;
            internal Sprite idle;
            internal Sprite[] wind, ready, thrown;
            internal Sprite[] caught;
            internal GameObject stuck;
        }

        /// <summary>
        /// Filled by RegisterTier only for tiers whose art loaded.
        /// </summary>
        private static readonly Dictionary<string, Art> art = new Dictionary<string, Art>();
        /// <summary>
        /// The projectile template for each registered tier key.
        /// </summary>
        internal static readonly Dictionary<string, Projectile> Shots = new Dictionary<string, Projectile>();
        /// <summary>
        /// Claim slot: set just before a stuck copy is created, cleared right after; whatever takes
        /// the item during that window sets ClaimTaken.
        /// </summary>
        internal static Item ClaimItem;
        internal static string ClaimTier;
        internal static bool ClaimTaken;

        internal static bool Is(Item it) => MinerPickaxe.TierOf(it)?.kind == MinerPickaxe.Kind.Disc;

        internal static Art ArtOf(string tierKey)
            => tierKey != null && art.TryGetValue(tierKey, out var a) ? a : null;

        /// <summary>
        /// Both maps are keyed by hand id and hold Time.time stamps.
        /// </summary>
        private static readonly Dictionary<int, float> incomingUntil = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> caughtAt = new Dictionary<int, float>();

        internal static void Incoming(int hand, float seconds) { incomingUntil[hand] = Time.time + seconds; }

        internal static bool IsIncoming(int hand)
            => incomingUntil.TryGetValue(hand, out var t) && Time.time < t;

        internal static void Caught(int hand) { incomingUntil.Remove(hand); caughtAt[hand] = Time.time; }

        /// <summary>
        /// A hand that never caught anything reads 99 seconds, which counts as long ago.
        /// </summary>
        internal static float SinceCaught(int hand)
            => caughtAt.TryGetValue(hand, out var t) ? Time.time - t : 99f;

        internal static AudioClip[] ThrowSnd = new AudioClip[0], StickSnd = new AudioClip[0], HitSnd = new AudioClip[0];
        internal static AudioClip[] CatchSnd = new AudioClip[0], ClinkSnd = new AudioClip[0], PullSnd = new AudioClip[0];

        /// <summary>
        /// Coroutine: each network request is awaited in turn, so the sets fill one after another.
        /// </summary>
        internal static IEnumerator LoadSounds()
        {
            string dir = Path.Combine(Plugin.AssetDir, "miner", "discs", "sounds");
            var sets = new (string, System.Action<AudioClip[]>)[]
            {
                ("throw", c => ThrowSnd = c), ("stick", c => StickSnd = c), ("hit", c => HitSnd = c),
                ("catch", c => CatchSnd = c), ("clink", c => ClinkSnd = c), ("pull", c => PullSnd = c),
            };
            foreach (var (name, set) in sets)
            {
                var list = new List<AudioClip>();
                // Loads name1.ogg up to name8.ogg and stops at the first missing number, so with
                // throw1 and throw3 only throw1 is loaded. A request that fails is skipped without
                // ending the loop.
                for (int i = 1; i <= 8; i++)
                {
                    string f = Path.Combine(dir, name + i + ".ogg");
                    if (!File.Exists(f)) break;
                    using var r = UnityWebRequestMultimedia.GetAudioClip("file://" + f, AudioType.OGGVORBIS);
                    yield return r.SendWebRequest();
                    if (r.result == UnityWebRequest.Result.Success) list.Add(HnrClip.Named(r));
                }
                set(list.ToArray());
            }
            Plugin.Log.LogInfo($"[disc] sounds: throw {ThrowSnd.Length}, stick {StickSnd.Length}, hit {HitSnd.Length}, catch {CatchSnd.Length}, clink {ClinkSnd.Length}, pull {PullSnd.Length}");
        }

        /// <summary>
        /// Last index played, keyed by the array instance itself.
        /// </summary>
        private static readonly Dictionary<AudioClip[], int> lastTake = new Dictionary<AudioClip[], int>();

        internal static void Play(AudioClip[] set, Vector3 at, float vol, float pitch)
        {
            if (set == null || set.Length == 0) return;
            int i = Random.Range(0, set.Length);
            // A repeat of the last index is moved by 1 to Length-1 steps. For Length 4 and last 2,
            // i becomes (3 + 0..2) % 4, that is 3, 0 or 1, never 2.
            if (set.Length > 1 && lastTake.TryGetValue(set, out int last) && last == i)
                i = (i + 1 + Random.Range(0, set.Length - 1)) % set.Length;
            lastTake[set] = i;
            AudioManager.PlaySound(set[i], at, vol, pitch, 1f, false, 1f, null, "");
        }

        /// <summary>
        /// An unknown key or non-matching material gives 1. Example: golden 1.15, netherite 0.85,
        /// diamond or emerald 1.05.
        /// </summary>
        internal static float PitchOf(string tierKey)
        {
            var t = MinerPickaxe.TierByKey(tierKey);
            return t?.material == "golden" ? 1.15f : t?.material == "netherite" ? 0.85f
                : (t?.material == "diamond" || t?.material == "emerald") ? 1.05f : 1f;
        }

        /// <summary>
        /// The rebar is the required donor for item, projectile and stuck effect; without a
        /// projectile carrying a hit effect, no disc is registered.
        /// </summary>
        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders,
            CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            var rebar = MinerPickaxe.FindItem(holders, "Item_Rebar");
            var rebarHand = rebar != null ? rebar.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Shoot : null;
            var donor = rebarHand != null && rebarHand.projectile != null ? rebarHand.projectile.GetComponent<Projectile>() : null;
            if (donor == null || donor.hitEffect == null)
            {
                Plugin.Log.LogWarning("[disc] rebar donor incomplete; discs skipped");
                return;
            }
            var brick = MinerPickaxe.FindItem(holders, "Item_Rubble");
            var brickHand = brick != null ? brick.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Shoot : null;
            // The brick's hand is optional and goes to DiscHand.Setup as it is, null included.
            if (brickHand != null)
                Plugin.Log.LogInfo($"[disc] the brick's throw: recoil {brickHand.recoil} (max {brickHand.maxRecoilMagnitude}), camera {brickHand.cameraRecoil}, shake {brickHand.shootStartShake}/{brickHand.shootShake}; the rebar's: recoil {rebarHand.recoil} (max {rebarHand.maxRecoilMagnitude})");
            else Plugin.Log.LogWarning("[disc] no brick to take the throw's push from: the rebar's");
            foreach (var tier in MinerPickaxe.Tiers)
            {
                if (tier.kind != MinerPickaxe.Kind.Disc) continue;
                // Each tier gets its own try, so one tier failing leaves the rest registered.
                try { RegisterTier(tier, rebar, rebarHand, brickHand, donor, target, container); }
                catch (System.Exception e) { Plugin.Log.LogError($"[disc] {tier.key}: {e}"); }
            }
        }

        /// <summary>
        /// Returns null when the tier has no art. The child's name "DiscVoxels" is what DiscSpin
        /// looks up. The 90-degree X turn lays the mesh flat in its parent.
        /// </summary>
        internal static GameObject Body(string tierKey, Transform parent, int layer, float size = Size)
        {
            var a = ArtOf(tierKey);
            if (a == null) return null;
            var body = new GameObject("DiscVoxels") { layer = layer };
            body.transform.SetParent(parent, false);
            body.AddComponent<MeshFilter>().sharedMesh = a.mesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = a.mat;
            body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            body.transform.localScale = Vector3.one * size;
            return body;
        }

        private static Sprite Frame(string dir, string name, string tierKey)
            => MinerPickaxe.MakeSprite(MinerPickaxe.Load(Path.Combine(dir, name + ".png")),
                new Vector2(.5f, .5f), 100f, "disc_" + name + "_" + tierKey);

        /// <summary>
        /// Collects prefix0 to prefix11 and stops at the first frame that gives no sprite, so
        /// numbering must run without gaps.
        /// </summary>
        private static Sprite[] Frames(string dir, string prefix, string tierKey)
        {
            var l = new List<Sprite>();
            for (int i = 0; i < 12; i++)
            {
                var s = Frame(dir, prefix + i, tierKey);
                if (s == null) break;
                l.Add(s);
            }
            return l.ToArray();
        }

        private static void RegisterTier(MinerPickaxe.Tier tier, GameObject rebar, HandItem_Shoot rebarHand,
            HandItem_Shoot brickHand, Projectile rebarProj,
            CL_AssetManager.WKDatabaseHolder target, Transform container)
        {
            // A tier's own texture wins over texture.png in its folder.
            string dir = Path.Combine(Plugin.AssetDir, "miner", tier.Folder, tier.material);
            var a = new Art();
            a.tex = tier.tex ?? MinerPickaxe.Load(Path.Combine(dir, "texture.png"));
            a.idle = Frame(dir, "held_idle", tier.key);
            a.wind = Frames(dir, "held_wind_", tier.key);
            a.ready = Frames(dir, "held_ready_", tier.key);
            a.thrown = Frames(dir, "held_throw_", tier.key);
            a.caught = Frames(dir, "held_catch_", tier.key);
            // Texture, idle and at least one wind and one ready frame are required; thrown and
            // caught may be empty.
            if (a.tex == null || a.idle == null || a.wind.Length == 0 || a.ready.Length == 0)
            {
                Plugin.Log.LogWarning($"[disc] {tier.key}: art missing, skipped");
                return;
            }
            // Art is stored before any Body call below, since Body finds it through ArtOf.
            a.mesh = MinerPickaxe.BuildVoxelMesh(a.tex, 0);
            var mat0 = rebar.GetComponent<Renderer>()?.sharedMaterial;
            // Copies the rebar's material when it has a renderer, otherwise Standard; texture
            // tiling and tint are reset so the disc texture shows unchanged.
            a.mat = mat0 != null ? new Material(mat0) : new Material(Shader.Find("Standard"));
            a.mat.name = "MinerDisc_" + tier.material;
            a.mat.mainTexture = a.tex;
            a.mat.mainTextureScale = Vector2.one;
            a.mat.mainTextureOffset = Vector2.zero;
            if (a.mat.HasProperty("_Color")) a.mat.color = Color.white;
            art[tier.key] = a;

            // The dropped item is a renamed rebar clone whose item data is rewritten for this
            // tier.
            var host = Object.Instantiate(rebar, container);
            host.name = tier.prefab;
            var obj = host.GetComponent<Item_Object>();
            var data = obj.itemData;
            data.prefabName = tier.prefab;
            data.itemName = tier.title;
            data.itemAsset = obj;
            data.allowCosmetics = false;
            data.itemTags = new List<string> { "tool", "throwable", "minerpickaxe" };
            data.data = new List<string>();
            MinerPickaxe.SetUses(data, tier.maxUses, tier);
            if (tier.icon != null) data.normalSprite = tier.icon;
            var prop = host.GetComponent<CL_Prop>();
            if (prop != null) prop.entityPrefabID = tier.prefab;
            var thrown = host.GetComponent<MeshRenderer>();
            if (thrown != null) thrown.enabled = false;
            // DestroyImmediate removes the rebar's colliders at once, before the flat disc box is
            // added. Box: 0.675 by 0.08 by 0.675.
            foreach (var c in host.GetComponents<Collider>())
            {
                if (tier.material == "copper")
                    Plugin.Log.LogInfo($"[disc] the rebar item's collider {c.GetType().Name} {c.bounds.size} - a disc's instead");
                Object.DestroyImmediate(c);
            }
            host.AddComponent<BoxCollider>().size = new Vector3(Size * 0.9f, 0.08f, Size * 0.9f);
            Body(tier.key, host.transform, host.layer); // dropped items wear the face
            host.AddComponent<TridentLoyalty>();
            tier.obj = obj;

            // The projectile clone keeps the rebar's behaviour with the rebar mesh hidden and a
            // spinning disc body added.
            var shotGo = Object.Instantiate(rebarProj.gameObject, container);
            shotGo.name = "Projectile_MinerDisc_" + tier.material;
            var thrownFace = shotGo.GetComponent<MeshRenderer>();
            if (thrownFace != null) thrownFace.enabled = false;
            Body(tier.key, shotGo.transform, shotGo.layer);
            shotGo.AddComponent<DiscSpin>();
            var shot = shotGo.GetComponent<Projectile>();
            // Gravity takes the value of MaxHold, 1.5; with no air resistance, speed is lost only
            // to hits.
            shot.gravity = MaxHold;
            shot.airResistance = 0f;
            shot.lifetime = 30f;
            shot.hitRadius = HitRadius;
            // Base damage is 1 plus the tier's bonus; ThrowPatch scales it further by
            // enchantments.
            shot.damage = 1f + tier.damageBonus;
            if (tier.material == "copper")
                Plugin.Log.LogInfo($"[disc] the rebar strikes {rebarProj.damage}; a disc 1 + its bonus (copper {shot.damage})");
            Shots[tier.key] = shot;

            // The stuck copy drops UT_TrackObject components and hides the rebar handhold's
            // renderers, leaving only the disc body pulled back by Outward.
            var stuck = Object.Instantiate(rebarProj.hitEffect, container);
            stuck.name = "MinerDisc_Stuck_" + tier.material;
            foreach (var t in stuck.GetComponentsInChildren<UT_TrackObject>(true))
                Object.DestroyImmediate(t);
            var rebarFace = stuck.transform.Find("Item_Rebar_Handhold");
            if (rebarFace != null)
                foreach (var r in rebarFace.GetComponentsInChildren<Renderer>(true))
                    r.enabled = false;
            Body(tier.key, stuck.transform, stuck.layer).transform.localPosition = new Vector3(0f, 0f, -Outward);
            var comingOut = stuck.GetComponent<BoxCollider>();
            if (comingOut != null)
            {
                if (tier.material == "copper")
                    Plugin.Log.LogInfo($"[disc] the rebar hold's box {comingOut.center} {comingOut.size} - a disc's instead");
                comingOut.center = new Vector3(0f, 0f, -Outward);
                // Box sized to the disc: 0.7125 by 0.18 by 0.675, centred on the body.
                comingOut.size = new Vector3(Size * 0.95f, Size * 0.24f, Size * 0.9f);
            }
            stuck.AddComponent<DiscStuck>().tierKey = tier.key;
            stuck.AddComponent<TridentLoyalty>();
            a.stuck = stuck;
            shot.hitEffect = stuck;

            // The speed argument is Speed over the clone's speed; a speed of 44 gives 0.5, and the
            // 0.01 floor avoids dividing by zero.
            var handGo = HandRig.Build(container, "Item_Hands_MinerDisc_" + tier.material);
            var hand = handGo.AddComponent<DiscHand>();
            DiscHand.Setup(hand, rebarHand, brickHand, shotGo, Speed / Mathf.Max(0.01f, shot.speed),
                tier.material == "copper");
            hand.idle = a.idle; hand.wind = a.wind; hand.ready = a.ready;
            hand.thrown = a.thrown; hand.caught = a.caught;
            Torch.Slot(handGo).sprite = a.idle;
            data.handItemAsset = hand;

            // The item enters the database last, so a tier that throws earlier is never listed,
            // though its art or shot entry may already be stored.
            target.database.itemPrefabs.Add(host);
            Plugin.Log.LogInfo($"[disc] registered {tier.title} ({MinerPickaxe.Fmt(tier.maxUses)}): spawnitem {tier.prefab}");
        }

        /// <summary>
        /// Lazy: a recipe is made only for metals whose disc tier exists.
        /// </summary>
        internal static IEnumerable<MCRecipe> Recipes()
        {
            var metals = new[] { ("copper", "copper_ingot"), ("iron", "iron_ingot"),
                                  ("golden", "gold_ingot"), ("diamond", "diamond") };
            foreach (var (mat, metal) in metals)
            {
                var tier = MinerPickaxe.Tiers.Find(x => x.kind == MinerPickaxe.Kind.Disc && x.material == mat);
                if (tier == null) continue;
                // A 3 by 3 ring: metal on the four edge middles, corners and centre empty.
                yield return new MCRecipe
                {
                    id = "hnr_disc_" + mat,
                    shaped = true, w = 3, h = 3,
                    cells = new[] { "", metal, "", metal, "", metal, "", metal, "" },
                    result = tier.mcId, count = 1,
                };
            }
        }

        internal static void Shatter(string tierKey, Vector3 at, Vector3 axis)
        {
            var a = ArtOf(tierKey);
            if (a == null) return;
            // A zero axis falls back to Vector3.right; the spread is Size times 0.7, that is
            // 0.525.
            MinerPickaxe.Shatter(at, (axis.sqrMagnitude > 0f ? axis.normalized : Vector3.right) * Size * 0.7f,
                a.tex, a.mat, 0.065625f, 18);
        }

        // Reports into the claim slot: the item this disc is and the tier its
        // body shows. An unclaimed copy is destroyed.
        internal static bool StickAt(Item item, string tierKey, RaycastHit hit, Vector3 dir)
        {
            // The slot is filled before Instantiate and cleared in finally even if Instantiate
            // throws; ClaimTaken stays readable afterwards.
            var a = ArtOf(tierKey);
            if (a?.stuck == null || item == null) return false;
            ClaimItem = item;
            ClaimTier = tierKey;
            ClaimTaken = false;
            GameObject t;
            // Faces along the flight direction, or into the surface when that direction is near
            // zero.
            try { t = Object.Instantiate(a.stuck, hit.point,
                Quaternion.LookRotation(dir.sqrMagnitude > 1e-6f ? dir : -hit.normal, Vector3.up)); }
            finally { ClaimItem = null; ClaimTier = null; }
            if (!ClaimTaken) { Object.Destroy(t); return false; }
            // Activated and placed only once claimed. If the level root can't be read, the disc
            // stays where it is, unparented.
            t.SetActive(true);
            Transform root = null;
            try { root = WorldLoader.GetCurrentLevelParentRoot(false); } catch { }
            if (root != null) t.transform.SetParent(root, true);
            return ClaimTaken;
        }

        /// <summary>
        /// Reads the projectile's private velocity through the field reference; null or any failure
        /// gives zero.
        /// </summary>
        internal static Vector3 VelocityOf(Projectile p)
        {
            try { return p != null ? Velocity(p) : Vector3.zero; }
            catch { return Vector3.zero; }
        }

        private static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity
            = AccessTools.FieldRefAccess<Projectile, Vector3>("velocity");

        [HarmonyPatch(typeof(HandItem_Shoot), "CreateProjectile")]
        private static class ThrowPatch
        {
            private static void Postfix(HandItem_Shoot __instance, Projectile __result)
            {
                try
                {
                    // Runs after every HandItem_Shoot throw and acts only on disc items.
                    if (__result == null || __instance.item == null || !Is(__instance.item)) return;
                    var flight = __result.gameObject.AddComponent<DiscFlight>();
                    // The flight holds a clone of the item, separate from the one the hand held,
                    // with the hand id or -1.
                    flight.item = __instance.item.GetClone();
                    flight.tierKey = MinerPickaxe.TierOf(__instance.item).key;
                    flight.hand = __instance.hand != null ? __instance.hand.id : -1;
                    // Enchantment damage is applied once, at launch, to this projectile's damage.
                    __result.damage *= Enchants.DamageFactor(flight.item);
                    if (__instance is DiscHand hand) hand.launched = true;
                    if (Enchants.Any(flight.item))
                        EnchantedBody.On(__result.gameObject).Of = flight.item;
                    Play(ThrowSnd, __result.transform.position, 0.5f,
                        PitchOf(flight.tierKey) * Random.Range(1.1f, 1.25f));
                    // A plain swing, not rebar's own hold-throw cry.
                    MinerPickaxe.PlayOneOf(MinerPickaxe.SwordSwing, __result.transform.position, 0.45f, Random.Range(1.3f, 1.45f));
                    // Errors here are logged and the throw itself still goes ahead.
                    MinerSpear.MarkThrown(__instance.item);
                }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[disc] throw: {e.Message}"); }
            }
        }

        // While a disc's hit effect is created, its item is offered to the
        // stuck copy through the claim slot and the rebar's hit sounds are
        // silenced; the Postfix marks a claimed flight and restores the sounds.
        [HarmonyPatch(typeof(Projectile), "CreateHitEffect")]
        private static class HitPatch
        {
            private static void Prefix(Projectile __instance, Projectile.HitEffect effect, out (List<AudioClip>, List<AudioClip>)? __state)
            {
                // Non-disc projectiles get a null state, so the Postfix skips them.
                __state = null;
                var flight = __instance != null ? __instance.GetComponent<DiscFlight>() : null;
                if (flight == null) return;
                ClaimItem = flight.item;
                ClaimTier = flight.tierKey;
                ClaimTaken = false;
                // Both sound lists are saved and cleared so the rebar's hit sounds stay silent for
                // this effect.
                __state = (effect?.hitSounds, __instance.hitSound);
                if (effect != null) effect.hitSounds = null;
                __instance.hitSound = null;
            }

            private static void Postfix(Projectile __instance, Projectile.HitEffect effect,
                (List<AudioClip>, List<AudioClip>)? __state)
            {
                if (__state == null) return;
                var flight = __instance.GetComponent<DiscFlight>();
                // A claimed flight drops its item, so the stuck copy alone holds it.
                if (flight != null && ClaimTaken) { flight.claimed = true; flight.item = null; }
                if (effect != null) effect.hitSounds = __state.Value.Item1;
                __instance.hitSound = __state.Value.Item2;
            }

            /// <summary>
            /// Clears the slot even when CreateHitEffect throws; ClaimTaken is left as it is.
            /// </summary>
            private static void Finalizer() { ClaimItem = null; ClaimTier = null; }
        }

        // A flying disc that hits plain surfaces sticks there; creatures,
        // entities, damageables and tagged hitboxes, props and breakables
        // take the projectile's own hit.
        [HarmonyPatch(typeof(Projectile), "OnCollisionHit")]
        private static class CreaturePatch
        {
            /// <summary>
            /// Returning false skips the game's own hit handling; true lets it run.
            /// </summary>
            private static bool Prefix(Projectile __instance, RaycastHit hit, ObjectTagger tagger,
                bool hasHitThis, bool hasKilled)
            {
                try
                {
                    var flight = __instance != null ? __instance.GetComponent<DiscFlight>() : null;
                    // A flight whose item was already claimed takes the normal hit.
                    if (flight == null || flight.claimed) return true;
                    // With no collider, or once the hit has killed, the disc strikes where it is.
                    if (hit.collider == null || hasKilled)
                    {
                        Play(HitSnd, hit.point, 0.8f, PitchOf(flight.tierKey) * Random.Range(0.95f, 1.1f));
                        flight.Struck(hit);
                        return false;
                    }
                    // Modded creatures always take the projectile's hit.
                    if (hit.collider.GetComponentInParent<Herobrine>() != null
                        || hit.collider.GetComponentInParent<John>() != null
                        || hit.collider.GetComponentInParent<MCMob>() != null
                        || WitherStorm.Of(hit.collider) != null)
                        return true;
                    if (hit.collider.GetComponentInParent<GameEntity>() != null
                        || hit.collider.GetComponentInParent<Damageable>() != null
                        || (tagger != null && (tagger.HasTag("Hitbox") || tagger.HasTag("Entity")
                            || tagger.HasTag("Prop") || tagger.HasTag("Breakable")))
                        || hit.collider.GetComponentInParent<Herobrine>() != null
                        || hit.collider.GetComponentInParent<John>() != null
                        || hit.collider.GetComponentInParent<MCMob>() != null
                        || WitherStorm.Of(hit.collider) != null)
                        return true;
                    // Anything left is a plain surface: the disc plays its hit sound and strikes
                    // there.
                    Play(HitSnd, hit.point, 0.8f, PitchOf(flight.tierKey) * Random.Range(0.95f, 1.1f));
                    flight.Struck(hit);
                    return false;
                }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[disc] creature: {e.Message}"); return true; }
            }
        }

        // A stuck disc plays its own stick sound in place of the one the
        // stuck prefab carries.
        [HarmonyPatch(typeof(UT_PlaySoundOnStart), "Start")]
        private static class StuckSound
        {
            private static bool Prefix(UT_PlaySoundOnStart __instance)
            {
                // Only objects tagged DiscStuck are intercepted; every other sound-on-start plays
                // as usual.
                var tag = __instance != null ? __instance.GetComponent<DiscStuck>() : null;
                if (tag == null) return true;
                Play(StickSnd, __instance.transform.position, 0.55f,
                    PitchOf(tag.tierKey) * Random.Range(1.25f, 1.4f));
                MinerPickaxe.PlayOneOf(MinerPickaxe.SpearImpact, __instance.transform.position, 0.3f, Random.Range(1.9f, 2f));
                // The stuck prefab's own sound is skipped; a high-pitched spear impact sits under
                // the stick sound.
                return false;
            }
        }
    }

    // Spins the disc's body while it flies.
    public class DiscSpin : MonoBehaviour
    {
        /// <summary>
        /// At 1500 degrees a second a disc turns about four times a second.
        /// </summary>
        public float rate = 1500f; // degrees a second
        Transform body;
        Quaternion rest;
        float angle;

        void Start()
        {
            body = transform.Find("DiscVoxels");
            if (body != null) rest = body.localRotation;
            // A random starting angle keeps discs thrown together from spinning in step.
            angle = Random.value * 360f;
        }

        void LateUpdate()
        {
            if (body == null) return;
            angle += rate * Time.deltaTime;
            // The spin turns about the body's own Z after its rest pose, and the fixed 9-degree
            // tilt sits outside both in the parent frame. LateUpdate applies it after the frame's
            // other updates.
            body.localRotation = Quaternion.Euler(0f, 0f, 9f) * rest * Quaternion.Euler(0f, 0f, angle);
        }
    }
}
