/*
 * Builds a template of a stone sword stuck in a surface from a copy of the rebar projectile's hit
 * effect, and loads idle, hurt and death clips. Register must run first, since LookOver, PinAt and
 * the console command do nothing while Template is null. When a level loads, LookOver checks it
 * against spot.json. During a run, while the character is locked and none is pinned yet, a
 * matching level gets a RunChance roll. A winning roll pins a sword with a PinnedBones anchor at
 * the spot's level-local point and wall normal. The hnr-wbones command pins the same way in any
 * loaded matching level, without the roll or the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UI;
using UnityEngine;
using UnityEngine.Networking;

namespace HerobrineNotRemoved {
    internal static class WBones {
        /// <summary>
        /// Serves both as the character id for Locked and as the asset folder name.
        /// </summary>
        internal const string Id = "wbones";
        internal const float Chance = 0.001f;

        internal static UnityEngine.GameObject Template;
        /// <summary>
        /// Empty arrays until the clip coroutines assign them, so readers see zero clips rather
        /// than null.
        /// </summary>
        internal static UnityEngine.AudioClip[] Idle = new UnityEngine.AudioClip[0];
        internal static UnityEngine.AudioClip[] Hurt = new UnityEngine.AudioClip[0];
        internal static UnityEngine.AudioClip[] Death = new UnityEngine.AudioClip[0];
        internal const float SwordLength = 1.8f;
        /// <summary>
        /// Distance the voxel model is shifted along the sword's local −z after centering.
        /// </summary>
        internal const float Embed = 0.45f;
        /// <summary>
        /// Chance per qualifying level load that the sword is pinned.
        /// </summary>
        internal const float RunChance = 0.05f;

        internal static string Dir {
            get { return Path.Combine(Plugin.AssetDir, "miner", Id); }
        }

        internal static bool Locked {
            // False when no character with this id exists.
            get { HNRCharacters.Character c = HNRCharacters.All.Find(x => x.id == Id); return c != null && !HNRCharacters.Unlocked(c); }
        }

        internal static void Register(List<CL_AssetManager.WKDatabaseHolder> holders, Transform container) {
            GameObject rebar = MinerPickaxe.FindItem(holders, "Item_Rebar");
            var shoot = rebar != null ? rebar.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Shoot : null;
            Projectile proj = shoot != null && shoot.projectile != null ? shoot.projectile.GetComponent<Projectile>() : null;
            Texture2D steel = MinerPickaxe.TierByMcId("stone_sword")?.tex;
            // Without the rebar hit effect or the stone_sword texture, Template stays null and
            // pinning stays off.
            if (proj == null || proj.hitEffect == null || steel == null) {
                Plugin.Log.LogWarning("[wbones] no sword in a door: rebar " + (proj != null) + ", stone sword " + (steel != null));
                return;
            }
            // a copy of the rebar's hit-effect object, its tracking and sound scripts off, the
            // rebar's own model hidden, the sword's voxels in its place, with a collider
            GameObject sword = UnityEngine.Object.Instantiate(proj.hitEffect, container);
            sword.name = "WBones_Sword";
            // DestroyImmediate strips these from the template right away, so later copies made
            // from it never carry them.
            foreach (UT_TrackObject track in sword.GetComponentsInChildren<UT_TrackObject>(true)) UnityEngine.Object.DestroyImmediate(track);
            foreach (UT_PlaySoundOnStart sound in sword.GetComponentsInChildren<UT_PlaySoundOnStart>(true)) UnityEngine.Object.DestroyImmediate(sound);
            Transform bones = sword.transform.Find("Item_Rebar_Handhold");
            if (bones != null) {
                // The rebar model is hidden, not removed.
                foreach (Renderer r in bones.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            }
            GameObject model = new GameObject("SwordVoxels") { layer = sword.layer };
            model.transform.SetParent(sword.transform, false);
            Mesh stone = MinerPickaxe.BuildVoxelMesh(steel, 0);
            model.AddComponent<MeshFilter>().sharedMesh = stone;
            model.AddComponent<MeshRenderer>().sharedMaterial = MCItems.TexturedMat(steel, false);
            // The model's own blade axis is (-1,1,0), swung onto the forward axis, scaled to
            // SwordLength and slid back by Embed.
            Vector3 along = new Vector3(-1f, 1f, 0f).normalized;
            Quaternion swing = Quaternion.FromToRotation(along, Vector3.forward);
            // Vertices are projected onto the blade axis to find its extent; a span of 1 gives
            // scale 1.8, and the 0.01 floor keeps the division finite.
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (Vector3 v in stone.vertices) {
                float p = Vector3.Dot(v, along);
                lo = Mathf.Min(lo, p); hi = Mathf.Max(hi, p);
            }
            float scale = SwordLength / Mathf.Max(hi - lo, 0.01f);
            model.transform.localRotation = swing;
            model.transform.localScale = Vector3.one * scale;
            // Moves the blade's midpoint onto the origin after rotation and scaling, then shifts
            // it back by Embed.
            model.transform.localPosition = -(swing * (along * ((lo + hi) / 2f))) * scale + new Vector3(0f, 0f, -Embed);
            BoxCollider col = sword.GetComponent<BoxCollider>();
            if (col == null) col = sword.AddComponent<BoxCollider>();
            // The collider box gets a fixed center and size whether it came with the copy or was
            // just added.
            col.center = new Vector3(0f, 0f, -0.97199994f);
            col.size = new Vector3(0.28f, 0.28f, 0.7559999f);
            // PinnedSword's bones field is set per copy in PinAt.
            sword.AddComponent<PinnedSword>();
            Template = sword;
            if (Plugin.Instance != null) {
                // The counts are 3 idle, 4 hurt and 2 death clips. Each callback replaces its
                // array when loading ends, and without Plugin.Instance the arrays stay empty.
                Plugin.Instance.StartCoroutine(Drowned.Clips(Dir, "idle", 3, c => Idle = c));
                Plugin.Instance.StartCoroutine(Drowned.Clips(Dir, "hurt", 4, c => Hurt = c));
                Plugin.Instance.StartCoroutine(Drowned.Clips(Dir, "death", 2, c => Death = c));
            }
            Plugin.Log.LogInfo("[wbones] the sword in a door, ready");
            SwordGuard.Preload();
        }

        /// <summary>
        /// JsonUtility needs the class marked Serializable and its fields public; point and normal
        /// are in level-local space, and turn is passed on to PinnedBones.Build.
        /// </summary>
        [Serializable]
        private class Spot {
            public string level = "Campaign_Interlude_Silo_To_Pipeworks_01";
            public float[] point;
            public float[] normal;
            public float turn;
        }

        private static Spot spot;
        /// <summary>
        /// The file is read at most once per session, even when it is missing or fails to parse.
        /// </summary>
        private static bool spotRead;

        private static string SpotPath {
            get { return Path.Combine(Dir, "spot.json"); }
        }

        private static Spot TheSpot {
            get {
                if (!spotRead) {
                    spotRead = true;
                    try {
                        if (File.Exists(SpotPath)) spot = JsonUtility.FromJson<Spot>(File.ReadAllText(SpotPath));
                    } catch (Exception e) { Plugin.Log.LogWarning("[wbones] spot: " + e.Message); }
                }
                // Null unless point and normal both hold exactly three values.
                return spot != null && spot.point != null && spot.point.Length == 3
                    && spot.normal != null && spot.normal.Length == 3 ? spot : null;
            }
        }

        /// <summary>
        /// Unity appends "(Clone)" to instantiated names, so it is stripped before comparing with
        /// Spot.level.
        /// </summary>
        private static string NameOf(Transform level) { return (level.name ?? "").Replace("(Clone)", "").Trim(); }

        internal static void LookOver(Transform level) {
            try {
                Spot at = TheSpot;
                // Pins only during a run, while the character is still locked, with no sword
                // pinned yet, and only on the named level.
                if (at == null || Template == null || !HnrMachines.Run || !Locked || PinnedBones.Any || NameOf(level) != at.level) return;
                float roll = MinerSpawns.Roll("wbones_run", Vector3.zero);
                Plugin.Log.LogInfo(string.Format("[wbones] his place loaded: {0} ({1:0.000})", roll < RunChance ? "he is there" : "not this run", roll));
                // For example, a roll of 0.031 is below 0.05 and pins; 0.2 logs "not this run".
                if (roll < RunChance) PinIn(level, at);
            } catch (Exception e) { Plugin.Log.LogWarning("[wbones] look over: " + e.Message); }
        }

        private static bool PinIn(Transform level, Spot s) {
            // The spot is level-local, so it follows the level wherever it is placed.
            Vector3 at = level.TransformPoint(new Vector3(s.point[0], s.point[1], s.point[2]));
            Vector3 n = level.TransformDirection(new Vector3(s.normal[0], s.normal[1], s.normal[2]));
            return PinAt(level, at, n, s.turn);
        }

        internal static bool PinAt(Transform parent, Vector3 at, Vector3 n, float turn = 0f) {
            // Only the horizontal part of the normal is kept, so a floor or ceiling is refused.
            // For example, (0.05, 1, 0) flattens to a squared length of 0.0025 and returns false.
            n.y = 0f;
            if (n.sqrMagnitude < 0.01f || Template == null) return false;
            n.Normalize();
            // Forward faces into the wall (−n) with world up kept.
            GameObject b = UnityEngine.Object.Instantiate(Template, at, Quaternion.LookRotation(-n, Vector3.up));
            b.name = "WBones_Sword";
            // Copies are activated explicitly rather than taking the template's active state.
            b.SetActive(true);
            // Keeping world pose under the level puts the sword where it was spawned while letting
            // it move with the level.
            b.transform.SetParent(parent, true);
            // The anchor is a sibling under the same parent, not a child of the sword, and the
            // sword holds a reference to it.
            var hold = new GameObject("W. Bones, pinned");
            hold.transform.SetParent(parent, true);
            var anchor = hold.AddComponent<PinnedBones>();
            anchor.Build(b.transform, at, n, turn);
            b.GetComponent<PinnedSword>().bones = anchor;
            Plugin.Log.LogInfo(string.Format("[wbones] pinned at {0}, the wall facing {1}, turned {2:0}", at, n, turn));
            return true;
        }

        [HarmonyPatch(typeof(CL_GameManager), "InitializeCommands")]
        private static class Commands {
            private static void Postfix() {
                try {
                    CommandConsole.AddCommand("hnr-wbones", args => {
                        Spot at = TheSpot;
                        if (at == null || Template == null) { CommandConsole.Log("no place set for him (spot.json)"); return; }
                        // Takes the first loaded M_Level whose name matches and whose pin
                        // succeeds; unlike LookOver, it skips the run, lock, roll and
                        // already-pinned checks.
                        foreach (M_Level l in UnityEngine.Object.FindObjectsOfType<M_Level>()) {
                            if (NameOf(l.transform) == at.level && PinIn(l.transform, at)) {
                                CommandConsole.Log("W. Bones pinned at his place");
                                return;
                            }
                        }
                        CommandConsole.Log("his level (" + at.level + ") is not loaded");
                    }, true);
                } catch (Exception e) { Plugin.Log.LogWarning("[wbones] command: " + e.Message); }
            }
        }

    }
}
