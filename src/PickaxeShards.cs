/*
 * Adds shard sprites around the sprite of a held pickaxe and makes them wobble. Start finds the
 * tier whose key matches tierKey. LateUpdate then calls Bind until a child SpriteRenderer showing
 * the tier's held sprite is found. Bind then creates one child sprite per tier shard. After that,
 * each frame sets every shard's local position from Perlin noise plus the smoothed movement of the
 * held sprite. It hides the shards whenever that sprite is disabled or shows something else.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HerobrineNotRemoved;

/// <summary>
/// The high execution order makes LateUpdate run after scripts with a lower order, so the shards
/// follow the held sprite's final position in that frame.
/// </summary>
[DefaultExecutionOrder(9200)]
public class PickaxeShards : MonoBehaviour
{
    public string tierKey;
    const float WiggleSpeed = 0.13f, WiggleAmount = 0.2f;
    const float WiggleFrequency = 40f, VelocityAdjust = 0.1f, VelocityDisplace = 1.5f, Amount = 0.5f;
    MinerPickaxe.Tier tier;
    SpriteRenderer itemSr;
    /// <summary>
    /// Each entry stores the renderer, its rest position in local space and its sorting offset.
    /// </summary>
    readonly List<(SpriteRenderer r, Vector3 rest, int order)> shards = new();

    /// <summary>
    /// If no tier has a key equal to tierKey, tier stays null and Bind keeps returning false.
    /// </summary>
    private void Start() => tier = MinerPickaxe.Tiers.Find(t => t.key == tierKey);
    Material HeldMat => tier.heldMat != null ? tier.heldMat : itemSr.sharedMaterial;

    bool Bind()
    {
        // After the first successful bind this returns at once; until then, the search is retried
        // every frame.
        if (itemSr != null) return true;
        if (tier?.shards == null) return false;
        foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
            if (Glint.SourceOf(sr.sprite) == tier.held) { itemSr = sr; break; }
        if (itemSr == null) return false;

        foreach (var (sprite, pos, order) in tier.shards)
        {
            var go = new GameObject("Shard") { layer = itemSr.gameObject.layer };
            go.transform.SetParent(itemSr.transform, false);
            go.transform.localPosition = pos;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sharedMaterial = HeldMat;
            sr.sortingLayerID = itemSr.sortingLayerID;
            // Shards sort relative to the item in steps of 5: order 1 draws at +5 and order -1 at
            // -5.
            sr.sortingOrder = itemSr.sortingOrder + order * 5;
            shards.Add((sr, pos, order));
        }
        // Starting lastPos at the current position makes the first frame's velocity zero instead
        // of a jump.
        lastPos = itemSr.transform.position;
        return true;
    }

    internal const int LayerRoom = 10;
    Vector3 lastPos, smoothedVel;

    void LateUpdate()
    {
        if (!Bind()) return;
        bool fresh = itemSr.enabled && Glint.SourceOf(itemSr.sprite) == tier.held;

        // Velocity of the held sprite in its own local space.
        float dt = Mathf.Max(Time.unscaledDeltaTime, 0.0001f);
        Vector3 vel = itemSr.transform.InverseTransformVector((lastPos - itemSr.transform.position) / dt);
        // The lerp weight is dt·3; at 60 fps this is about 0.05, so the velocity eases in over
        // many frames.
        smoothedVel = Vector3.Lerp(smoothedVel, vel, dt * 3f);
        lastPos = itemSr.transform.position;

        float t = Time.time;
        foreach (var (sr, rest, order) in shards)
        {
            if (sr == null) continue;
            sr.enabled = fresh;
            if (!fresh) continue;

            // The material is assigned again each frame so that a change to tier.heldMat or to the
            // item's material reaches the shards.
            sr.sharedMaterial = HeldMat;

            // The distance from the shard centre scales the velocity push below, so outer shards
            // move more than inner ones.
            Vector3 unit = rest - (Vector3)tier.shardCentre;
            Vector3 wiggle = new(
                Mathf.PerlinNoise(rest.x * WiggleFrequency + t * WiggleSpeed, rest.y * WiggleFrequency) - 0.5f,
                Mathf.PerlinNoise(rest.x * WiggleFrequency + 22.5f, rest.y * WiggleFrequency + 55.55f + t * WiggleSpeed) - 0.5f,
                0f);
            wiggle.x += smoothedVel.x * VelocityAdjust * unit.magnitude * VelocityDisplace;
            wiggle.y += smoothedVel.y * VelocityAdjust * unit.magnitude * VelocityDisplace;
            // Clamp after velocity, not before it - otherwise a fast swing
            // pushes the shards past the limit.
            wiggle = Vector3.ClampMagnitude(wiggle, 5f);

            // The scale is 0.2 × 0.5 = 0.1, so after the clamp to 5 a shard moves at most 0.5
            // local units from its rest position.
            sr.transform.localPosition = rest + wiggle * WiggleAmount * Amount;
        }
    }
}
