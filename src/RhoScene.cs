using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved
{
    /// <summary>
    /// The power, stolen from the Rebels. Isolation's rho, Spite's wither, fused.
    /// The player is put to the choice, read a sentence at a time.
    /// Accept: he is DEVOURED, with the altar's own trade sound and flash.
    ///
    /// The altar is borrowed from the game (the M4_Abyss_Transit_03 level), the trade
    /// sound and burst from its own rig, the rest from shipped assets.
    /// </summary>
    internal static class RhoScene
    {
        /// <summary>freezes him where he stands, so he cannot drift while the choice is on screen.</summary>
        internal static bool Frozen;
        private static bool running;

        // The opener and its answers.
        internal const string Ask = "WILL YOU TRADE?";
        internal const string Take = "TAKE IT.";
        internal const string Refused = "VERY WELL.";
        /// <summary>how long the lines are read before the choice appears.</summary>
        internal const float PinAfter = 5f;

        // Set while the choice is open; the game's pause is held off meanwhile.
        internal static bool Choosing;

        // Assets from the level's rho altar.
        private static GameObject successFx;   // the trade burst
        private static GameObject takeFx;      // the dust and snap of taking the item, played first
        private static AudioClip accept;       // his trade sound, the single clip
        private static AudioClip breathA;
        private static AudioClip breathB;
        private static AudioClip toneLoop;          // the rho tone loop, found by name
        private static AudioClip timeStop;          // the clock hold, found by name
        private static AudioClip timeResume;
        /// <summary>the wither's summon, loaded from the mod folder.</summary>
        private static AudioClip witherSpawn;
        private static List<AudioClip> accepts;
        private static UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject> altarOp;
        private static bool loading;

        internal static void Preload()
        {
            // Guards against a second load while one is in flight and against reloading once the
            // burst template exists; with no plugin instance there is nothing to run the coroutine
            // on.
            if (loading || successFx != null || Plugin.Instance == null) return;
            loading = true;
            Plugin.Instance.StartCoroutine(Load());
        }

        private static AudioClip Clip(string name)
        {
            foreach (AudioClip c in Resources.FindObjectsOfTypeAll<AudioClip>())
                if (c != null && c.name == name) return c;
            return null;
        }

        private static IEnumerator Load()
        {
            // the altar lives in this level, loaded through the game's databases
            List<CL_AssetManager.WKDatabaseHolder> databases = GameCompat.Databases;
            if (databases != null)
            foreach (CL_AssetManager.WKDatabaseHolder db in databases)
            {
                // Once successFx is found, the remaining databases are skipped; a database without
                // levelAssets is passed over rather than failing the search.
                if (db?.database?.levelAssets == null || successFx != null) continue;
                // levelAssets is the live (Addressables) path.
                foreach (M_Level.LevelAssetHolder lh in db.database.levelAssets)
                {
                    if (lh == null || lh.id != "M4_Abyss_Transit_03") continue;
                    GameObject prefab = lh.level != null ? lh.level.gameObject : null;
                    // A level held directly is used as is; only when it is absent and the
                    // Addressables key is valid is the asset loaded asynchronously.
                    if (prefab == null && lh.levelAssetReference != null && lh.levelAssetReference.RuntimeKeyIsValid())
                    {
                        altarOp = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(lh.levelAssetReference.RuntimeKey);
                        // The handle is kept in a static field and never released here, so the
                        // loaded level asset stays in memory after the templates are copied from
                        // it.
                        yield return altarOp;
                        if (altarOp.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                            prefab = altarOp.Result;
                    }
                    ENV_RhoAltar road = prefab != null ? prefab.GetComponentInChildren<ENV_RhoAltar>(true) : null;
                    // If the level has no altar component, the search stops at this level without
                    // trying any other database entry.
                    if (road == null) break;
                    // trade sound: its own list, kept whole for the per-cast order
                    accept = road.acceptSound;
                    if (road.acceptSounds != null)
                        accepts = road.acceptSounds.FindAll(c => c != null);
                    // the altar's receive and deny sounds
                    breathA = road.recieveSound;
                    breathB = road.denySound;
                    // the take: Rho's own reaching puff (the 'use item' burst and snap),
                    // kept as a template of its own beside the trade burst.
                    Transform tk = road.transform.Find("Rho_TakeItemEffect");
                    if (tk != null)
                    {
                        // The child is copied rather than referenced so that the template outlives
                        // the level asset; it is kept inactive and survives scene loads until
                        // Devour clones it.
                        takeFx = Object.Instantiate(tk.gameObject);
                        takeFx.name = "Rho Take Item (template)";
                        takeFx.SetActive(false);
                        Object.DontDestroyOnLoad(takeFx);
                    }
                    Transform ef = road.transform.Find("Rho_TradeSuccessEvent");
                    // Without the trade burst nothing further is taken, but the take puff and
                    // sounds already set are kept.
                    if (ef == null) break;
                    successFx = Object.Instantiate(ef.gameObject);
                    successFx.name = "Rho Trade Burst (template)";
                    successFx.SetActive(false);
                    Object.DontDestroyOnLoad(successFx);
                    break;
                }
            }
            // the game's own loaded clips, found by name
            toneLoop = Clip("env_rho_tone_loop");
            timeStop = Clip("item_artifact_timepiece_toggle");
            timeResume = Clip("item_artifact_timepiece_toggle_off1");
            // the wither's summon: a file dropped into the mod folder
            string wf = Path.Combine(EndDimension.Dir, "wither_spawn.ogg");
            if (File.Exists(wf))
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file://" + wf, AudioType.OGGVORBIS))
                {
                    yield return req.SendWebRequest();
                    // Only a successful read sets witherSpawn; a missing file or failed request
                    // leaves it null, and callers must allow for that.
                    if (req.result == UnityWebRequest.Result.Success) witherSpawn = HnrClip.Named(req);
                }
            // Cleared only after every yield, so a Preload call during the load cannot start a
            // second one.
            loading = false;
            Plugin.Log.LogInfo($"[rho] ready: burst {successFx != null}, accept {accept?.name}, breaths {breathA?.name}/{breathB?.name}, tone {toneLoop?.name}, time {timeStop?.name}/{timeResume?.name}, wither {witherSpawn != null}");
        }

        /// <summary>Starts the scene once: preloads the altar and spawns the scene's runner.</summary>
        internal static void Begin()
        {
            if (running || Plugin.Instance == null) return;
            running = true;
            // Begin is the only caller shown; if this call were dropped, the altar assets would
            // stay null for the whole scene.
            Preload();   // without this, nothing else ever asks for the altar and it stays gone
            GameObject go = new GameObject("RhoScene");
            go.AddComponent<RhoSceneRunner>();
        }

        internal static void End()
        {
            // Clears every flag so that Begin can start a fresh scene and neither the freeze nor
            // the pause block is left on.
            running = false;
            Frozen = false;
            Choosing = false;
        }

        internal static GameObject SuccessFx => successFx;

        /// <summary>his devouring: the take puff and the trade burst at him, and the game's own
        /// trade sound.</summary>
        internal static void Devour(Vector3 at)
        {
            // The take puff is listed first so that it is cloned before the burst; either template
            // may be missing and is then skipped.
            foreach (GameObject fx in new[] { takeFx, successFx })
                if (fx != null)
                {
                    GameObject go = Object.Instantiate(fx, at, Quaternion.identity);
                    go.SetActive(true);
                    foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                        ps.Play();
                    // Each clone removes itself after 8 seconds, so repeated devours do not leave
                    // objects behind.
                    Object.Destroy(go, 8f);
                }
            // The single acceptSound is played here, not the random pick from Accept.
            if (accept != null) AudioSource.PlayClipAtPoint(accept, at, 1f);
            Plugin.Log.LogInfo("[rho] Herobrine devoured");
        }

        /// <summary>The trade burst at the given point, scaled by size.</summary>
        internal static void Burst(Vector3 at, float size = 1f)
        {
            if (successFx == null) return;
            GameObject go = Object.Instantiate(successFx, at, Quaternion.identity);
            go.transform.localScale = Vector3.one * size;
            go.SetActive(true);
            // every system scales with the clone and is started by hand
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                // Hierarchy scaling makes each particle system follow the clone's localScale; with
                // the default Local mode a size of 2 would not enlarge the effect.
                m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                ps.Play();
            }
            Object.Destroy(go, 6f);
        }

        /// <summary>
        /// One clip is chosen at random from the altar's list on each read; if the list is empty or
        /// never loaded, the single clip is used instead, and the result may still be null.
        /// </summary>
        internal static AudioClip Accept => accepts != null && accepts.Count > 0 ? accepts[Random.Range(0, accepts.Count)] : accept;
        internal static AudioClip BreathA => breathA;
        internal static AudioClip BreathB => breathB;
        internal static AudioClip ToneLoop => toneLoop;
        internal static AudioClip TimeStop => timeStop;
        internal static AudioClip TimeResume => timeResume;
        internal static AudioClip WitherSpawn => witherSpawn;

        internal static readonly string[] Lines = {
            "STILL.",
            "A THIEF DRINKS IN MY HOUSE.",
            "WHAT HE TAKES WAS NEVER HIS.",
            "YOU CANNOT END HIM. NOT AS YOU ARE.",
            "I HAVE AN EDGE THAT CAN.",
            "EVERYTHING IS A TRADE.",
            "MY EDGE, FOR YOUR PART: HIS END."
        };

        internal static readonly string[] Choices = { "ACCEPT", "REFUSE" };

        /// <summary>The game's pause is skipped while the choice is open.</summary>
        [HarmonyPatch(typeof(CL_GameManager), "Pause")]
        private static class NoPause
        {
            /// <summary>
            /// Returning false from a Harmony prefix skips CL_GameManager.Pause entirely, so the
            /// game cannot pause while Choosing is set; End clears it, so a scene that never
            /// reaches End leaves pausing disabled.
            /// </summary>
            private static bool Prefix() => !Choosing;
        }
    }
}
