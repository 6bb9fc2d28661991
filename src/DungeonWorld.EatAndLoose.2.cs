/*
 * Draws the item the player holds as a child object of an arm, runs hold-to-eat, scatters crumb
 * sprites and queues thrown items. Hold rebuilds the held object only when the item or its icon
 * changes. It picks a shield mesh, a spear body, a block cube or a voxel mesh built from the icon,
 * and caches block and icon meshes so each is built once. Eat counts fixed ticks while the right
 * button stays down: Bite plays sounds and calls AddCrumb, which calls Fling, and Finish applies
 * the food's effects before Consume updates the inventory. Crumbs advances every crumb on the same
 * tick rate and interpolates between ticks. Throw takes an item out of the inventory and queues
 * it; Release launches the whole queue once the body faces the aim or a wait runs out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        // ---------------------------------------------------------------- held item (third person)

        void Hold(ref Held h, Transform arm, Item it, bool left, bool upper = false)
        {
            // The icon is worked out before anything else so that an unchanged item with an
            // unchanged icon can return at once.
            Texture2D icon = it != null ? MinerItems.Icon(it) : null;
            // When there is nothing to show (null icon) and nothing is built, this also returns,
            // so an empty hand costs nothing per call.
            if (h.item == it && h.tex == icon && (h.go != null || icon == null)) return;

            // same item, new icon: only the material changes
            if (h.item == it && h.go != null && icon != null && h.tex != null && (FlintSteel.Is(it) || Trident.Is(it)))
            {
                // The tex field is updated even when the material is left alone, so the
                // early-return check above matches on the next call.
                h.tex = icon;
                // The material is swapped only when the object was built from the icon itself; a
                // block body keeps its own texture.
                if (h.iconLook && h.go.GetComponent<MeshRenderer>() is MeshRenderer shown)
                    shown.sharedMaterial = ClimberMat(icon);
                return;
            }

            // Drop resets every field to default, so kind, zfix, size, grip and iconLook from the
            // previous item never carry over.
            Drop(ref h);
            h.item = it;
            h.tex = icon;
            h.upper = upper;
            // With a null arm and a non-null icon, go stays null, so the check above fails and the
            // build is tried again on every later call.
            if (icon == null || arm == null) return;

            // The shield is tested before spears and blocks. Its placement is left to PoseHeld,
            // which uses kind 3.
            if (IsShield(it) && ShieldMesh() is Mesh shield)
            {
                var go = new GameObject("Held") { layer = layer };
                go.transform.SetParent(arm, false);
                go.AddComponent<MeshFilter>().sharedMesh = shield;
                Renderer rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = ClimberMat(MCShield.Tex);
                rend.shadowCastingMode = ShadowCastingMode.Off;
                h.go = go;
                h.kind = 3;
                PoseHeld(ref h, left);
                // The outline is divided by the posed Y scale so its thickness stays the same in
                // arm space; Abs keeps the value positive if the pose uses a negative scale.
                Hull(go.transform, shield, Outline / Mathf.Abs(go.transform.localScale.y), false);
                return;
            }

            if (SpearBody(it, out Mesh spearMesh, out Texture2D spearTex, out int kind))
            {
                var go = new GameObject("Held") { layer = layer };
                go.transform.SetParent(arm, false);
                go.AddComponent<MeshFilter>().sharedMesh = spearMesh;
                Renderer rend = go.AddComponent<MeshRenderer>();
                rend.sharedMaterial = ClimberMat(spearTex);
                rend.shadowCastingMode = ShadowCastingMode.Off;
                h.go = go;
                h.kind = kind;
                // Depth correction from the texture width: a 32px spear texture gives 2, a 16px
                // one gives 1.
                h.zfix = spearTex.width / 16f;
                h.size = MinerSpear.ScaleOf(MinerPickaxe.TierOf(it));
                // Items without a pickaxe tier get a zero grip offset.
                h.grip = MinerPickaxe.TierOf(it)?.dungeonGrip ?? Vector2.zero;
                PoseHeld(ref h, left);
                Hull(go.transform, spearMesh, Outline / Mathf.Abs(go.transform.localScale.y), false);
                return;
            }

            Mesh mesh;
            Texture2D tex = icon;
            Vector3 at;
            Quaternion rot;
            float scale, scaleX;
            // Block bodies are tried before the icon mesh and use their own texture, so iconLook
            // ends up false for them.
            if (BlockOf(it, out Mesh blockMesh, out Texture2D blockTex))
            {
                mesh = blockMesh;
                tex = blockTex;
                at = BlockPos;
                rot = BlockRot;
                scale = scaleX = 6f;
            }
            else
            {
                // A null mesh leaves nothing shown. The item and icon are already stored, but go
                // is still null.
                mesh = ItemMesh(icon);
                if (mesh == null) return;
                MinerPickaxe.Tier tier = MinerPickaxe.TierOf(it);
                // Tools (any pickaxe tier, tool defs, sticks, rods, swords, trident, mace) use the
                // tool pose; all other items use the item pose.
                bool tool = Handheld(it, tier);
                at = tool ? ToolPos : ItemPos;
                rot = tool ? ToolRot : ItemRot;
                scale = scaleX = tool ? ToolScale : ItemScale;
            }
            if (left)
            {
                at.x = -at.x;
                // Negating a quaternion's y and z mirrors it across the X=0 plane, matching the
                // negated x offset. Only blocks get this; item and tool rotations stay unmirrored.
                if (blockMesh != null) rot = new Quaternion(rot.x, -rot.y, -rot.z, rot.w);
            }

            Hand hand = HandFor(in h, left);
            // The pivot sits on the hand's side: (1, -LowestPitch, 0) for the right hand and (-1,
            // -LowestPitch, 0) for the left.
            Vector3 pivot = -new Vector3(left ? 1f : -1f, LowestPitch, 0f);
            // Scales the offset about the pivot and then shifts it. With scale 1 and zero shift
            // the position is unchanged; with scale 2 it ends up twice as far from the pivot.
            at = pivot + hand.shift + (at - pivot) * hand.scale;
            scale *= hand.scale;
            scaleX *= hand.scale;

            var held = new GameObject("Held") { layer = layer };
            held.transform.SetParent(arm, false);
            held.transform.localPosition = at;
            held.transform.localRotation = rot;
            held.transform.localScale = new Vector3(scaleX, scale, scale);
            held.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer heldRend = held.AddComponent<MeshRenderer>();
            heldRend.sharedMaterial = ClimberMat(tex);
            heldRend.shadowCastingMode = ShadowCastingMode.Off;
            // Both scales are equal on this path, so dividing by scale keeps the outline thickness
            // constant.
            Hull(held.transform, mesh, Outline / scale, false);
            h.go = held;
            // True only on the voxel-icon path. This is what allows the material-only swap near
            // the top of Hold.
            h.iconLook = tex == icon;
        }

        /// <summary>
        /// Destroys the shown object and clears every field. Hold relies on this before it builds
        /// anything new.
        /// </summary>
        static void Drop(ref Held h)
        {
            if (h.go != null) Destroy(h.go);
            h = default(Held);
        }

        // One mesh and one texture per block id, built once from the item's own body.
        static bool BlockOf(Item it, out Mesh mesh, out Texture2D tex)
        {
            mesh = null;
            tex = null;
            // An id on the hand asset's MCHeldFX, searched in inactive children too, takes
            // priority over the item's own id.
            string id = it.handItemAsset != null ? it.handItemAsset.GetComponentInChildren<MCHeldFX>(true)?.id : null;
            if (string.IsNullOrEmpty(id)) id = MCItems.IdOf(it);
            if (string.IsNullOrEmpty(id)) return false;

            // Failed lookups are cached as a default entry as well, so a non-block id builds its
            // body at most once.
            if (!blockMeshes.TryGetValue(id, out (Mesh, Texture2D) entry))
            {
                entry = default((Mesh, Texture2D));
                GameObject body = null;
                try
                {
                    MCItems.CustomBodies.TryGetValue(id, out Func<GameObject> custom);
                    MCItemDef def = custom == null ? MCData.Def(id) : null;
                    // A custom body factory wins. The definition is only loaded when there is no
                    // factory, and it must be marked as a block.
                    if (custom != null || def != null && def.block)
                    {
                        body = custom != null ? custom() : MCItems.Body(def);
                        Mesh shared = body.GetComponent<MeshFilter>()?.sharedMesh;
                        Material mat = body.GetComponent<Renderer>()?.sharedMaterial;
                        // Only the two cube mesh names with a Texture2D main texture are accepted;
                        // any other body leaves the entry empty.
                        if (shared != null && (shared.name == "mc_block" || shared.name == "mc_cube")
                            && mat != null && mat.mainTexture is Texture2D blockTex)
                            entry = (shared, blockTex);
                        // DropLoose receives the body's material whether or not the body was
                        // accepted.
                        MCItems.DropLoose(mat);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[dungeon] block " + id + ": " + e.Message);
                }
                // The temporary body is destroyed even after an exception. The cache keeps only
                // references to its shared mesh and texture.
                if (body != null) Destroy(body);
                blockMeshes[id] = entry;
            }
            mesh = entry.Item1;
            tex = entry.Item2;
            // Returns true only when both the mesh and the texture are present.
            return mesh != null && tex != null;
        }

        /// <summary>
        /// Decides tool pose versus item pose. Ids are matched exactly or by ordinal suffix, so
        /// "iron_sword" counts through "_sword".
        /// </summary>
        static bool Handheld(Item it, MinerPickaxe.Tier tier)
        {
            if (tier != null) return true;
            string id = MCItems.IdOf(it);
            // An item with no id that also has no tier is posed as a plain item.
            if (id == null) return false;
            MCItemDef def = MCData.Def(id);
            return def != null && def.IsTool
                || id == "stick"
                || id.EndsWith("_rod", StringComparison.Ordinal)
                || id.EndsWith("_sword", StringComparison.Ordinal)
                || id == "trident"
                || id == "mace";
        }

        static Mesh ItemMesh(Texture2D tex)
        {
            // A cached null does not count as a hit, so a texture whose earlier build failed is
            // built again on the next call.
            if (itemMeshes.TryGetValue(tex, out Mesh mesh) && mesh != null) return mesh;
            try
            {
                Texture2D readable = Readable(tex);
                try
                {
                    // The mesh is built from a readable copy when the icon is not CPU-readable.
                    // The finally block destroys only that copy, never the caller's icon.
                    mesh = MinerPickaxe.BuildVoxelMesh(readable, 0);
                }
                finally
                {
                    if (readable != tex) Destroy(readable);
                }
                // wider icons keep the 16px depth
                if (mesh != null && tex.width > 16)
                {
                    Vector3[] verts = mesh.vertices;
                    for (int i = 0; i < verts.Length; i++)
                        verts[i].z *= tex.width / 16f;
                    mesh.vertices = verts;
                    mesh.RecalculateBounds();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[dungeon] held " + tex.name + ": " + e.Message);
                mesh = null;
            }
            // The result is stored even when null, keyed by the original icon and not by the
            // readable copy.
            itemMeshes[tex] = mesh;
            return mesh;
        }

        static Texture2D Readable(Texture2D t)
        {
            if (t.isReadable) return t;
            // A GPU copy through a temporary render texture allows ReadPixels on textures that
            // cannot be read directly.
            RenderTexture rt = RenderTexture.GetTemporary(t.width, t.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(t, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            var copy = new Texture2D(t.width, t.height, TextureFormat.RGBA32, false);
            copy.filterMode = FilterMode.Point;
            copy.ReadPixels(new Rect(0f, 0f, t.width, t.height), 0, 0);
            copy.Apply();
            // The previous active render texture is restored before release, so later rendering
            // does not target the released one.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            // The caller owns the new texture and must destroy it; ItemMesh does.
            return copy;
        }

        // --- eating: mouse2 holds, so the player chews until it's gone or the button's released ---

        static bool Edible(Item it)
        {
            HandItem hand = it?.handItemAsset;
            // Already-used items and hand assets that are neither food nor buff are rejected.
            // FoodOf must also succeed, though its values are thrown away.
            return it != null && !it.used
                && (hand is HandItem_Food || hand is HandItem_Buff)
                && MCSurvival.FoodOf(hand, out int _, out float _);
        }

        static bool Drink(HandItem hand)
        {
            // A null object name counts as empty. A substring match on the lower-cased name
            // decides drink sound versus crumbs.
            string name = (hand.gameObject.name ?? "").ToLowerInvariant();
            return name.Contains("cocoa") || name.Contains("wine") || name.Contains("milk");
        }

        void Eat(float dt, bool input, ENT_Player pl)
        {
            if (eating != null)
            {
                // Eating stops when input is off, the button is released, a different item tops
                // the eaten slot, or the item has been marked used.
                if (!input || !Input.GetMouseButton(1) || Top(eatSlot) != eating || eating.used)
                {
                    StopEating();
                    return;
                }
                // The clock holds fractional ticks. The loop below runs every whole tick that has
                // passed, so one long frame can run several ticks.
                eatClock += dt * DeathTicks;
                // Finish calls StopEating, which nulls eating, so the loop ends on the tick that
                // finishes the item.
                while (eating != null && eatTick < (int)eatClock)
                {
                    int remaining = EatTicks - eatTick;
                    // remaining counts down from EatTicks. After the first eight ticks, a bite
                    // with five crumbs falls on every tick where remaining is a multiple of four.
                    if (eatTick > 7 && remaining % 4 == 0) Bite(5);
                    eatTick++;
                    // The last tick, where eatTick was EatTicks-1, finishes the item.
                    if (remaining == 1) Finish(pl);
                }
                return;
            }

            // A new bite starts only on the frame the button goes down, and not when clickTaken is
            // set.
            if (!input || clickTaken || !Input.GetMouseButtonDown(1)) return;

            if (CuprumBody.Is(pl))
            {
                // The selected slot is checked first, then slot 40; -1 means neither holds copper.
                int copperSlot = CuprumBody.IsCopper(Top(MinerInv.Selected)) ? MinerInv.Selected
                    : CuprumBody.IsCopper(Top(40)) ? 40 : -1;
                if (copperSlot >= 0)
                {
                    // A full copper body does nothing and does not fall through to ordinary food.
                    if (CuprumBody.Full(pl)) return;
                    eating = Top(copperSlot);
                    eatSlot = copperSlot;
                    eatTick = 0;
                    eatClock = 0f;
                    drinking = false;
                    eatingCopper = true;
                    eatTex = MinerItems.Icon(eating);
                    // Copper plays a crunch as soon as it starts; ordinary food waits for its
                    // first bite.
                    CopperSound("crunch", 6, WinFall, 0.75f, 0.85f);
                    return;
                }
            }

            // The same selected-then-40 order as copper, but for ordinary edible items.
            int slot = Edible(Top(MinerInv.Selected)) ? MinerInv.Selected : Edible(Top(40)) ? 40 : -1;
            if (slot < 0) return;

            // These bodies play their own sound and return, so eating never starts for them.
            if (CuprumBody.Is(pl))
            {
                PlayLoose(CuprumVoice.RefuseClip, 0.6f, Random.Range(0.95f, 1.05f));
                return;
            }
            if (WBonesKit.Is(pl))
            {
                if (WBones.Idle.Length != 0)
                    PlayLoose(WBones.Idle[Random.Range(0, WBones.Idle.Length)], Outline, Random.Range(1.3f, 1.45f));
                return;
            }
            if (EndPillarBody.Is(pl))
            {
                AudioClip say = EndRot.Clip("say", 4);
                if (say is object) PlayLoose(say, 0.4f, Random.Range(0.62f, PlayedWide));
                return;
            }
            // A full food bar refuses silently.
            if (MCSurvival.Full(pl)) return;

            eating = Top(slot);
            eatSlot = slot;
            eatTick = 0;
            eatClock = 0f;
            eatingCopper = false;
            // The drink choice is made once, at the start, and is used by every Bite until Finish.
            drinking = Drink(eating.handItemAsset);
            eatTex = MinerItems.Icon(eating);
        }

        /// <summary>
        /// eatSlot, eatTick and eatingCopper are kept; Finish and Consume still read eatSlot
        /// afterwards.
        /// </summary>
        void StopEating()
        {
            eating = null;
            eatTex = null;
        }

        void Bite(int n)
        {
            // Copper always gets crunch sound and crumbs, drink or not.
            if (eatingCopper)
            {
                CopperSound("crunch", 6, WinFall, 0.8f, 1f);
                for (int i = 0; i < n; i++) AddCrumb();
                return;
            }
            List<AudioClip> clips = MCSurvival.EatClips;
            AudioClip clip = drinking ? drink : clips.Count > 0 ? clips[Random.Range(0, clips.Count)] : null;
            // The integer Range(0, 2) gives 0 or 1, so volume is 0.5 or 1. Pitch is 1 plus a
            // difference of two randoms scaled by 0.2, so it lies in 0.8 to 1.2 and leans toward
            // 1.
            PlayLoose(clip, 0.5f + 0.5f * Random.Range(0, 2), (Random.value - Random.value) * 0.2f + 1f);
            if (!drinking)
                for (int i = 0; i < n; i++) AddCrumb();
        }

        void CopperSound(string name, int variants, float vol, float pitchMin, float pitchMax)
        {
            AudioClip clip = CuprumBody.Sound(name, variants);
            if (clip != null) PlayLoose(clip, vol, Random.Range(pitchMin, pitchMax));
        }

        void Finish(ENT_Player pl)
        {
            Item it = eating;
            HandItem hand = it.handItemAsset;

            if (eatingCopper)
            {
                // The ingot check is read before Consume, which may change or discard the item.
                bool ingot = MCItems.IdOf(it) == "copper_ingot";
                Bite(16);
                CopperSound("break", 4, 0.8f, StormWide, 1.1f);
                CopperSound("settle", 1, 0.5f, StormWide, 1f);
                StopEating();
                eatingCopper = false;
                try
                {
                    // Consume reads eatSlot, which StopEating leaves in place.
                    Consume(it, hand);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[dungeon] copper " + it.prefabName + ": " + e);
                }
                // Take runs even when Consume threw.
                CuprumBody.Take(pl, ingot);
                return;
            }

            Bite(16);
            // The burp follows the final 16-crumb bite.
            PlayLoose(MCSurvival.Burp, 0.5f, StormWide + Random.value * WinCrumbleEach);
            StopEating();
            try
            {
                CL_GameManager gm = CL_GameManager.gMan;
                if (hand is HandItem_Food food)
                {
                    // Grip, heal and OnEat go to the passed player, while buffs below go to the
                    // game manager's local player.
                    pl.AddGripStrength(food.gripAmountAdded, false, false);
                    pl.OnEat("food");
                    ((GameEntity)pl).Heal(food.healAmount);
                    BuffContainer buff = Copy(food.buff);
                    if (buff != null)
                    {
                        // A food buff is initialized only when useBuff is set; the buff-item path
                        // below always initializes.
                        if (food.useBuff) buff.Initialize();
                        ((GameEntity)gm.localPlayer).Buff(buff);
                    }
                }
                else if (hand is HandItem_Buff buffItem)
                {
                    if (!string.IsNullOrEmpty(buffItem.onEatType)) pl.OnEat(buffItem.onEatType);
                    BuffContainer buff = Copy(buffItem.buff);
                    if (buff != null)
                    {
                        buff.Initialize();
                        ((GameEntity)gm.localPlayer).Buff(buff);
                    }
                    if (buffItem.useSecondaryBuffs && buffItem.secondaryBuffs != null)
                    {
                        foreach (BuffContainer extra in buffItem.secondaryBuffs)
                        {
                            BuffContainer copy = Copy(extra);
                            if (copy != null)
                            {
                                copy.Initialize();
                                ((GameEntity)gm.localPlayer).Buff(copy);
                            }
                        }
                    }
                    ((GameEntity)pl).Heal(buffItem.healAmount);
                }
                // Survival food points are added for both food and buff items, as long as FoodOf
                // recognises the asset.
                if (MCSurvival.FoodOf(hand, out int points, out float saturation))
                    MCSurvival.Eat(points, saturation);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[dungeon] eating " + it.prefabName + ": " + e);
            }
            // A separate try block makes sure the item is still used up when applying its effects
            // threw.
            try
            {
                Consume(it, hand);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[dungeon] eaten " + it.prefabName + ": " + e);
            }
            // Marked dirty even when either try failed.
            MCSave.MarkDirty();
            Plugin.Log.LogInfo(string.Format("[dungeon] ate {0} -> food {1}", it.prefabName, MCSurvival.Food));
        }

        // buffs are shared assets - hand out a copy
        static BuffContainer Copy(BuffContainer b)
        {
            if (b == null) return null;
            try
            {
                // A JSON round trip copies the serialized fields into a new instance; if it
                // throws, the shared original is handed out.
                return JsonUtility.FromJson<BuffContainer>(JsonUtility.ToJson(b));
            }
            catch
            {
                return b;
            }
        }

        void Consume(Item it, HandItem hand)
        {
            // Relies on eatSlot still naming the slot the item came from.
            int slot = eatSlot;
            int count = MinerInv.Count(it);
            if (hand is HandItem_Food food && food.usedObject != null)
            {
                // For a stack of 3, one item is split off and becomes the used leftover, and the
                // stack keeps the rest; for a single item the item itself is converted.
                Item used = count > 1 ? MinerInv.Split(it, 1) : it;
                if (used == it)
                {
                    int holding = MinerInv.HandHolding(it);
                    // An item converted in place is first taken out of the hand it is held in,
                    // then tagged back to its slot.
                    if (holding >= 0) MinerInv.Stash(holding);
                }
                used.SetUsed(true);
                used.SetItemAsset(food.usedObject);
                if (used == it)
                    MinerInv.SetTag(it, slot);
                else if (MinerInv.Insert(used, -1, true) > 0)
                {
                    MinerInv.EnsureStored(used);
                    MinerInv.DropToWorld(used);
                }
            }
            else if (count > 1)
                MCItems.SetCount(it, count - 1);
            else
            {
                // The last item of a stack with no leftover object leaves the slot and is
                // discarded.
                MinerInv.Slots[slot].Remove(it);
                MinerInv.Discard(it);
            }
            // Sync runs after every branch so the inventory view matches.
            MinerInv.Sync();
        }

        // 0..15 = a quarter-by-quarter piece of the icon, 16 = the whole icon
        static Mesh CrumbQuad(int i)
        {
            Mesh quad = crumbQuads[i];
            if (quad != null) return quad;
            // Trace for i = 6: u = 6 % 4 / 4 = 0.5 and v = (6 / 4, integer) / 4 = 0.25, giving the
            // third column of the second row.
            float size = i == 16 ? 1f : 0.25f;
            float u = i == 16 ? 0f : i % 4 / 4f;
            float v = i == 16 ? 0f : i / 4 / 4f;
            quad = new Mesh { name = "hnr_crumb" };
            // The quad spans -1 to 1, so a transform scale of s gives a square with side 2s.
            quad.SetVertices(new List<Vector3>
            {
                new Vector3(-1f, -1f, 0f), new Vector3(-1f, 1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(1f, -1f, 0f)
            });
            quad.SetUVs(0, new List<Vector2>
            {
                new Vector2(u, v), new Vector2(u, v + size), new Vector2(u + size, v + size), new Vector2(u + size, v)
            });
            quad.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            quad.RecalculateBounds();
            // The mesh is cached per index and shared by every crumb that uses it.
            crumbQuads[i] = quad;
            return quad;
        }

        void AddCrumb()
        {
            // Returns when no icon is set, for example after StopEating.
            if (eatTex == null) return;
            Quaternion look = Quaternion.Euler(headPitch, aimYaw, 0f);
            // Spawns just below and in front of the eye, along the look direction, with a small
            // random sideways offset.
            Vector3 at = pos + Vector3.up * EyeHeight
                + look * new Vector3((Random.value - 0.5f) * MouseShare, -Random.value * 0.6f - MouseShare, 0.6f);
            Vector3 v = look * new Vector3((Random.value - 0.5f) * WinCrumbleEach, Random.value * WinCrumbleEach + WinCrumbleEach, 0f)
                + Vector3.up * 0.05f;
            // A little horizontal jitter and lift in world space, on top of the look-relative
            // throw.
            v += new Vector3(Random.Range(-0.04f, 0.04f), 0.01f, Random.Range(-0.04f, 0.04f));
            Fling(eatTex, at, v, WinCrumbleEach * (Random.value * 0.5f + 0.5f), 0.8f);
        }

        void Fling(Texture2D tex, Vector3 at, Vector3 v, float size, float shade)
        {
            // whole = 0 gives a random quarter piece that keeps the Crumb's own fall and drag.
            Fling(tex, at, v, size, shade, 0);
        }

        // whole > 0: the full icon, living that many ticks, without gravity or drag
        void Fling(Texture2D tex, Vector3 at, Vector3 v, float size, float shade, int whole)
        {
            if (tex == null) return;
            // Random pieces live 4 divided by a random rate, in whole ticks, and always at least
            // one tick.
            int life = whole > 0 ? whole : Mathf.Max(1, (int)(4f / (Random.value * StormWide + WinCrumbleEach)));
            int quad = 16;
            if (whole <= 0)
            {
                // Min guards the case where Random.value is exactly 1, which would give 4. Each of
                // row and column stays 0 to 3, so quad stays 0 to 15.
                int column = Mathf.Min(3, (int)Mathf.Floor(Random.value * 4f));
                quad = Mathf.Min(3, (int)Mathf.Floor(Random.value * 4f)) * 4 + column;
            }

            var go = new GameObject("Crumb") { layer = layer };
            go.transform.SetParent(stage, false);
            go.transform.localPosition = at;
            go.transform.localScale = new Vector3(size, size, size);
            go.AddComponent<MeshFilter>().sharedMesh = CrumbQuad(quad);
            Renderer rend = go.AddComponent<MeshRenderer>();
            // Materials are cached per texture and shade, and rebuilt if the cached one was
            // destroyed.
            if (!crumbMats.TryGetValue((tex, shade), out Material mat) || mat == null)
            {
                mat = new Material(Shader.Find("Sprites/Default"))
                {
                    name = "hnr_crumb",
                    mainTexture = tex,
                    color = new Color(shade, shade, shade, 1f)
                };
                crumbMats[(tex, shade)] = mat;
            }
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;

            // last starts at the spawn point, so the first interpolated frame does not jump.
            var crumb = new Crumb { t = go.transform, p = at, last = at, v = v, life = life };
            if (whole > 0)
            {
                crumb.fall = 0f;
                // Zero fall and a drag of 1 give constant velocity.
                crumb.drag = 1f;
            }
            crumbs.Add(crumb);
        }

        void Crumbs(float dt)
        {
            if (crumbs.Count == 0)
            {
                // The clock resets while there are no crumbs, so the first new crumb does not
                // catch up missed ticks.
                crumbClock = 0f;
                return;
            }
            crumbClock += dt * DeathTicks;
            while (crumbClock >= 1f)
            {
                crumbClock--;
                // Walks backwards so that RemoveAt does not skip the next crumb.
                for (int i = crumbs.Count - 1; i >= 0; i--)
                {
                    Crumb c = crumbs[i];
                    // Age is checked before moving, so a crumb with life 1 is removed on its first
                    // tick.
                    if (++c.age >= c.life)
                    {
                        Destroy(c.t.gameObject);
                        crumbs.RemoveAt(i);
                        continue;
                    }
                    c.last = c.p;
                    c.v.y -= c.fall;
                    Vector3 next = c.p + c.v;
                    float floor = FloorBelow(next.x, next.z, c.p.y + 0.01f);
                    if (SolidAt(next, new Vector3Int(int.MinValue, 0, 0)) || next.y < floor)
                    {
                        // A falling crumb with a floor found lands 0.01 above it and stops
                        // falling. Otherwise it stays where it was this tick, keeping its
                        // velocity.
                        if (c.v.y < 0f && floor > float.MinValue)
                        {
                            next.y = floor + 0.01f;
                            c.v.y = 0f;
                            c.ground = true;
                        }
                        else next = c.p;
                    }
                    c.p = next;
                    c.v *= c.drag;
                    if (c.ground)
                    {
                        // Ground friction: a horizontal speed of 0.1 becomes 0.07, then 0.049.
                        c.v.x *= 0.7f;
                        c.v.z *= 0.7f;
                    }
                }
            }
            // face the camera
            Quaternion face = Quaternion.Inverse(stage.rotation) * cam.transform.rotation;
            foreach (Crumb c in crumbs)
            {
                // The leftover clock fraction, always under 1 here, blends between the last and
                // current tick positions.
                c.t.localPosition = Vector3.Lerp(c.last, c.p, crumbClock);
                // The camera rotation expressed in the stage's local space, so every quad faces
                // the camera.
                c.t.localRotation = face;
            }
        }

        void ClearCrumbs()
        {
            foreach (Crumb c in crumbs)
                if (c.t != null) Destroy(c.t.gameObject);
            crumbs.Clear();
            crumbClock = 0f;
        }

        // --- throwing: queued until the body has turned toward the aim ---

        internal void Throw(Item it)
        {
            try
            {
                // The item is taken out of every inventory list. A failure is logged, but the item
                // is still queued.
                MinerInv.SetTag(it, -100);
                MinerInv.Detach(it);
                foreach (List<Item> slot in MinerInv.Slots) slot.Remove(it);
                MinerInv.Carried.Remove(it);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[dungeon] throw " + it.prefabName + ": " + e.Message);
            }
            // Only the first item in a batch sets the throw direction: the live mouse yaw when the
            // mouse is in use and the inventory is closed, otherwise the aim yaw.
            if (throws.Count == 0)
            {
                throwYaw = hasMouseNow && !MinerInvUI.Open ? mouseYawNow : aimYaw;
                throwWait = 0f;
            }
            throws.Add(it);
        }

        void Release(float dt, bool now)
        {
            if (throws.Count == 0) return;
            throwWait += dt;
            // Waits until the body is within 12 degrees of the throw yaw or throwWait reaches
            // EyePop; now skips the wait.
            if (!now && Mathf.Abs(Mathf.DeltaAngle(bodyYaw, throwYaw)) > 12f && throwWait < EyePop) return;
            foreach (Item it in throws) Launch(it);
            throws.Clear();
            // attackTime is reset only for an unforced release with no spear out and no charge.
            if (!now && mainSpear == null && !Charging) attackTime = 0f;
        }

        void Launch(Item it)
        {
            float pitch = headPitch * Mathf.Deg2Rad;
            float yaw = throwYaw * Mathf.Deg2Rad;
            float spreadAngle = Random.value * Mathf.PI * 2f;
            float spread = FollowRun * Random.value;
            // Yaw 0 and pitch 0 aim along +z, and a positive pitch tilts the throw downward.
            // Upward lift plus jitter and a random horizontal spread of up to FollowRun are added.
            Vector3 v = new Vector3(
                Mathf.Sin(yaw) * Mathf.Cos(pitch) * MouseShare + Mathf.Cos(spreadAngle) * spread,
                -Mathf.Sin(pitch) * MouseShare + WinCrumbleEach + (Random.value - Random.value) * WinCrumbleEach,
                Mathf.Cos(yaw) * Mathf.Cos(pitch) * MouseShare + Mathf.Sin(spreadAngle) * spread);
            var drop = new Loose
            {
                item = it,
                p = pos + Vector3.up * (EyeHeight - MouseShare),
                v = v,
                delay = 40,
                bob = Random.value * Mathf.PI * 2f
            };
            // last matches p so the first interpolation starts at the release point.
            drop.last = drop.p;
            loose.Add(drop);
            Show(drop);
            MCSave.MarkDirty();
        }
    }
}
