/*
 * Handles eating, crumb particles, thrown items lying on the floor, and anvil use inside the
 * dungeon. Finish plays the bites and burp, applies the food or buff effects, then Consume takes
 * one unit out of the inventory. Bite spawns crumbs through AddCrumb and Fling, and Crumbs steps
 * them at 20 ticks per second. Throw queues items, Release launches them once the body faces the
 * throw or time runs out, and Launch turns each into a Loose entry. Floor and Fall step those
 * entries until Take picks them up. UseAnvil records the static openAnvil, which AnvilTaken reads
 * to wear or break that anvil.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved
{
    public partial class DungeonWorld : MonoBehaviour
    {
        /// <summary>The bite. The crumbs fly out of the mouth the count of times we eat.</summary>
        private void Bite(int n)
        {
            // Copper takes its own path: a crunch from six variants and one crumb per bite, with
            // none of the food clips.
            if (eatingCopper)
            {
                CopperSound("crunch", 6, 0.55f, 0.8f, 1f);
                for (int i = 0; i < n; i++) AddCrumb();
                return;
            }
            var clips = MCSurvival.EatClips;
            // Drinking uses the drink clip; otherwise a random eat clip, or null if none are
            // loaded. The integer Random.Range(0, 2) gives 0 or 1, so volume is 0.5 or 1.0. Pitch
            // is 1 plus 0.2 times the difference of two uniform values, so 0.8 to 1.2.
            var clip = drinking ? drink : (clips.Count > 0 ? clips[UnityEngine.Random.Range(0, clips.Count)] : null);
            PlayLoose(clip, 0.5f + 0.5f * UnityEngine.Random.Range(0, 2),
                (UnityEngine.Random.value - UnityEngine.Random.value) * 0.2f + 1f);
            // Drinking makes no crumbs.
            if (!drinking) for (int i = 0; i < n; i++) AddCrumb();
        }

        /// <summary>A rusting sound from the metal's own folder, if it has one.</summary>
        private void CopperSound(string name, int variants, float vol, float pitchMin, float pitchMax)
        {
            // With no clip found for this name the call is silent.
            var clip = CuprumBody.Sound(name, variants);
            if (clip != null) PlayLoose(clip, vol, UnityEngine.Random.Range(pitchMin, pitchMax));
        }
        private void Finish(ENT_Player pl)
        {
            var it = eating;
            var hand = it.handItemAsset;
            if (eatingCopper)
            {
                // Consume can discard the item or swap its asset, so the id is read before it
                // runs.
                bool copper = MCItems.IdOf(it) == "copper_ingot";
                // eatingCopper is still set here, so Bite takes its copper path and throws 16
                // crumbs.
                Bite(16);
                CopperSound("break", 4, 0.8f, 0.9f, 1.1f);
                CopperSound("settle", 1, 0.5f, 0.9f, 1f);
                StopEating();
                eatingCopper = false;
                // A failure in Consume is only logged; the copper effect below is still applied.
                try { Consume(it, hand); } catch (Exception e) { Plugin.Log.LogWarning("[dungeon] copper " + it.prefabName + ": " + e); }
                CuprumBody.Take(pl, copper);
                return;
            }
            // The ordinary path: 16 crumbs and a burp pitched between 0.9 and 1.0.
            Bite(16);
            PlayLoose(MCSurvival.Burp, 0.5f, 0.9f + UnityEngine.Random.value * 0.1f);
            StopEating();
            // Effects sit in their own try block, so an exception here still lets the item be
            // consumed below.
            try
            {
                var gm = CL_GameManager.gMan;
                if (hand is HandItem_Food food)
                {
                    pl.AddGripStrength(food.gripAmountAdded, false, false);
                    pl.OnEat("food");
                    pl.Heal(food.healAmount);
                    // Copy gives a separate instance when the JSON round trip works, so Initialize
                    // and Buff act on that instance.
                    var b = Copy(food.buff);
                    if (b != null)
                    {
                        // A food's buff is applied even when useBuff is false; only Initialize
                        // depends on it.
                        if (food.useBuff) b.Initialize();
                        gm.localPlayer.Buff(b);
                    }
                }
                else if (hand is HandItem_Buff sup)
                {
                    // An empty onEatType skips OnEat, but the buffs and the heal still apply.
                    if (!string.IsNullOrEmpty(sup.onEatType)) pl.OnEat(sup.onEatType);
                    var b = Copy(sup.buff);
                    if (b != null) { b.Initialize(); gm.localPlayer.Buff(b); }
                    // Each secondary buff is copied and initialized on its own before being
                    // applied.
                    if (sup.useSecondaryBuffs && sup.secondaryBuffs != null)
                        foreach (var s in sup.secondaryBuffs)
                        {
                            var c = Copy(s);
                            if (c != null) { c.Initialize(); gm.localPlayer.Buff(c); }
                        }
                    pl.Heal(sup.healAmount);
                }
                // Hunger and saturation change only when FoodOf recognises the hand item,
                // whichever branch ran above.
                if (MCSurvival.FoodOf(hand, out int h, out float sat)) MCSurvival.Eat(h, sat);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] eating " + it.prefabName + ": " + e); }
            try { Consume(it, hand); } catch (Exception e) { Plugin.Log.LogWarning("[dungeon] eaten " + it.prefabName + ": " + e); }
            // Marks the save dirty whether or not the effects or Consume threw.
            MCSave.MarkDirty();
            Plugin.Log.LogInfo(string.Format("[dungeon] ate {0} -> food {1}", it.prefabName, MCSurvival.Food));
        }

        /// <summary>
        /// Returns null for null. On a serialization failure it returns the same instance, so
        /// callers cannot count on getting a copy.
        /// </summary>
        private static BuffContainer Copy(BuffContainer b)
        {
            if (b == null) return null;
            try { return JsonUtility.FromJson<BuffContainer>(JsonUtility.ToJson(b)); }
            catch { return b; }
        }

        /// <summary>The bowl leaves your hand.</summary>
        private void Consume(Item it, HandItem hand)
        {
            // The slot is read first because the whole-item branch below puts the converted item
            // back into it.
            int slot = eatSlot;
            int n = MinerInv.Count(it);
            // A food with a used object turns one unit into that object. Otherwise a stack larger
            // than one loses one from its count, and a single item is removed from its slot and
            // discarded.
            if (hand is HandItem_Food produce && produce.usedObject != null)
            {
                // A stack of more than one has a single unit split off, and only that unit is
                // converted; a lone item converts itself.
                var left = n > 1 ? MinerInv.Split(it, 1) : it;
                // Converting the whole item: if a hand holds it, the hand is stashed first.
                if (left == it) { int h = MinerInv.HandHolding(it); if (h >= 0) MinerInv.Stash(h); }
                left.SetUsed(true);
                left.SetItemAsset(produce.usedObject);
                // The whole item keeps its old slot. A split unit is inserted anywhere, and a
                // positive return from Insert, taken as the part that did not fit, sends it to the
                // world.
                if (left == it) MinerInv.SetTag(it, slot);
                else if (MinerInv.Insert(left, -1, true) > 0) { MinerInv.EnsureStored(left); MinerInv.DropToWorld(left); }
            }
            else if (n > 1) MCItems.SetCount(it, n - 1);
            else { MinerInv.Slots[slot].Remove(it); MinerInv.Discard(it); }
            // Every branch ends with a sync.
            MinerInv.Sync();
        }

        /// <summary>
        /// A quarter of the texture each way, as a quad. The index says
        /// which one: 0..15 a slice, 16 the whole texture.
        /// </summary>
        private static Mesh CrumbQuad(int i)
        {
            // Up to 17 meshes are built lazily and cached in crumbQuads by index.
            var m = crumbQuads[i];
            if (m != null) return m;
            // Example: i = 6 gives u = (6 % 4) / 4 = 0.5 and v = (6 / 4) / 4 = 0.25, so the UVs
            // span 0.5 to 0.75 across and 0.25 to 0.5 up.
            float s = i == 16 ? 1f : 0.25f;
            float u = i == 16 ? 0f : (i % 4) / 4f, v = i == 16 ? 0f : (i / 4) / 4f;
            m = new Mesh { name = "hnr_crumb" };
            // The quad spans -1 to 1, so the localScale set in Fling is its half-width.
            m.SetVertices(new List<Vector3> {
                new Vector3(-1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, 1, 0), new Vector3(1, -1, 0) });
            m.SetUVs(0, new List<Vector2> {
                new Vector2(u, v), new Vector2(u, v + s), new Vector2(u + s, v + s), new Vector2(u + s, v) });
            // Two triangles, 0-1-2 and 0-2-3, cover the quad.
            m.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            m.RecalculateBounds();
            crumbQuads[i] = m;
            return m;
        }

        private void AddCrumb()
        {
            // With no texture for the food there are no crumbs.
            if (eatTex == null) return;
            var aim = Quaternion.Euler(headPitch, aimYaw, 0f);
            // Spawn point in the aim frame: at eye height, 0.6 ahead, 0.3 to 0.9 below and up to
            // 0.15 to either side.
            var at = pos + Vector3.up * EyeHeight
                + aim * new Vector3((UnityEngine.Random.value - 0.5f) * 0.3f, -UnityEngine.Random.value * 0.6f - 0.3f, 0.6f);
            // Upward speed is 0.1 to 0.2 in the aim frame plus 0.05 world up, then up to 0.04 of
            // sideways jitter and 0.01 more up. The size ends up between 0.05 and 0.1.
            var v = aim * new Vector3((UnityEngine.Random.value - 0.5f) * 0.1f, UnityEngine.Random.value * 0.1f + 0.1f, 0f)
                + Vector3.up * 0.05f;
            v += new Vector3(UnityEngine.Random.Range(-0.04f, 0.04f), 0.01f, UnityEngine.Random.Range(-0.04f, 0.04f));
            Fling(eatTex, at, v, 0.1f * (UnityEngine.Random.value * 0.5f + 0.5f), 0.8f);
        }

        private void Fling(Texture2D tex, Vector3 at, Vector3 v, float size, float shade, int whole = 0)
        {
            if (tex == null) return;
            // Life is counted in ticks. With whole unset it is 4 / (r * 0.9 + 0.1): r = 0 gives 40
            // ticks and r = 1 gives 4. It is never less than 1.
            int life = whole > 0 ? whole : Mathf.Max(1, (int)(4f / (UnityEngine.Random.value * 0.9f + 0.1f)));
            int idx = 16;
            if (whole <= 0)
            {
                // Random.value can be exactly 1, which would floor to 4, so Min clamps it to 3.
                int fx = Mathf.Min(3, (int)Mathf.Floor(UnityEngine.Random.value * 4f));
                int fy = Mathf.Min(3, (int)Mathf.Floor(UnityEngine.Random.value * 4f));
                // fy * 4 + fx picks one of the 16 slices; whole pieces keep 16, the full texture.
                idx = fy * 4 + fx;
            }
            var go = new GameObject("Crumb") { layer = layer };
            go.transform.SetParent(stage, false);
            go.transform.localPosition = at;
            go.transform.localScale = new Vector3(size, size, size);
            go.AddComponent<MeshFilter>().sharedMesh = CrumbQuad(idx);
            var mr = go.AddComponent<MeshRenderer>();
            // One material per texture and shade.
            if (!crumbMats.TryGetValue((tex, shade), out var mat) || mat == null)
                crumbMats[(tex, shade)] = mat = new Material(Shader.Find("Sprites/Default"))
                {
                    name = "hnr_crumb", mainTexture = tex, color = new Color(shade, shade, shade, 1f),
                };
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var c = new Crumb { t = go.transform, p = at, last = at, v = v, life = life };
            // Whole pieces get no gravity and a drag of 1, so they keep their velocity.
            if (whole > 0) { c.fall = 0f; c.drag = 1f; }
            crumbs.Add(c);
        }

        private void Crumbs(float dt)
        {
            // With no crumbs the clock is reset, so the next crumb does not inherit a leftover
            // fraction.
            if (crumbs.Count == 0) { crumbClock = 0f; return; }
            // The clock advances 20 ticks per second and each whole tick runs one step.
            // With dt * 20 = 2.5, two steps run and 0.5 is left as the blend fraction used
            // when drawing.
            crumbClock += dt * 20f;
            while (crumbClock >= 1f)
            {
                crumbClock -= 1f;
                // Going backwards lets RemoveAt run without skipping the next entry.
                for (int i = crumbs.Count - 1; i >= 0; i--)
                {
                    var c = crumbs[i];
                    // Age counts up before the move; a crumb is destroyed on the tick it reaches
                    // its life.
                    if (++c.age >= c.life)
                    {
                        UnityEngine.Object.Destroy(c.t.gameObject);
                        crumbs.RemoveAt(i);
                        continue;
                    }
                    // The previous position is kept so drawing can blend between ticks.
                    c.last = c.p;
                    c.v.y -= c.fall;
                    var nx = c.p + c.v;
                    // The floor is searched from just above the current height at the new x and z.
                    float floor = FloorBelow(nx.x, nx.z, c.p.y + 0.01f);
                    if (SolidAt(nx, new Vector3Int(int.MinValue, 0, 0)) || nx.y < floor)
                    {
                        // Only a falling crumb with a floor found settles 0.01 above it and is
                        // marked grounded; otherwise it stays where it was this tick.
                        if (c.v.y < 0f && floor > float.MinValue) { nx.y = floor + 0.01f; c.v.y = 0f; c.ground = true; }
                        else nx = c.p;
                    }
                    c.p = nx;
                    // After drag, a grounded crumb also keeps only 70% of its horizontal speed
                    // each tick.
                    c.v *= c.drag;
                    if (c.ground) { c.v.x *= 0.7f; c.v.z *= 0.7f; }
                }
            }
            // The camera's rotation in stage space, so every quad faces the camera.
            var rot = Quaternion.Inverse(stage.rotation) * cam.transform.rotation;
            foreach (var c in crumbs)
            {
                c.t.localPosition = Vector3.Lerp(c.last, c.p, crumbClock);
                c.t.localRotation = rot;
            }
        }

        private void ClearCrumbs()
        {
            // Transforms may already be destroyed, hence the null check.
            foreach (var c in crumbs) if (c.t != null) UnityEngine.Object.Destroy(c.t.gameObject);
            crumbs.Clear();
            crumbClock = 0f;
        }

        /// <summary>
        /// An item leaves your hand. It lies where it falls and waits - in a pile
        /// if you leave more than one - and is picked up when you go to where it is.
        /// </summary>
        internal void Throw(Item it)
        {
            // A failure while detaching is only logged; the item is still queued.
            try
            {
                MinerInv.SetTag(it, -100);
                MinerInv.Detach(it);
                foreach (var s in MinerInv.Slots) s.Remove(it);
                MinerInv.Carried.Remove(it);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] throw " + it.prefabName + ": " + e.Message); }
            // The first item of a batch fixes the direction for all of them: mouse yaw if there is
            // a mouse and the inventory screen is closed, else the aim yaw.
            if (throws.Count == 0)
            {
                throwYaw = hasMouseNow && !MinerInvUI.Open ? mouseYawNow : aimYaw;
                throwWait = 0f;
            }
            throws.Add(it);
        }

        /// <summary>What it was handed, thrown where you are looking now.</summary>
        private void Release(float dt, bool now)
        {
            if (throws.Count == 0) return;
            throwWait += dt;
            // It waits until the body faces where the throw ought to go, or a
            // moment has passed.
            if (!now && Mathf.Abs(Mathf.DeltaAngle(bodyYaw, throwYaw)) > 12f && throwWait < 0.35f) return;
            foreach (var it in throws) Launch(it);
            throws.Clear();
            if (!now && mainSpear == null && !Charging) attackTime = 0;
        }

        private void Launch(Item it)
        {
            // Where you are looking, with a little scatter.
            float p = headPitch * Mathf.Deg2Rad, y = throwYaw * Mathf.Deg2Rad;
            float a = UnityEngine.Random.value * Mathf.PI * 2f, r = 0.02f * UnityEngine.Random.value;
            var v = new Vector3(
                Mathf.Sin(y) * Mathf.Cos(p) * 0.3f + Mathf.Cos(a) * r,
                -Mathf.Sin(p) * 0.3f + 0.1f + (UnityEngine.Random.value - UnityEngine.Random.value) * 0.1f,
                Mathf.Cos(y) * Mathf.Cos(p) * 0.3f + Mathf.Sin(a) * r);
            // Starts 0.3 below the eyes. A delay of 40 ticks, two seconds at 20 per second, blocks
            // pickup at first. bob is a random phase for hover and spin.
            var lv = new Loose { item = it, p = pos + Vector3.up * (EyeHeight - 0.3f), v = v,
                delay = 40, bob = UnityEngine.Random.value * Mathf.PI * 2f };
            // last equals p so the first drawn frame does not blend from the origin.
            lv.last = lv.p;
            loose.Add(lv);
            Show(lv);
            MCSave.MarkDirty();
        }

        private void Show(Loose l)
        {
            // Show rebuilds from scratch, so it is safe to call again after a partial pickup.
            if (l.t != null) UnityEngine.Object.Destroy(l.t.gameObject);
            var go = new GameObject("Loose") { layer = layer };
            go.transform.SetParent(stage, false);
            l.t = go.transform;
            // Mite items get the mite model; if BuildMite returns null they fall back to the item
            // visuals.
            if (Endermite.Is(l.item))
            {
                EndermiteLife.Seen(l.item);
                l.idle ??= new MiteIdle();
                l.mite = BuildMite(go.transform, layer, MiteMat(), MiteEyeMat());
                if (l.mite != null) return;
            }
            int n = MinerInv.Count(l.item);
            l.shown = n;
            var icon = MinerItems.Icon(l.item);
            bool block = BlockOf(l.item, out var mesh, out var tex);
            // Block meshes are drawn at 0.25 and flat icons at 0.5.
            float size = block ? 0.25f : 0.5f;
            if (!block) { tex = icon; mesh = icon != null ? ItemMesh(icon) : null; }
            if (mesh == null || tex == null) return;
            // Copies drawn: 1 for one item, 2 for 2 to 16, 3 for 17 to 32, 4 for 33 to 48, 5 above
            // 48.
            int k = n > 48 ? 5 : n > 32 ? 4 : n > 16 ? 3 : n > 1 ? 2 : 1;
            // Seeded from the item's hash, so the same item object gets the same offsets on every
            // rebuild.
            var rng = new System.Random(l.item.GetHashCode());
            Func<float> R = () => (float)rng.NextDouble() * 2f - 1f;
            for (int i = 0; i < k; i++)
            {
                var slice = new GameObject("Copy") { layer = layer };
                slice.transform.SetParent(go.transform, false);
                slice.transform.localScale = Vector3.one * size;
                // The first copy is centred. Blocks are jittered up to 0.3 × size on each axis;
                // flat items get a small x/y jitter and step 0.09375 × size along z per copy.
                slice.transform.localPosition = i == 0 ? Vector3.zero
                    : block ? new Vector3(R(), R(), R()) * 0.15f * size * 2f
                    : new Vector3(R() * 0.15f * 0.5f, R() * 0.15f * 0.5f, i * 0.09375f) * size;
                slice.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = slice.AddComponent<MeshRenderer>();
                mr.sharedMaterial = Mat(tex);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        private void Floor(float dt)
        {
            // Same 20-per-second clock as the crumbs, reset when nothing is loose.
            if (loose.Count == 0) { looseClock = 0f; return; }
            looseClock += dt * 20f;
            while (looseClock >= 1f)
            {
                looseClock -= 1f;
                for (int i = loose.Count - 1; i >= 0; i--)
                {
                    var l = loose[i];
                    // fly ≥ 0 marks an item already taken that is flying to the player; after 3
                    // ticks its visual is removed. Take has cleared its item, so nothing is
                    // discarded.
                    if (l.fly >= 0)
                    {
                        if (++l.fly >= 3) { if (l.t != null) UnityEngine.Object.Destroy(l.t.gameObject); loose.RemoveAt(i); }
                        continue;
                    }
                    // Held entries are frozen, and their delay is held at 40 or more.
                    if (l.held) { l.last = l.p; l.delay = Mathf.Max(l.delay, 40); continue; }
                    // An item below VoidY is destroyed and discarded from the inventory.
                    if (l.p.y < VoidY)
                    {
                        if (l.t != null) UnityEngine.Object.Destroy(l.t.gameObject);
                        try { MinerInv.Discard(l.item); } catch { }
                        loose.RemoveAt(i);
                        continue;
                    }
                    l.last = l.p;
                    l.age++;
                    if (l.delay > 0) l.delay--;
                    // When LooseInFluid returns false the entry is removed and discarded, just
                    // like a fall into the void.
                    if (!LooseInFluid(l))
                    {
                        if (l.t != null) UnityEngine.Object.Destroy(l.t.gameObject);
                        try { MinerInv.Discard(l.item); } catch { }
                        loose.RemoveAt(i);
                        continue;
                    }
                    Fall(l);
                    // still counts ticks spent grounded with horizontal speed under 0.01 (squared,
                    // 1e-4) and resets on any other tick.
                    l.still = l.ground && new Vector2(l.v.x, l.v.z).sqrMagnitude < 1e-4f ? l.still + 1 : 0;
                    // Horizontal drag is 0.98 in the air and 0.588 on the ground; vertical drag is
                    // always 0.98.
                    float drag = l.ground ? 0.98f * 0.6f : 0.98f;
                    l.v.x *= drag;
                    l.v.z *= drag;
                    l.v.y *= 0.98f;
                    // Close enough to the body, it is picked up.
                    if (l.delay == 0 && !leaving
                        && l.p.x + 0.125f > pos.x - Half - 1f && l.p.x - 0.125f < pos.x + Half + 1f
                        && l.p.z + 0.125f > pos.z - Half - 1f && l.p.z - 0.125f < pos.z + Half + 1f
                        && l.p.y + 0.25f > pos.y - 0.5f && l.p.y < pos.y + Height + 0.5f)
                        Take(l);
                }
                // TomeTick runs once per whole tick, after every entry has moved.
                TomeTick();
            }
            // Between ticks: everything is drawn where it is on its way.
            TomePose(dt);
            foreach (var l in loose)
            {
                // Held entries are placed elsewhere, not here.
                if (l.t == null || l.held) continue;
                if (l.fly >= 0)
                {
                    // s runs from 0 to 1 over 3 ticks, and squaring it speeds up the flight.
                    // Example: fly 1, clock 0.5 gives s 0.5, so 25% of the way to 0.81 above pos.
                    float s = (l.fly + looseClock) / 3f;
                    l.t.localPosition = Vector3.Lerp(l.from, pos + Vector3.up * 0.81f, s * s);
                }
                else if (l.mite != null)
                {
                    // The returned flags: bit 1 plays a say sound, bit 2 a step sound.
                    int ev = l.idle.Update(dt);
                    l.t.localPosition = Vector3.Lerp(l.last, l.p, looseClock);
                    l.t.localRotation = Quaternion.Euler(0f, l.idle.yaw, 0f);
                    PoseMite(l.mite, l.idle.Wag);
                    if ((ev & 1) != 0) PlayAt(EndRot.Clip("say", 4), l.p, 0.35f, UnityEngine.Random.Range(1.05f, 1.35f));
                    if ((ev & 2) != 0) PlayAt(EndRot.Clip("step", 4), l.p, 0.2f, UnityEngine.Random.Range(1.1f, 1.3f));
                }
                else
                {
                    // Hover swings between 0 and 0.2 and adds 0.25 above p. tick / 10 repeats
                    // every 62.8 ticks, about 3.1 seconds.
                    float tick = l.age + looseClock, hover = Mathf.Sin(tick / 10f + l.bob) * 0.1f + 0.1f;
                    l.t.localPosition = Vector3.Lerp(l.last, l.p, looseClock) + Vector3.up * (hover + 0.25f);
                    // tick / 20 is in seconds, and 57.29578 turns radians into degrees, so
                    // it spins one radian per second. bob gives each item its own starting angle.
                    l.t.localRotation = Quaternion.Euler(0f, tick / 20f * 57.29578f + l.bob * 57.29578f, 0f);
                }
            }
        }

        /// <summary>Kill a single mite lying on the dungeon's own floor: a puff and a sound.</summary>
        internal bool VanishLoose(Item it)
        {
            // Only the first matching entry that is not already flying is removed; returns false
            // when none matches.
            for (int i = 0; i < loose.Count; i++)
            {
                var l = loose[i];
                if (l.item != it || l.fly >= 0) continue;
                for (int k = 0; k < 12; k++)
                    Puff(l.p + new Vector3(UnityEngine.Random.Range(-0.2f, 0.2f), UnityEngine.Random.Range(0f, 0.3f),
                        UnityEngine.Random.Range(-0.2f, 0.2f)),
                        new Vector3(Gauss() * 0.02f, Gauss() * 0.02f, Gauss() * 0.02f), false);
                PlayAt(EndRot.Clip("kill", 1), l.p, 0.6f, UnityEngine.Random.Range(1.1f, 1.3f));
                if (l.t != null) UnityEngine.Object.Destroy(l.t.gameObject);
                loose.RemoveAt(i);
                try { MinerInv.Discard(it); } catch { }
                MCSave.MarkDirty();
                Plugin.Log.LogInfo("[endermite] one died on the dungeon's floor");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves vertically first, then x and z one axis at a time, against a box 0.25 wide and
        /// 0.25 tall whose base is at p.
        /// </summary>
        private void Fall(Loose l)
        {
            var p = l.p + new Vector3(0f, l.v.y, 0f);
            l.ground = false;
            if (Blocked(p - new Vector3(0.125f, 0f, 0.125f), p + new Vector3(0.125f, 0.25f, 0.125f)))
            {
                // Landing: it rests on the highest top it touches, but is never lifted above where it was.
                if (l.v.y < 0f)
                {
                    float top = float.MinValue;
                    foreach (var c in CollidersIn(p - new Vector3(0.125f, 0f, 0.125f), p + new Vector3(0.125f, 0.25f, 0.125f)))
                        top = Mathf.Max(top, c.max.y);
                    if (top <= l.p.y + 1e-3f) l.p.y = top;
                    l.ground = true;
                }
                // Any vertical block stops vertical motion, rising into a ceiling as well as
                // landing.
                l.v.y = 0f;
            }
            else l.p = p;
            // i takes 0 then 2, so x then z. A blocked axis zeroes only its own velocity, so the
            // item slides along walls.
            for (int i = 0; i < 3; i += 2)
            {
                p = l.p;
                p[i] += l.v[i];
                if (Blocked(p - new Vector3(0.125f, 0f, 0.125f), p + new Vector3(0.125f, 0.25f, 0.125f)))
                {
                    l.v[i] = 0f;
                    continue;
                }
                l.p = p;
            }
        }

        private void ClearLoose()
        {
            // Flying entries already belong to the inventory, so only the others are discarded
            // below.
            TomeOut();
            foreach (var l in loose)
            {
                if (l.t != null) UnityEngine.Object.Destroy(l.t.gameObject);
                if (l.item != null && l.fly < 0) try { MinerInv.Discard(l.item); } catch { }
            }
            loose.Clear();
            looseClock = 0f;
        }

        /// <summary>A loose stack goes into the inventory, as much of it as fits.</summary>
        private void Take(Loose l)
        {
            // Insert's return is taken as the count not stored. Example: stack 10, 6 fit, left 4,
            // and Show redraws it as two copies. If nothing fits it stays on the floor; if all fit
            // it flies to the player with item cleared.
            int before = MinerInv.Count(l.item);
            int left;
            try { left = MinerInv.Insert(l.item, -1, true); }
            catch (Exception e) { Plugin.Log.LogWarning("[dungeon] take " + l.item.prefabName + ": " + e.Message); return; }
            if (left >= before) return;
            PlayLoose(pop, 0.2f, ((UnityEngine.Random.value - UnityEngine.Random.value) * 0.7f + 1f) * 2f);
            MCSave.MarkDirty();
            if (left > 0) { Show(l); return; }
            l.from = l.t != null ? l.t.localPosition : l.p;
            l.fly = 0;
            l.item = null;
        }

        private void OnGUI()
        {
            if (!inside) return;
            // In Unity's GUI a lower depth draws on top, so this sits above the default layer. The
            // black overlay uses fade as alpha and is skipped below 0.001.
            GUI.depth = -1100;
            DrawEye();
            DrawEffectsHud();
            DrawRingBar();
            DrawAir();
            if (fade <= 0.001f) return;
            var old = GUI.color;
            GUI.color = new Color(0, 0, 0, fade);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>The anvil's own three: work being done, a worse anvil left behind, and one that is gone.</summary>
        private IEnumerator LoadAnvilSounds()
        {
            // The three clips load one after another, each stored through its callback.
            yield return ClipAt(MCData.SoundPath("random_anvil_use"), c => anvilUse = c, false);
            yield return ClipAt(MCData.SoundPath("random_anvil_break"), c => anvilBreak = c, false);
            yield return ClipAt(MCData.SoundPath("random_anvil_land"), c => anvilLand = c, false);
        }

        /// <summary>The way it is turned, as the game's own table names it.</summary>
        private string AnvilFacing()
        {
            return Clockwise(LookDir());
        }

        /// <summary>The real anvil's screen, but every use of it is this dungeon's.</summary>
        private void UseAnvil(Vector3Int c)
        {
            // The lambda stays true only while the player is inside, this anvil is the open one,
            // and its cell still exists as an anvil.
            openAnvil = c;
            MinerInvUI.OpenAnvil(() => inside
                && openAnvil == c && cells.TryGetValue(c, out var cl) && DungeonAnvil.Is(cl.id));
        }
        /// <summary>
        /// openAnvil is static, so it is shared between world instances.
        /// </summary>
        internal static void AnvilClosed() { openAnvil = null; }
        /// <summary>One use of the anvil: now and then it wears, or breaks.</summary>
        internal static void AnvilTaken()
        {
            // Does nothing unless a world exists, an anvil is open and its cell still holds an
            // anvil.
            var w = Dungeon.World;
            if (w == null || openAnvil == null || !w.cells.TryGetValue(openAnvil.Value, out var cl)
                || !DungeonAnvil.Is(cl.id)) return;
            var c = openAnvil.Value;

            // Sounds play from the block's centre.
            var at = c + Vector3.one * 0.5f;
            // A 12% chance to wear. With no worse stage the anvil is removed, plays the break
            // sound and returns without the use sound.
            if (UnityEngine.Random.value < 0.12f)
            {
                var worse = DungeonAnvil.Worse(cl.id);
                if (worse == null) { w.Unraise(c); w.UpdateAround(c); w.Changed(c);
                    w.PlayAt(w.anvilBreak, at, AnvilVol, UnityEngine.Random.value * 0.1f + 0.9f); return; }
                w.Degrade(c, cl, worse);
            }
            w.PlayAt(w.anvilUse, at, AnvilVol, UnityEngine.Random.value * 0.1f + 0.9f);
        }

        /// <summary>The anvil becomes its worse self, keeping its state.</summary>
        private void Degrade(Vector3Int c, Cell cl, string worse)
        {
            // The state is saved before Unraise and passed to Raise with the worse id.
            string above = cl.state;
            Unraise(c);
            Raise(c, worse, above);
            Changed(c);
        }
    }
}
