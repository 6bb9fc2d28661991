/*
 * Moves a shard under 60% gravity with a constant spin, shrinks it 8% per frame in its last 0.4 s,
 * then destroys it after 1.1 s, freeing ownMat.
 */
using UnityEngine;

namespace HerobrineNotRemoved;

// A shard: a short arc, a quick spin, gone.
public class PickaxeShard : MonoBehaviour
{
    internal Vector3 velocity;
    internal Material ownMat;
    private float life = 1.1f;

    private void OnDestroy()
    {
        if (ownMat != null) Destroy(ownMat);
    }

    private void Update()
    {
        float dt = UnityEngine.Time.deltaTime;
        velocity += Physics.gravity * 0.6f * dt;
        transform.position += velocity * dt;
        transform.Rotate(300f * dt, 200f * dt, 0f);
        life -= dt;
        if (life <= 0f) Destroy(gameObject);
        else if (life < 0.4f) transform.localScale *= 0.92f;
    }
}
