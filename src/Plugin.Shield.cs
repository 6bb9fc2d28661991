/*
 * Adds a shield item that cancels player damage coming from in front of the player while its hand
 * is blocking. Register builds the item's body mesh and a hand cloned from the hammer's, then
 * loads block sounds in a coroutine. A Harmony prefix on ENT_Player.Damage works out where each
 * hurt came from and checks it against the camera's flattened forward direction. If the hurt is in
 * front, the prefix passes it to the shield, a sword guard or guarding fists. The source comes
 * from the damage info, from the last explosion recorded by a second patch, or from a stack of
 * attacker positions that a third patch pushes and pops around creature attack methods; a fourth
 * patch scales encumberance while a shield of the player is raised.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using static CL_AssetManager;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    // The shield: an item with a hand of its own. Raised, it catches what strikes the
    // player from in front.
    internal static class MCShield
    {
        internal const string Id = "shield";
        internal const float RaiseTicks = 0.25f;
        internal const float DisableSeconds = 5f;
        internal const float RaisedWalk = 0.45f;     // encumberance once up

        internal static Texture2D Tex;
        internal static Mesh Mesh, PlateMesh, HandleMesh;
        /// <summary>
        /// Filled in Register with every loaded sprite whose name starts with HND_; when two share
        /// a name, the first one met is kept.
        /// </summary>
        internal static readonly Dictionary<string, Sprite> HandSprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Starts empty and is replaced in one step when LoadSounds finishes, so anything reading
        /// it before then sees no clips.
        /// </summary>
        internal static AudioClip[] Block = new AudioClip[0];
        /// <summary>
        /// Passed to whichever guard takes a blow; this file only reads it.
        /// </summary>
        internal static bool StrongBlow;
        /// <summary>
        /// Blocking and AnyRaised match each hand to its player through this list; destroyed
        /// entries are pruned only by Blocking.
        /// </summary>
        internal static readonly List<ShieldHand> Hands = new List<ShieldHand>();
        /// <summary>
        /// Frame number of the last blocked hit, -1 before any.
        /// </summary>
        internal static int BlockedFrame = -1;
        /// <summary>
        /// Starting ten seconds in the past keeps the 0.2 second explosion window in BlockPatch
        /// closed until a burst has gone off.
        /// </summary>
        private static float lastBurstAt = -10f;
        private static Vector3 lastBurst;
        // hurts that come from no direction: the shield lets them through
        private static readonly HashSet<string> Undirected = new HashSet<string>
        {
            "falling", "heat", "steam", "fire", "burn", "burning", "poison", "drowned", "drowning",
            "cold", "starve", "hunger", "void", "lehbag", "hnr_wither",
        };

        /// <summary>
        /// shield.png and block1.ogg to block5.ogg are read from this folder.
        /// </summary>
        internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", Id);

        internal static void Register(List<WKDatabaseHolder> holders, Transform container)
        {
            Item_Object item = MCItems.PrefabOf(Id);
            Tex = MinerPickaxe.Load(Path.Combine(Dir, "shield.png"));
            // Both the prefab and its texture must load before anything is built or changed.
            if (item == null || Tex == null)
            {
                Plugin.Log.LogWarning("[shield] the item or its art is missing; skipped");
                return;
            }
            // The combined, turned mesh feeds the item's body; the separate plate and handle
            // meshes are built unturned and only stored here.
            Mesh = BuildMesh();
            PlateMesh = BoxMesh(new Vector3(-6f, -11f, 0f), new Vector3(12f, 22f, 1f), 0, 0, "mc_shield_plate");
            HandleMesh = BoxMesh(new Vector3(-1f, -3f, -6f), new Vector3(2f, 6f, 6f), 26, 0, "mc_shield_handle");
            foreach (Sprite found in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (found != null && found.name.StartsWith("HND_") && !HandSprites.ContainsKey(found.name))
                    HandSprites[found.name] = found;
            }
            // a body left from an earlier registration is replaced
            var stale = new List<GameObject>();
            // Children are gathered first and destroyed afterwards, since destroying them while
            // enumerating the transform would change the set being walked.
            foreach (Transform child in item.transform)
            {
                if (child.name == "MCBody") stale.Add(child.gameObject);
            }
            foreach (GameObject old in stale) UnityEngine.Object.DestroyImmediate(old);
            var body = new GameObject("MCBody");
            body.AddComponent<MeshFilter>().sharedMesh = Mesh;
            body.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(Tex, false);
            // Parenting without keeping world position means the scale set next is relative to the
            // item.
            body.transform.SetParent(item.transform, false);
            body.transform.localScale = Vector3.one * 0.026136363f;
            body.layer = item.gameObject.layer;
            // the hand is built on a copy of the hammer's
            GameObject hammer = MinerPickaxe.FindItem(holders, "Item_Hammer");
            // A missing hammer, Item_Object, item data or hand asset each gives null and falls to
            // the warning below.
            HandItem hammerHand = hammer != null ? hammer.GetComponent<Item_Object>()?.itemData?.handItemAsset : null;
            if (hammerHand != null)
            {
                // The copy lives under container, so the hammer's own hand asset is left
                // untouched.
                GameObject handObject = UnityEngine.Object.Instantiate(hammerHand.gameObject, container);
                handObject.name = "Item_Hands_MC_Shield";
                // Stripping every HandItem and Animator from the copy leaves only its sprite
                // hierarchy, whose palm and finger renderers are handed to the ShieldHand added
                // below.
                foreach (HandItem oldHand in handObject.GetComponents<HandItem>())
                    UnityEngine.Object.DestroyImmediate(oldHand);
                foreach (Animator animator in handObject.GetComponentsInChildren<Animator>(true))
                    UnityEngine.Object.DestroyImmediate(animator);
                Transform spriteRoot = handObject.transform.Find("Sprite");
                Transform palm = spriteRoot != null ? spriteRoot.Find("Hand") : null;
                Transform fingers = palm != null ? palm.Find("Fingers") : null;
                // If Sprite, Hand or Fingers is missing, Register returns here with the copy made
                // and the body attached, but no hand assigned, no sounds loading and no registered
                // log.
                if (spriteRoot == null || palm == null || fingers == null)
                {
                    Plugin.Log.LogWarning("[shield] the hammer's hand is not as expected; no shield hand");
                    return;
                }
                spriteRoot.GetComponent<SpriteRenderer>().enabled = false;
                Transform charge = spriteRoot.Find("ChargeSprite");
                if (charge != null) charge.gameObject.SetActive(false);
                Transform flare = handObject.transform.Find("FX_Flare");
                if (flare != null) flare.gameObject.SetActive(false);
                ShieldHand hand = handObject.AddComponent<ShieldHand>();
                hand.root = spriteRoot;
                hand.palm = palm.GetComponent<SpriteRenderer>();
                hand.fingers = fingers.GetComponent<SpriteRenderer>();
                hand.canUseWhileHanging = true;
                hand.useSprintViewSway = true;
                // The lists, flag and events get empty values rather than staying at the new
                // component's defaults.
                hand.useStats = new List<string>();
                hand.interactionModules = new List<Item_InteractionModule>();
                hand.itemCosmetics = new List<Cosmetic_Item>();
                hand.simpleUseModules = new List<SimpleModule>();
                hand.firstGrabFlag = "";
                hand.firstGrabEvent = new UnityEvent();
                hand.itemUseEvent = new UnityEvent();
                item.itemData.handItemAsset = hand;
            }
            else
            {
                Plugin.Log.LogWarning("[shield] no hammer hand to build on");
            }
            // Sounds load asynchronously; with no plugin instance they never load and Block stays
            // empty.
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(LoadSounds());
            Plugin.Log.LogInfo("[shield] registered");
        }

        /// <summary>
        /// Builds one box like BuildMesh but without its turn; Register passes the same corners,
        /// sizes and offsets as BuildMesh's plate and handle.
        /// </summary>
        private static Mesh BoxMesh(Vector3 min, Vector3 size, int u, int v0, string name)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            Herobrine.Box(vertices, uvs, triangles, min, size, u, v0, 64f, 64f);
            var mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // the plate and the handle together, turned to face away from the holder
        private static Mesh BuildMesh()
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            Herobrine.Box(vertices, uvs, triangles, new Vector3(-6f, -11f, 0f), new Vector3(12f, 22f, 1f), 0, 0, 64f, 64f);
            Herobrine.Box(vertices, uvs, triangles, new Vector3(-1f, -3f, -6f), new Vector3(2f, 6f, 6f), 26, 0, 64f, 64f);
            // Negating x and z turns the mesh half a turn about the vertical axis; flipping two
            // axes is a rotation, not a mirror, so triangle winding and recalculated normals stay
            // correct.
            for (int i = 0; i < vertices.Count; i++)
                vertices[i] = new Vector3(-vertices[i].x, vertices[i].y, -vertices[i].z);
            var mesh = new Mesh { name = "mc_shield" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // block1 to block5, those that are present
        private static IEnumerator LoadSounds()
        {
            var clips = new List<AudioClip>();
            // Each file is optional: a missing number is skipped and a failed request adds
            // nothing, so Block ends with none to five clips in file number order.
            for (int i = 1; i <= 5; i++)
            {
                string path = Path.Combine(Dir, string.Format("block{0}.ogg", i));
                if (File.Exists(path))
                {
                    using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                    {
                        // The coroutine waits for each file before asking for the next.
                        yield return request.SendWebRequest();
                        if (request.result == UnityWebRequest.Result.Success)
                            clips.Add(HnrClip.Named(request));
                    }
                }
            }
            Block = clips.ToArray();
        }

        // the player's shield hand that is blocking now; destroyed hands are dropped
        internal static ShieldHand Blocking(ENT_Player pl)
        {
            // Walking backwards lets RemoveAt drop a destroyed hand without skipping the next
            // entry; the player's blocking hand nearest the end of the list is returned.
            for (int i = Hands.Count - 1; i >= 0; i--)
            {
                ShieldHand hand = Hands[i];
                if (hand == null) Hands.RemoveAt(i);
                else if (hand.Blocking && hand.hand != null && hand.hand.GetPlayer() == pl) return hand;
            }
            return null;
        }

        /// <summary>
        /// Unlike Blocking, this only skips destroyed hands and never removes them.
        /// </summary>
        internal static bool AnyRaised(ENT_Player pl)
        {
            foreach (ShieldHand hand in Hands)
            {
                if (hand != null && hand.Raised && hand.hand != null && hand.hand.GetPlayer() == pl)
                    return true;
            }
            return false;
        }

        // the teeth carry no source: the nearest active one stands in
        private static Vector3? NearestTeeth(ENT_Player pl)
        {
            // Squared distances rank the same as true distances without square roots; inactive or
            // disabled teeth are ignored, and with none found the hurt has no origin.
            Vector3 at = pl.transform.position;
            DEN_Teeth nearest = null;
            float best = float.MaxValue;
            foreach (DEN_Teeth teeth in UnityEngine.Object.FindObjectsOfType<DEN_Teeth>())
            {
                if (teeth == null || !teeth.isActiveAndEnabled) continue;
                float distance = (teeth.transform.position - at).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    nearest = teeth;
                }
            }
            if (nearest == null) return null;
            return nearest.transform.position;
        }

        // UT_Explosion is not a GameEntity, so its position is kept for a moment after it
        [HarmonyPatch(typeof(UT_Explosion), "Explode")]
        private static class BurstPatch
        {
            /// <summary>
            /// As a prefix it records position and time before Explode runs, so any damage dealt
            /// inside Explode already sees them.
            /// </summary>
            private static void Prefix(UT_Explosion __instance)
            {
                lastBurst = __instance.transform.position;
                lastBurstAt = Time.time;
            }
        }

        // A raised shield, a drawn sword or the guarding fists take what comes from the front.
        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        private static class BlockPatch
        {
            private static bool Prefix(ENT_Player __instance, Damageable.DamageInfo info, ref bool __result)
            {
                // Any exception inside is logged and the original Damage runs, so a failure here
                // lets the hit through.
                try
                {
                    // Only the live local player is guarded; any other entity, or a null info,
                    // goes straight to the original Damage.
                    if (info == null || __instance != ENT_Player.playerObject || __instance.dead)
                        return true;
                    ShieldHand hand = Blocking(__instance);
                    // Priority is shield, then sword, then fists: the sword is not looked up at
                    // all while a shield is blocking.
                    SwordGuard sword = hand == null ? SwordGuard.Active(__instance) : null;
                    // the fists guard only when neither a shield nor a sword does
                    bool pillar = hand == null && sword == null && EndPillarFists.Guarding(__instance);
                    if (hand == null && sword == null && !pillar) return true;
                    // A null type counts as empty; this lowercase form is what Undirected and the
                    // later type checks compare against.
                    string type = (info.type ?? "").ToLowerInvariant();
                    if (Undirected.Contains(type)) return true;
                    // the place the hurt came from: the creature's own position, where
                    // it announces one, the hit's position, a burst just gone off, or
                    // the place the creature's own hurt code was running at
                    Vector3? origin = null;
                    // The first source that applies wins: a position of exactly zero counts as
                    // unset; an explosion counts only while BurstPatch's burst is under 0.2
                    // seconds old (a burst at 12.00 covers hurts until just before 12.20); teeth
                    // use NearestTeeth; otherwise the innermost attacker pushed by OriginPatch is
                    // used.
                    if (info.sourceEntity != null) origin = info.sourceEntity.transform.position;
                    else if (info.position != Vector3.zero) origin = info.position;
                    else if ((type.Contains("explo") || info.HasTag("explosion"))
                        && Time.time - lastBurstAt < 0.2f) origin = lastBurst;
                    else if (type == "teeth") origin = NearestTeeth(__instance);
                    else if (origins.Count > 0) origin = origins[origins.Count - 1];
                    // Without a place or a camera the facing test cannot run, so the hurt lands in
                    // full.
                    if (origin == null || __instance.cam == null)
                    {
                        // not blocked; names the calls it came through
                        System.Diagnostics.StackTrace unplaced = new System.Diagnostics.StackTrace(2, false);
                        // The trace skips two frames, then lists, innermost first, up to four
                        // frames whose declaring type's full name does not start with HarmonyLib.
                        List<string> trail = new List<string>();
                        for (int i = 0; i < unplaced.FrameCount && trail.Count < 4; i++)
                        {
                            System.Reflection.MethodBase from = unplaced.GetFrame(i)?.GetMethod();
                            if (from != null && from.DeclaringType != null
                                && !from.DeclaringType.FullName.StartsWith(nameof(HarmonyLib)))
                                trail.Add(from.DeclaringType.Name + "." + from.Name);
                        }
                        Plugin.Log.LogInfo("[shield] not blocked (no source): " + type + " "
                            + info.amount.ToString("0.##") + " from " + string.Join(" < ", trail));
                        return true;
                    }
                    // Both vectors are flattened to the horizontal plane, so height never decides
                    // a block.
                    Vector3 toSource = origin.Value - __instance.transform.position;
                    Vector3 facing = __instance.cam.transform.forward;
                    toSource.y = 0f; facing.y = 0f;
                    // Only the front half-plane is covered: a dot product above zero means the
                    // source is less than 90 degrees from the flat forward. A source within 0.01
                    // units horizontally, such as straight overhead, is never blocked.
                    if (toSource.sqrMagnitude < 0.0001f
                        || Vector3.Dot(toSource.normalized, facing.normalized) <= 0f) return true;
                    // Scales the hurt to a 20 point bar: 25 damage against 100 max health gives 5;
                    // max health below 1 is treated as 1, so 3 damage then gives 60.
                    float part = info.amount * 20f / Mathf.Max(1f, __instance.maxHealth);
                    // Only the fists also treat a herobrine hurt as a strong blow.
                    if (hand != null) hand.Blocked(part, StrongBlow);
                    else if (pillar) EndPillarFists.Blocked(__instance, part, StrongBlow || type == "herobrine");
                    else SwordGuard.Block(__instance, part, StrongBlow);
                    BlockedFrame = Time.frameCount;
                    Plugin.Log.LogInfo("[shield] blocked " + type + " (" + part.ToString("0.#") + ")"
                        + (StrongBlow ? ", knocked aside" : ""));
                    // Returning false skips the original Damage, which then reports false to its
                    // caller.
                    __result = false;
                    return false;
                }
                catch (System.Exception e) { Plugin.Log.LogWarning("[shield] block: " + e.Message); return true; }
            }
        }

        // The creatures that actually reach the player run their own hurt code, which
        // calls Damage itself. Their position is kept down the calls for ENT_Player.Damage
        // to read. Stacked, one per running attack.
        private static readonly List<Vector3> origins = new List<Vector3>();

        /// <summary>
        /// Harmony patches each method that TargetMethods yields instead of one fixed target.
        /// </summary>
        [HarmonyPatch]
        private static class OriginPatch
        {
            private static readonly (string, string)[] Hurting =
            {
                ("DEN_BasicFlier", "OnCollisionEnter"),
                ("DEN_Bloodbug", "OnCollisionEnter"),
                ("DEN_Drone", "OnCollisionEnter"),
                ("DEN_Face", "TargetCollisionCheck"),
                ("DEN_Gasbag", "ExplodeScan"),
                ("DEN_Hunter", "TargetCollisionCheck"),
                ("DEN_Phage", "OnAttackHit"),
                ("DEN_Pseudopod", "Update"),
                ("UT_DamageTrigger", "Damage"),
                ("UT_DamagePlayer", "DamagePlayer"),
            };

            /// <summary>
            /// Types or methods absent from the loaded game are warned about and skipped;
            /// DeclaredMethod finds only methods declared on that type itself, not inherited ones.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                int found = 0;
                foreach ((string type, string method) in Hurting)
                {
                    var t = AccessTools.TypeByName(type);
                    var m = t != null ? AccessTools.DeclaredMethod(t, method) : null;
                    if (m == null) { Plugin.Log.LogWarning("[shield] no " + type + "." + method + " to read hurts from"); }
                    else { found++; yield return m; }
                }
                Plugin.Log.LogInfo("[shield] reading the place of " + found + " kind(s) of creature hurt");
            }
            /// <summary>
            /// __state records whether this call pushed a position, so Finalizer pops only its own
            /// entry.
            /// </summary>
            private static void Prefix(object __instance, out bool __state)
            {
                __state = false;
                var holder = __instance as Component;
                if (holder == null) return;
                if (__instance is UT_DamageTrigger || __instance is UT_DamagePlayer)
                {
                    // a trigger on the player himself, or on a host already gone, gives no place
                    var host = holder.GetComponentInParent<GameEntity>();
                    // ReferenceEquals tests for a truly absent reference, while Unity's == also
                    // treats a destroyed object as null; together they return for a host that
                    // exists but is destroyed, or is the player.
                    if (!object.ReferenceEquals(host, null) && (host == null || host is ENT_Player)) return;
                }
                // nor does one with no host at all
                if (__instance is UT_DamageTrigger || __instance is UT_DamagePlayer)
                {
                    if (holder.GetComponentInParent<GameEntity>() == null) return;
                }
                // The attacker's own position is pushed, and BlockPatch reads the last entry while
                // this attack runs.
                origins.Add(holder.transform.position);
                __state = true;
            }
            /// <summary>
            /// A finalizer runs whether the patched method returns or throws, so the stack stays
            /// balanced even when an attack fails midway.
            /// </summary>
            private static void Finalizer(bool __state)
            {
                if (__state && origins.Count > 0) origins.RemoveAt(origins.Count - 1);
            }
        }

        // a raised shield slows the walk
        [HarmonyPatch(typeof(Inventory), "GetEncumberance")]
        private static class SlowPatch
        {
            private static void Postfix(ref float __result)
            {
                // The count check skips AnyRaised's loop when no hand exists; with a shield
                // raised, an encumberance of 1 becomes 0.45.
                if (Hands.Count > 0 && AnyRaised(ENT_Player.playerObject)) __result *= RaisedWalk;
            }
        }
    }
}
