using UnityEngine;
using UnityEngine.UI;

namespace HerobrineNotRemoved;

// A quick ease-out swell back to the base scale, then the component removes itself.
public class PickaxeThunk : MonoBehaviour
{
    private Vector3 baseScale;
    private float t;
    /// <summary>
    /// Duration in seconds; named to avoid clashing with UnityEngine.Time.
    /// </summary>
    private const float Time_ = 0.14f;

    private void Start()
    {
        baseScale = transform.localScale;
    }

    private void LateUpdate()
    {
        t += UnityEngine.Time.deltaTime / Time_;
        // Starts 18% oversize and eases back: about 0.18 at t=0, zero at t=1.
        float lift = 0.18f * (1f - MinerPickaxe.EaseOutCubic(t));
        transform.localScale = baseScale * (1f + lift);
        if (t >= 1f)
        {
            transform.localScale = baseScale;
            Destroy(this);
        }
    }
}
