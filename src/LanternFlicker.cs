/*
 * Animates the renderer's material by shifting its texture offset each frame, and destroys that
 * material when the object goes.
 */
using UnityEngine;

namespace HerobrineNotRemoved
{
    // steps the lantern texture through three frames, 0.3 s each
    public class LanternFlicker : MonoBehaviour
    {
        private Material mat;

        private void Awake()
        {
            var r = GetComponent<Renderer>();
            if (r != null) mat = r.material;
            if (mat != null) mat.mainTextureScale = Vector2.one;
        }

        private void Update()
        {
            // The frame index is the count of whole 0.3 s steps modulo 3. At Time.time 0.7 that is
            // (int)2.33 % 3 = 2, so the offset is y = -2/3.
            if (mat != null)
                mat.mainTextureOffset = new Vector2(0f, -((int)(Time.time / 0.3f) % 3) / 3f);
        }

        private void OnDestroy()
        {
            if (mat != null) Destroy(mat);
        }
    }
}
