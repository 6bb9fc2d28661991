/*
 * Creates a warm-coloured lamp as a child object on Start, then each LateUpdate moves it 1.5 units
 * above the main camera and raises that camera's far clip plane to at least 800.
 */
using UnityEngine;

namespace HerobrineNotRemoved {
    /// <summary> A lamp that travels with the camera. </summary>
    public class CourtLight : MonoBehaviour {
        private CL_Lamp lamp;

        private void Start() {
            var go = new GameObject("Court Light");
            go.transform.SetParent(transform, false);
            lamp = go.AddComponent<CL_Lamp>();
            lamp.lampActive = true;
            lamp.startColor = lamp.color = new Color(1f, 0.93f, 0.75f);
            lamp.bypassLightmap = 1f;
            lamp.emissiveMult = 1f;
            lamp.intensity = 0.9f;
            lamp.range = lamp.curRange = 22f;
        }

        private void LateUpdate() {
            var cam = Camera.main;
            // The move is skipped while no camera is tagged main, since Camera.main is then null.
            if (lamp != null && cam != null) lamp.transform.position = cam.transform.position + Vector3.up * 1.5f;
            // keep the far clip plane at least 800
            if (cam != null && cam.farClipPlane < 800f) cam.farClipPlane = 800f;
        }
    }
}
