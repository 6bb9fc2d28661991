// Stand-in for the host game's projectiles (Projectile and its kinds): made by a gun (HandItem_Shoot.CreateProjectile),
// they fly each frame along their velocity with gravity, and on the first collider in the way (triggers and the Ignore
// Raycast layer let through) they hit it (OnCollisionHit, then CreateHitEffect): damage to what can be hurt, a push,
// the stuck rebar left behind.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    /// <summary>What is left where a projectile hits things with a tag.</summary>
    [Serializable]
    public class HitEffect
    {
        public string tag = "";
        public GameObject effect;
        public List<AudioClip> hitSounds = new List<AudioClip>();
    }

    public float damage = 10f;
    public string damageType = "projectile";
    /// <summary>What its hurt is tagged with: a projectile's.</summary>
    public List<string> damageTags = new List<string> { "projectile" };
    public float speed = 30f;
    public float gravity = 9.8f;
    public float airResistance;
    public float hitRadius;
    public bool canRicochet;
    public float lifetime = 10f;
    public int maxBounces;
    public float hitForceBase = 1f;
    public float hitForceMultiplier = 0.1f;
    public string hitForceTag = "";
    public LayerMask hitMask = Physics.DefaultRaycastLayers;
    /// <summary>Left where the projectile hits (the stuck rebar).</summary>
    public GameObject hitEffect;
    public GameObject lifetimeBreakEffectPrefab;
    public List<HitEffect> hitEffects = new List<HitEffect>();
    public List<AudioClip> hitSound = new List<AudioClip>();
    public GameEntity owner;
    public Item sourceItem;

    Vector3 velocity;
    float age;
    bool hasHitSurface;
    bool hasKilled;
    readonly List<GameObject> ignore = new List<GameObject>();
    readonly List<Collider> hitThis = new List<Collider>();

    public void Initialize(Vector3 startVelocity, GameEntity shooter, Item item)
    {
        velocity = startVelocity;
        owner = shooter;
        sourceItem = item;
        if (shooter != null) AddIgnore(shooter.gameObject);
        if (velocity != Vector3.zero) transform.rotation = Quaternion.LookRotation(velocity);
    }

    public void AddIgnore(GameObject go)
    {
        if (go != null && !ignore.Contains(go)) ignore.Add(go);
    }

    public bool HasHitSurface()
    {
        return hasHitSurface;
    }

    public virtual void Update()
    {
        float dt = Time.deltaTime;
        age += dt;
        if (age > lifetime)
        {
            if (lifetimeBreakEffectPrefab != null) Instantiate(lifetimeBreakEffectPrefab, transform.position, transform.rotation);
            Destroy(gameObject);
            return;
        }
        velocity += Vector3.down * gravity * dt;
        Vector3 step = velocity * dt;
        float dist = step.magnitude;
        if (dist > 0f)
        {
            foreach (RaycastHit h in Physics.RaycastAll(transform.position, step / dist, dist, hitMask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || Ignored(h.collider)) continue;
                ObjectTagger tagger = h.collider.GetComponentInParent<ObjectTagger>();
                bool again = hitThis.Contains(h.collider);
                hitThis.Add(h.collider);
                OnCollisionHit(h, tagger, again, hasKilled);
                return;
            }
        }
        transform.position += step;
        if (velocity != Vector3.zero) transform.rotation = Quaternion.LookRotation(velocity);
    }

    bool Ignored(Collider c)
    {
        foreach (GameObject g in ignore)
            if (g != null && c.transform.IsChildOf(g.transform)) return true;
        return false;
    }

    /// <summary>The projectile meets a collider: hurts it, pushes it, leaves its effect, and stops.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnCollisionHit(RaycastHit hit, ObjectTagger tagger, bool hasHitThis, bool hasKilled)
    {
        transform.position = hit.point;
        Damageable target = hit.collider != null ? hit.collider.GetComponentInParent<Damageable>() : null;
        if (target != null && !hasHitThis)
        {
            Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(damage, damageType, damageTags, owner);
            info.position = hit.point;
            info.direction = velocity.normalized;
            target.Damage(info);
            GameEntity e = target as GameEntity;
            if (e != null)
            {
                if (e.dead) this.hasKilled = true;
                e.AddForceAtPosition(velocity * hitForceMultiplier + velocity.normalized * hitForceBase, hit.point, hitForceTag);
            }
        }
        else hasHitSurface = true;
        HitEffect effect = null;
        if (tagger != null)
            foreach (HitEffect he in hitEffects)
                if (he != null && tagger.HasTag(he.tag)) { effect = he; break; }
        CreateHitEffect(hit, effect);
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void CreateHitEffect(RaycastHit hit, HitEffect effect)
    {
        GameObject made = effect != null && effect.effect != null ? effect.effect : hitEffect;
        if (made == null) return;
        Quaternion rot = velocity != Vector3.zero ? Quaternion.LookRotation(velocity) : transform.rotation;
        GameObject go = Instantiate(made, hit.point, rot);
        if (hit.collider != null && hasHitSurface) go.transform.SetParent(hit.collider.transform, true);
    }
}

/// <summary>A rebar that comes back to the thrower.</summary>
public class Projectile_ReturnRebar : Projectile
{
    /// <summary>Its push on what it passes, in the game's velocity units (metres a second over 175), as a blow's.</summary>
    public float returnHitForce = 0.2f;
    public float returnHitUpForce = 0.04f;
}
