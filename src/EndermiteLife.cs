using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace HerobrineNotRemoved
{
    //An endermite's clock: once out of the chamber it has thirty seconds. The time left is written
    //onto the item every second, so finding the item again picks the clock up where it was.
    internal static class EndermiteLife
    {
        internal const float Span = 30f;
        const string Key = "hnrlife";

        sealed class Life
        {
            public Item item;
            public float left;
        }

        static readonly List<Life> living = new List<Life>();
        static float discoverIn = -1f;
        static float writeIn;

        static Life Find(Item it)
        {
            for (int i = 0; i < living.Count; i++)
                if (living[i].item == it) return living[i];
            return null;
        }

        //a live one taken out of the chamber: it has begun
        internal static void Start(Item it)
        {
            // Ignored when already tracked, so a second Start can't reset the clock.
            if (!Endermite.Is(it) || it.hasBeenDestroyed || Find(it) != null) return;
            living.Add(new Life { item = it, left = Span });
            Plugin.Log.LogInfo($"[endermite] out of the chamber: {Span:0}s to live ({living.Count} out)");
        }

        //a live one already around: its clock comes from the item, or starts full
        internal static void Seen(Item it)
        {
            // Items EndRot holds are skipped and get no clock here.
            if (!Endermite.Is(it) || it.hasBeenDestroyed || EndRot.Holds(it) || Find(it) != null) return;
            float left = Span;
            var stored = MCItems.Data(it, Key);
            if (!string.IsNullOrEmpty(stored) && float.TryParse(stored, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float parsed)) left = Mathf.Clamp(parsed, 0.5f, Span);
            living.Add(new Life { item = it, left = left });
        }

        internal static (float left, float total)? Of(Item it)
        {
            var l = Find(it);
            if (l == null)
            {
                Seen(it);
                l = Find(it);
            }
            // Null only when the item is no endermite or can't be tracked; left never reads below
            // 0.
            return l == null ? ((float, float)?)null : (Mathf.Max(0f, l.left), Span);
        }

        internal static bool Dying(Item it) => Endermite.Is(it) && Find(it) != null;

        internal static void Settle()       //a new run: empty, and look for the items a second later
        {
            living.Clear();
            // Discovery waits a second after a new run starts.
            discoverIn = 1f;
        }

        //the time left, written onto each item
        internal static void WriteAll()
        {
            foreach (var l in living)
                if (l.item != null && !l.item.hasBeenDestroyed)
                    l.item.SetFirstDataStringsofType(Key, l.left.ToString("0.#", CultureInfo.InvariantCulture));
        }

        internal static void Tick(float dt)
        {
            // discoverIn is -1 at rest, so discovery runs once per Settle only.
            if (discoverIn > 0f && (discoverIn -= dt) <= 0f) Discover();
            if ((writeIn -= dt) <= 0f) { writeIn = 1f; WriteAll(); }
            // Walks backward so RemoveAt leaves the indices yet to visit unchanged.
            for (int i = living.Count - 1; i >= 0; i--)
            {
                var l = living[i];
                if (l.item == null || l.item.hasBeenDestroyed) { living.RemoveAt(i); continue; }
                l.left -= dt;
                if (l.left > 0f) continue;
                //out of time, but one held in a hand that is in use waits until it is let go
                HandItem held = null;
                // A failing GetHandItem is treated as not held.
                try { held = l.item.GetHandItem(); } catch { }
                // left keeps falling below zero while held in use; it dies on the first tick after
                // release.
                if (held != null && held.used) continue;
                living.RemoveAt(i);
                Die(l.item);
            }
        }

        static void Discover()
        {
            foreach (var slot in MinerInv.Slots)
                foreach (var it in slot) Seen(it);
            foreach (var it in MinerInv.Carried) Seen(it);
        }

        //the clock ran out: gone from the dungeon, from the world, or from the inventory
        static void Die(Item it)
        {
            try
            {
                // Each place is tried in turn, and the first that owns the item ends the death.
                if (Dungeon.Vanish(it)) return;
                if (EndermiteWorld.ByItem.TryGetValue(it, out var mite) && mite != null && mite.isActiveAndEnabled)
                {
                    mite.Die();
                    return;
                }
                bool carried = MinerInv.Carried.Remove(it);
                foreach (var s in MinerInv.Slots)
                    carried |= s.Contains(it);
                // Found nowhere in the inventory: nothing is discarded and no sound plays.
                if (!carried && MinerInv.HandHolding(it) < 0)
                    return;
                MinerInv.Discard(it);
                MinerInv.Rebuild();
                MinerInv.Sync();
                EndRot.Play("kill", 1, 0.30f, 1.25f, 1.45f);
                EndRot.Play("gloop", 5, 0.30f, 1.1f, 1.3f);
                Plugin.Log.LogInfo("[endermite] one died in the inventory");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[endermite] dying: {e.Message}"); }
        }
    }

    //What a mite does while it waits: now and then it turns a little way and chirps.
    internal sealed class MiteIdle
    {
        internal float yaw, age;
        float yawFrom, yawTo, turnAt, sayAt;
        float turnT = -1f;

        internal MiteIdle()
        {
            yaw = UnityEngine.Random.Range(0f, 360f);
            turnAt = UnityEngine.Random.Range(1.5f, 4f);
            sayAt = UnityEngine.Random.Range(2f, 6f);
        }

        //bit 0: time to chirp; bit 1: a turn has begun
        internal int Update(float dt)
        {
            int start = 0;
            age += dt;
            // A new turn is not begun while one is still running; turnT below 0 means idle.
            if (turnT < 0f && age >= turnAt)            //not while a turn is under way
            {
                turnT = 0f;
                yawFrom = yaw;
                yawTo = yaw + UnityEngine.Random.Range(25f, 70f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                start |= 2;
            }
            if (turnT >= 0f)
            {
                // Each turn takes 0.35s, eased with smoothstep, by 25..70 degrees either way.
                turnT += dt / 0.35f;
                float k = Mathf.Clamp01(turnT);
                yaw = Mathf.Lerp(yawFrom, yawTo, k * k * (3f - 2f * k));
                if (turnT >= 1f)
                {
                    turnT = -1f;
                    // The next turn is timed from the end of this one, 2.5..6s later.
                    turnAt = age + UnityEngine.Random.Range(2.5f, 6f);
                }
            }
            if (age >= sayAt)
            {
                sayAt = age + UnityEngine.Random.Range(3f, 8f);
                start |= 1;
            }
            return start;
        }

        //the body's wag phase, faster while turning
        internal float Wag => age * 20f * (turnT >= 0f ? 2.2f : 1f);
    }

    //The mite out in the world: a drawn body on the item's box, idling and chirping.
    public class EndermiteWorld : MonoBehaviour
    {
        internal const float Size = 0.75f, Box = 0.29999998f;
        internal static readonly Dictionary<Item, EndermiteWorld> ByItem = new Dictionary<Item, EndermiteWorld>();
        static Material mat;
        Item_Object io;
        Transform root;
        Transform[] segs;
        MiteIdle idle;
        AudioSource voice;       //its own 3D source, moving with the body

        void OnEnable()
        {
            io = GetComponent<Item_Object>();
            if (io?.itemData == null) return;
            // The latest enabled body for an item takes the map entry.
            ByItem[io.itemData] = this;
            EndermiteLife.Seen(io.itemData);
            if (idle == null) idle = new MiteIdle();
            // Only yaw is kept so the body stands level.
            transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            var rb = GetComponent<Rigidbody>();             //keep the box upright
            if (rb != null) rb.freezeRotation = true;
            if (root == null) Build();
        }

        void OnDisable()
        {
            // Only removes the entry if it still points at this body, so a newer one isn't
            // unmapped.
            if (io?.itemData != null && ByItem.TryGetValue(io.itemData, out var mine) && mine == this)
                ByItem.Remove(io.itemData);
        }

        void Build()
        {
            var tex = DungeonWorld.MiteTex;
            // With no texture the body is left unbuilt, and Build is tried again on the next
            // enable.
            if (tex == null) return;                        //not yet loaded
            if (mat == null) mat = MCItems.TexturedMat(tex);
            root = new GameObject("Mite") { layer = gameObject.layer }.transform;
            root.SetParent(transform, false);
            segs = DungeonWorld.BuildMite(root, gameObject.layer, mat, DungeonWorld.MiteEyeMat());
            voice = gameObject.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 1f;                            //3D with the body moving about it
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = 1f; voice.maxDistance = 14f;
            if (AudioManager.instance != null) voice.outputAudioMixerGroup = AudioManager.instance.gameMixer;
        }

        void LateUpdate()
        {
            if (root == null) return;
            int stir = idle.Update(Time.deltaTime);
            //undo the box's own scale so the drawn body keeps its size
            float boxScale = transform.lossyScale.x;
            // Size 0.75 times 1.25 over the box scale: with box scale 0.5 the root is scaled
            // 1.875.
            root.localScale = Vector3.one * (Size * 1.25f / Mathf.Max(0.0001f, Mathf.Abs(boxScale)));
            // The body sits at the box's base, half of Box below its centre.
            root.SetPositionAndRotation(transform.position + Vector3.down * (Box / 2f),
                Quaternion.Euler(0f, idle.yaw, 0f));
            DungeonWorld.PoseMite(segs, idle.Wag);
            if (voice != null && (stir & 1) != 0)          //a chirp from time to time
            {
                var c = EndRot.Clip("say", 4);
                if (c != null) { voice.pitch = UnityEngine.Random.Range(1.05f, 1.35f); voice.PlayOneShot(c, 0.35f); }
            }
            if (voice != null && (stir & 2) != 0)          //and a footstep when it turns
            {
                var c = EndRot.Clip("step", 4);
                if (c != null) { voice.pitch = UnityEngine.Random.Range(1.1f, 1.3f); voice.PlayOneShot(c, 0.25f); }
            }
        }

        //its clock ran out where it lay: a puff of smoke and the body goes
        internal void Die()
        {
            var at = transform.position;
            //the smoke frames played in reverse
            var last = HerobrineFX.GenericFrames;
            if (last != null && last.Length > 0)
            {
                var back = new Sprite[last.Length];
                // Copied reversed so the shared frame array is left in its order.
                for (int i = 0; i < last.Length; i++) back[i] = last[last.Length - 1 - i];
                for (int i = 0; i < 10; i++)
                {
                    var v = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(0.2f, 1f),
                        UnityEngine.Random.Range(-1f, 1f)) * 0.04f * 1.25f;
                    MCSpriteParticle.Spawn(back, at + UnityEngine.Random.insideUnitSphere * 0.15f * 1.25f,
                        v, -0.02f, 0.9f, UnityEngine.Random.Range(14, 22), 0.15f, Color.white);
                }
            }
            var clip = EndRot.Clip("kill", 1);
            // Played at a point, since the body and its source are about to be destroyed.
            if (clip != null) AudioSource.PlayClipAtPoint(clip, at, 0.6f);
            Plugin.Log.LogInfo("[endermite] one died where it lay");
            if (io?.itemData != null) ByItem.Remove(io.itemData);
            Destroy(gameObject);
        }
    }
}
