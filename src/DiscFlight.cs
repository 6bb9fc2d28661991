using System;
using UnityEngine;

namespace HerobrineNotRemoved {
    /// One disc mid-flight.  It turns back once it has gone far enough or struck something; a
    /// struck disc of a breakable tier loses half a use and shatters on its last.
    public class DiscFlight : MonoBehaviour {
        internal Item item;
        internal string tierKey;
        /// <summary>
        /// Once claimed, the disc has been handed off to a return or a shatter; every entry point
        /// checks it, so that happens once.
        /// </summary>
        internal bool claimed;
        internal int hand = -1;
        private Projectile p;
        private Vector3 start, last;
        private float nextWhoosh;

        private void Start() {
            this.p = this.GetComponent<Projectile>();
            this.start = this.last = this.transform.position;
            this.nextWhoosh = Time.time + 0.12f;
        }

        private void Update() {
            if (this.claimed || this.item == null) return;
            // the disc whooshes through the air
            if (Time.time >= this.nextWhoosh) {
                this.nextWhoosh = Time.time + 0.2f;
                MinerPickaxe.PlayOneOf(MinerPickaxe.SwordSwing, this.transform.position, 0.16f,
                                       UnityEngine.Random.Range(1.7f, 1.95f));
            }
            // 36 is the squared distance.
            if ((this.transform.position - this.start).sqrMagnitude >= 36f)
                this.TurnBack(this.transform.position, MinerDisc.VelocityOf(this.p));   // six units out
        }

        /// <summary>
        /// Kept for OnDestroy, which may run after the transform has moved.
        /// </summary>
        private void LateUpdate() { this.last = this.transform.position; }

        /// Struck something: wear the disc, and bounce it back off the surface.
        internal void Struck(RaycastHit hit) {
            if (this.claimed || this.item == null) return;
            MinerPickaxe.Tier atip = MinerPickaxe.TierByKey(this.tierKey);
            Vector3 vel = MinerDisc.VelocityOf(this.p);
            if (atip != null && !atip.unbreakable) {
                // A strike takes half a use, scaled by WearScale, and never goes below zero.
                float u = Mathf.Max(0f, MinerPickaxe.Uses(this.item) - 0.5f * MCEffects.WearScale(this.item));
                MinerPickaxe.SetUses(this.item, u, atip);
                // The margin absorbs float error in the repeated halving.
                if (u <= 0.001f) {
                    this.claimed = true;            // it shatters instead
                    this.item = null;
                    MinerPickaxe.PlayBreak(hit.point);
                    // Cross with up gives a sideways direction across the flight for the shards.
                    MinerDisc.Shatter(this.tierKey, hit.point, Vector3.Cross(vel, Vector3.up));
                    Destroy(this.gameObject);
                    return;
                }
            }
            // Without a usable normal the disc just reverses.
            Vector3 back = hit.normal.sqrMagnitude > 0.1f ? Vector3.Reflect(vel, hit.normal) : -vel;
            // It starts 0.2 back along its path, off the surface, at 35% of the reflected speed.
            this.TurnBack(hit.point - vel.normalized * 0.2f, back * 0.35f);
        }

        /// The flight's over: the disc's return run takes over from here.
        internal void TurnBack(Vector3 at, Vector3 vel) {
            if (this.claimed || this.item == null) return;
            this.claimed = true;
            Item back = this.item;
            // Cleared before Destroy so OnDestroy doesn't start a second return.
            this.item = null;
            DiscReturn.Begin(back, this.tierKey, at, vel, this.hand);
            Destroy(this.gameObject);
        }

        /// Destroyed mid-flight while the scene still stands: the disc still comes back.
        private void OnDestroy() {
            // An unloading scene gets no return.
            if (this.claimed || this.item == null || !this.gameObject.scene.isLoaded) return;
            try {
                Item back = this.item;
                this.item = null;
                DiscReturn.Begin(back, this.tierKey, this.last != Vector3.zero ? this.last : this.transform.position,
                                 -MinerDisc.VelocityOf(this.p) * 0.3f, this.hand);
            } catch (Exception e) { Plugin.Log.LogWarning($"[disc] flight ended: {e.Message}"); }
        }
    }
}
