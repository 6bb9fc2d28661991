using UnityEngine;

namespace HerobrineNotRemoved
{
    // The portal plane: cycles through the portal frames on its own clock, only while it is visible.
    // One material per plane, its texture (and emission, where the shader has one) set to the current frame.
    public class PortalFX : MonoBehaviour
    {
        /// <summary>
        /// 0.05 s per frame gives 20 frames a second, paced by Time.deltaTime, so it follows the
        /// game's timescale.
        /// </summary>
        const float FrameTime = 0.05f;

        MeshRenderer mr;
        Material mat;
        float clock;
        int frame;

        void Awake()
        {
            mr = GetComponent<MeshRenderer>();
            var frames = HnrBazaar.PortalFrames;
            // With no frames loaded the material gets no texture, and Update never advances.
            mat = MCItems.TexturedMat(frames.Count > 0 ? frames[0] : null, false);
            if (mat.HasProperty("_Emission") && frames.Count > 0) mat.SetTexture("_Emission", frames[0]);
            mr.sharedMaterial = mat;
        }

        void Update()
        {
            var frames = HnrBazaar.PortalFrames;
            // An off-screen plane keeps its frame and clock, so the animation pauses rather than
            // skipping ahead.
            if (frames.Count == 0 || !mr.isVisible) return;
            clock += Time.deltaTime;
            if (clock < FrameTime) return;
            // The clock is reset, not reduced by FrameTime, so one long frame advances only a
            // single step.
            clock = 0f;
            frame = (frame + 1) % frames.Count;
            mat.mainTexture = frames[frame];
            if (mat.HasProperty("_Emission")) mat.SetTexture("_Emission", frames[frame]);
        }

        /// <summary>
        /// This component made the material in Awake, so it destroys it here.
        /// </summary>
        void OnDestroy() { if (mat != null) Destroy(mat); }
    }
}
