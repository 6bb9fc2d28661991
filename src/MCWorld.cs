/*
 * Keeps placed blocks in a grid of 1.25-unit cells, indexed by cell in Blocks, and handles aiming
 * at, placing, mining and removing them. Place builds the block object, registers it and refreshes
 * the surrounding 3x3x3 so that fences and walls reconnect; Remove unregisters the block, records
 * the change for saving, destroys the object and refreshes the cells around it again. Mine adds
 * damage on each hit through MCBlock.Damage until progress is full, and then Break spawns drops
 * and plays the louder sound. Dig sounds are loaded from loose files by coroutines and chosen by
 * the tool that mines the block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    internal static class MCWorld
    {
        internal const float Cell = 1.25f; // size of one block cell in world units

        /// <summary>
        /// Place adds entries, and Remove and MCBlock.OnDestroy take them out; At treats a
        /// destroyed block still in the dictionary as empty, because Unity compares destroyed
        /// objects equal to null.
        /// </summary>
        internal static readonly Dictionary<Vector3Int, MCBlock> Blocks =
            new Dictionary<Vector3Int, MCBlock>();
        private static readonly RaycastHit[] targetHits = new RaycastHit[64];
        private static readonly Collider[] placeCols = new Collider[64];
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        /// <summary>
        /// Flooring keeps negative positions in the right cell: x = -0.1 gives cell -1, and x = 2.6
        /// gives cell 2, whose Corner is 2.5 and Center 3.125.
        /// </summary>
        internal static Vector3Int CellOf(Vector3 p) => new Vector3Int(
            Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.y / Cell), Mathf.FloorToInt(p.z / Cell));

        internal static Vector3 Corner(Vector3Int c) => new Vector3(c.x * Cell, c.y * Cell, c.z * Cell);
        internal static Vector3 Center(Vector3Int c) => Corner(c) + Vector3.one * (Cell / 2f);
        internal static MCBlock At(Vector3Int c)
            => Blocks.TryGetValue(c, out var b) && b != null ? b : null;

        internal const float Reach = 5.625f; // 4.5 blocks
        internal const float NormalSwing = 0.5f, StrongSwing = 1f;

        /// What the player is aiming at within reach, nearest first. Non-block
        /// triggers and item pickups are looked through.
        internal static bool Target(out RaycastHit hit, out MCBlock block)
        {
            hit = new RaycastHit();
            block = null;
            var pl = ENT_Player.playerObject;
            if (pl == null || pl.cam == null) return false;
            var t = pl.cam.transform;

            // Every collider along the ray, not just the closest.
            int n = Physics.RaycastNonAlloc(t.position, t.forward, targetHits, Reach, -1,
                QueryTriggerInteraction.Collide);
            // RaycastNonAlloc gives hits in no guaranteed order. Triggers were included so that
            // trigger blocks such as torches and rails can be targeted.
            for (int i = 1; i < n; i++) // bounded at 64 hits: tiny insertion sort, nearest first
            {
                RaycastHit x = targetHits[i];
                int j = i - 1;
                for (; j >= 0 && targetHits[j].distance > x.distance; j--) targetHits[j + 1] = targetHits[j];
                targetHits[j + 1] = x;
            }
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = targetHits[i];
                // The player's own colliders are skipped so the ray starts past the body.
                if (h.collider == null || h.collider.transform.IsChildOf(pl.transform)) continue;
                var b = h.collider.GetComponentInParent<MCBlock>();
                // Skip non-block trigger volumes.
                if (h.collider.isTrigger && b == null) continue;
                // Item pickups don't stop the ray either.
                if (h.collider.GetComponentInParent<Item_Object>() != null && b == null) continue;
                // The first remaining hit is returned even when it isn't a block, so any other
                // solid collider in front hides the blocks behind it, and block is then null.
                hit = h;
                block = b;
                return true;
            }
            return false;
        }

        internal static bool CanPlaceAt(Vector3Int cell)
        {
            if (At(cell) != null) return false;
            var center = Center(cell);
            // Half-extents of 0.595 give a box 1.19 wide, 0.03 inside each face of the 1.25 cell,
            // so neighbours or floors that only touch the cell's faces don't count; triggers are
            // ignored.
            int nCols = Physics.OverlapBoxNonAlloc(center, Vector3.one * 0.595f, placeCols,
                Quaternion.identity, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < nCols; i++)
            {
                var col = placeCols[i];
                if (col == null) continue;
                // Item pickups never stop a block being placed; anything else
                // solid in the cell, or the player standing inside it, does.
                if (col.GetComponentInParent<Item_Object>() != null
                    && col.GetComponentInParent<ENT_Player>() == null) continue;
                return false;
            }
            return true;
        }

        internal static Vector3Int DirVec(string d)
        {
            switch (d)
            {
                case "north": return new Vector3Int(0, 0, 1);
                case "south": return new Vector3Int(0, 0, -1);
                case "east":  return new Vector3Int(1, 0, 0);
                case "west":  return new Vector3Int(-1, 0, 0);
                case "up":    return new Vector3Int(0, 1, 0);
                case "down":  return new Vector3Int(0, -1, 0);
            }
            return Vector3Int.zero;
        }

        private static readonly AccessTools.FieldRef<M_Level, int> LevelSeed =
            AccessTools.FieldRefAccess<M_Level, int>("levelSeed");

        /// The level closest to the position is the parent to build under;
        /// the key is what saves refer to it as.
        internal static Transform LevelParent(Vector3 pos, out string key)
        {
            key = "";
            // The two special dimensions come before the nearest level. When no level is found or
            // the lookup throws, the fallback root is returned with an empty key.
            if (EndDimension.Inside) { key = "hnr_end"; return EndDimension.Root; }
            if (Maze.Inside) { key = "hnr_maze"; return Maze.Root; }
            try
            {
                M_Level m = WorldLoader.GetClosestLevelToPosition(pos)?.GetLevel();
                if (m != null)
                {
                    key = LevelKey(m.transform);
                    return m.transform;
                }
            }
            catch { }
            return WorldLoader.GetCurrentLevelParentRoot();
        }

        internal static string LevelKey(Transform level)
        {
            var m = level.GetComponent<M_Level>();
            // The key is the name without "(Clone)" plus the level seed. Without an M_Level, the
            // position in tenths is used: a level at (1.23, 0, -4.56) gives "@12,0,-46".
            if (m != null) return level.name.Replace("(Clone)", "") + "#" + LevelSeed(m);
            Vector3 p = level.position;
            return level.name.Replace("(Clone)", "") + "@"
                + Mathf.RoundToInt(p.x * 10f) + "," + Mathf.RoundToInt(p.y * 10f) + "," + Mathf.RoundToInt(p.z * 10f);
        }

        internal static Mesh MeshFor(MCBlockDef b, string key, int pal = 0)
        {
            // The cache key is the id and the state key, with the palette appended only when it is
            // above zero. Every block in that state shares the mesh, and a missing state caches an
            // empty mesh.
            string mk = b.id + "|" + key + (pal > 0 ? "|" + pal : "");
            if (!meshes.TryGetValue(mk, out Mesh m))
            {
                var s = MCData.StateByKey(b, key);
                meshes[mk] = m = s != null ? MCData.BuildMesh(s.quads, false, pal) : new Mesh();
            }
            return m;
        }

        internal static MCBlock Place(string blockId, string stateKey, Vector3Int cell,
            Transform parent, string level, bool fromCrate)
        {
            // An unknown block id or an occupied cell returns null without creating anything.
            if (!MCData.Blocks.TryGetValue(blockId, out var def) || At(cell) != null) return null;
            var go = new GameObject("MCBlock_" + blockId);
            go.transform.SetParent(parent, worldPositionStays: true);
            go.transform.position = Corner(cell);
            go.transform.rotation = Quaternion.identity;
            Vector3 ls = parent != null ? parent.lossyScale : Vector3.one;
            // Dividing by the parent's world scale keeps the block exactly Cell wide in the world:
            // under a parent scaled 2, the local scale is 0.625.
            go.transform.localScale = new Vector3(Cell / ls.x, Cell / ls.y, Cell / ls.z);
            go.layer = LayerMask.NameToLayer("Default");
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = MCItems.BlockMat(def);
            var mb = go.AddComponent<MCBlock>();
            mb.enabled = false;
            mb.def = def;
            mb.blockId = blockId;
            mb.itemId = def.item;
            mb.cell = cell;
            mb.level = level;
            mb.fromCrate = fromCrate;
            mb.SetState(stateKey);
            // Registered before RefreshAround so that neighbours see the new block when they
            // recompute their connections.
            Blocks[cell] = mb;
            RefreshAround(cell);
            return mb;
        }

        internal static void RefreshAround(Vector3Int c)
        {
            // Covers all 27 cells, including diagonals and the centre cell itself.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var b = At(c + new Vector3Int(dx, dy, dz));
                        if (b != null) b.Refresh();
                    }
        }

        internal static bool Solid(Vector3Int c)
        {
            var b = At(c);
            return b != null && b.FullCube;
        }

        /// Tool and timing for digging a block. Wrong tool or too low a tier
        /// still breaks it, just slowly and with nothing dropped.
        internal static (float speed, bool ok) ToolOn(MCItemDef block, Item tool)
        {
            var tier = MinerPickaxe.TierOf(tool);
            string kind = tier?.ToolName;
            bool isRight = tier != null && block.Mineable(kind);
            float speed = isRight ? tier.Speed : 1f;
            // Required tool level: diamond 3, iron 2, stone 1, anything else 0. A wrong tool mines
            // at speed 1.
            int req = block.harvest == "diamond" ? 3 : block.harvest == "iron" ? 2
                : block.harvest == "stone" ? 1 : 0;
            bool ok = !block.needsTool || (isRight && tier.Level >= req);
            return (speed, ok);
        }

        /// Each hit fills the block's crack progress by an amount set by its
        /// hardness, the tool and the charge; the block breaks when it's full.
        internal static bool Mine(MCBlock b, Item tool, bool charged)
        {
            if (b == null || b.def == null || !MinerInv.Active) return false;
            var def = MCData.Def(b.itemId);
            if (def == null) return false;
            var (speed, ok) = ToolOn(def, tool);
            // Hardness 2 with the right tool at speed 4 gives hits 0.75, so an uncharged swing
            // adds 0.667 and two swings break it. A wrong tool gives 10 hits, 0.05 a swing and
            // twenty swings. Hardness 0 breaks in one hit.
            float hits = def.hardness <= 0f ? 0f : def.hardness * (ok ? 1.5f : 5f) / Mathf.Max(speed, 0.01f);
            float amount = hits <= 0f ? 1f : (charged ? 1f : 0.5f) / hits;
            b.Damage(amount);
            PlaySound(b.itemId, b.transform.position + Vector3.one * (Cell / 2f), false, 0.4f);
            // The small margin lets sums that land a hair under 1, such as ten steps of 0.1, still
            // count as full.
            if (b.progress < 0.999f) return false;
            Break(b, ok);
            return true;
        }

        /// Smooth stone drops as cobblestone; every other block drops itself.
        internal static List<(string item, int count)> Drops(MCBlock b)
        {
            var r = new List<(string item, int count)>();
            if (b.itemId == "smooth_stone") r.Add(("cobblestone", 1));
            else r.Add((b.itemId, 1));
            return r;
        }

        internal static void Break(MCBlock b, bool drop)
        {
            if (b == null) return;
            // Position and parent are read before Remove destroys the object.
            Vector3 at = Center(b.cell);
            Transform parent = b.transform.parent;
            if (drop)
                foreach (var (item, count) in Drops(b))
                    MCItems.Spawn(item, count, at, parent);
            PlaySound(b.itemId, at, loud: true);
            Remove(b);
        }

        internal static void Remove(MCBlock b)
        {
            // Taken out of the registry first, so MCBlock.OnDestroy finds nothing to remove and
            // the neighbour refresh below no longer sees this block.
            Blocks.Remove(b.cell);
            // Only blocks from a crate are recorded in the save as removed at their cell.
            if (b.fromCrate)
                MCSave.MarkRemoved(b.level, b.cell);
            MinerPickaxe.ReleaseOn(b.transform);
            MCSave.MarkDirty();
            Vector3Int cell = b.cell;
            GameObject.Destroy(b.gameObject);
            // Destroy takes effect only at the end of the frame, so the object can still be
            // reached when this flag is set and read.
            b.removed = true; // later callbacks must leave it alone
            RefreshAround(cell);
        }

        // -- sounds: loose .ogg files per surface --

        private static readonly Dictionary<string, AudioClip[]> sounds = new Dictionary<string, AudioClip[]>();

        internal static void LoadSounds(MonoBehaviour host)
        {
            // Four sets of four files each, such as dig_stone1 to dig_stone4, each set loaded by
            // its own coroutine on host.
            foreach (string s in new[] { "stone", "wood", "gravel", "cloth" })
                host.StartCoroutine(LoadSet("dig_" + s, 4));
        }

        private static IEnumerator LoadSet(string name, int n)
        {
            var list = new List<AudioClip>();
            for (int i = 1; i <= n; i++)
            {
                string path = MCData.SoundPath(name + i);
                // Missing files are skipped; a set with none is still stored, empty, and PlaySound
                // then stays silent.
                if (!File.Exists(path)) continue;
                using (var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS))
                {
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success) list.Add(HnrClip.Named(req));
                }
            }
            sounds[name] = list.ToArray();
        }

        internal static void PlaySound(string itemId, Vector3 at, bool loud, float vol = 1f)
        {
            var def = MCData.Def(itemId);
            // Axe-mineable blocks sound like wood, shovel-mineable like gravel, pickaxe-mineable
            // like stone and all others like cloth; an unknown item uses stone.
            string set = def == null ? "dig_stone"
                : def.Mineable("axe") ? "dig_wood"
                : def.Mineable("shovel") ? "dig_gravel"
                : def.Mineable("pickaxe") ? "dig_stone" : "dig_cloth";
            if (!sounds.TryGetValue(set, out var clips) || clips.Length == 0) return;
            // Quiet hits play at 0.6 times vol, so Mine's 0.4 gives 0.24; breaking plays at the
            // full vol.
            AudioSource.PlayClipAtPoint(clips[Random.Range(0, clips.Length)], at, (loud ? 1f : 0.6f) * vol);
        }
    }
}
