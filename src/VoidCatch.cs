using UnityEngine;

namespace HerobrineNotRemoved {
    // Sends a player who falls into the trigger back to the respawn point.
    public class VoidCatch : MonoBehaviour {
        public Transform respawn;

        /// <summary>
        /// Any collider under a player counts; with no respawn set the trigger does nothing.
        /// </summary>
        private void OnTriggerEnter(Collider other) {
            if (respawn == null) return;
            ENT_Player pl = other.GetComponentInParent<ENT_Player>();
            if (pl != null) pl.Teleport(respawn.position, respawn.rotation, false);
        }
    }
}
