using HarmonyLib;
using Rewired;
using UnityEngine;

namespace HerobrineNotRemoved {
    /// <summary> Watches whether the player sees the figure; once seen long enough, starts the
    /// scripted reaction. </summary>
    public class CourtWatch : MonoBehaviour {
        /// <summary> Where to look, as fractions of the figure's height: chest, head, then shin. </summary>
        private static readonly float[] Heights = { 0.95f, 0.6f, 0.25f };
        private float looked;
        private bool over;

        private void Update() {
            if (over) return;
            var king = KingAudience.Figure;
            var cam = Camera.main;
            var p = ENT_Player.playerObject;
            if (king == null || cam == null || p == null) return;
            // everything blocks the view except the Ignore Raycast layer and the player's own layer
            int mask = ~Physics.IgnoreRaycastLayer & ~(1 << p.gameObject.layer);
            bool sees = false;
            foreach (float h in Heights) {
                // The 0.75 offset lifts every sample point above the figure's base.
                var aim = king.transform.position + Vector3.up * (YellowKing.Height * h + 0.75f);
                var vp = cam.WorldToViewportPoint(aim);
                var to = aim - cam.transform.position;
                // Skips points behind the camera or on or outside the viewport edge.
                if (vp.z <= 0f || vp.x <= 0f || vp.x >= 1f || vp.y <= 0f || vp.y >= 1f) continue;
                // Stopping 0.5 short of the point keeps the figure's own collider from counting as
                // a blocker.
                if (Physics.Raycast(cam.transform.position, to.normalized, to.magnitude - 0.5f, mask,
                        QueryTriggerInteraction.Ignore)) continue;
                sees = true;
                break;
            }
            // a second of seeing in total counts; time spent not seeing him drains it back down
            looked = sees ? looked + SceneClock.Delta : Mathf.Max(0f, looked - SceneClock.Delta);
            if (looked >= 1f) {
                // Set before the coroutine starts so the reaction is started once only.
                over = true;
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(KingAudience.Seen());
            }
        }
    }
}
