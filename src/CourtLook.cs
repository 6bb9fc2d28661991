using UnityEngine;

namespace HerobrineNotRemoved {
    /// <summary> Pins an FX zone with blend 1 that holds the scene's post-processing to a
    /// neutral look: a copy of the default look with fog cleared. </summary>
    public class CourtLook : MonoBehaviour {
        private FXManager.FXZoneStore zone;

        /// <summary>
        /// Built once; LateUpdate resubmits the same zone every frame.
        /// </summary>
        private void Start() {
            var look = FXManager.fxMan != null ? FXManager.fxMan.defaultLook : null;
            // Round-tripping through JSON makes a separate copy, so edits here leave the default
            // look untouched.
            var data = look != null
                ? JsonUtility.FromJson<FXManager.FXData>(JsonUtility.ToJson(look))
                : new FXManager.FXData();
            // only the general settings and the fog are applied; the fog is cleared
            data.affectLighting = data.affectColor = data.affectHSV = data.affectNoise =
                data.affectScreenWarp = data.affectDust = false;
            data.affectGeneral = true;
            data.affectFog = true;
            // Zero fog colour and multiplier, with affectFog on, actively clears fog rather than
            // just leaving it alone.
            data.fog = data.fogTop = new Color(0, 0, 0, 0);
            data.fogMultiplier = 0f;
            data.fogTwoToneBlend = 0f;
            zone = new FXManager.FXZoneStore { blend = 1f, priority = 45, data = data };
        }

        private void LateUpdate() {
            // The zone is re-enqueued each frame, so the look lasts only while this component
            // updates.
            if (zone != null && FXManager.fxZones != null) FXManager.fxZones.Enqueue(zone, zone.priority);
        }
    }
}
