// Stand-in for the host game's held items: HandItem (the object a held item shows in the hand, used with the
// hand's button) and its kinds (melee, shooting, pitons, blink eyes, buffs and food, notes, the grappling hook),
// with the hands' own parts (Hand_Base, Hand_SpriteController) and the modules items carry. Plain: Use and
// StopUse do each kind's job as the game does it (a swing hits what is in reach, a gun makes its projectile,
// food heals), so that the patches on them run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>A sticker or skin an item can wear in the hand.</summary>
public class Cosmetic_Item : ScriptableObject
{
    public string id = "";
}

/// <summary>A small extra step an item runs when used.</summary>
[Serializable]
public class SimpleModule
{
    public string name = "";
}

/// <summary>An extra effect where a blow lands.</summary>
[Serializable]
public class HitEffectModule
{
    public struct Desc
    {
        public Transform target;
        public Vector3 position;
        public Vector3 normal;
    }

    public GameObject spawn;

    public virtual void OnHit(ref Desc desc)
    {
        if (spawn != null) UnityEngine.Object.Instantiate(spawn, desc.position, Quaternion.LookRotation(desc.normal == Vector3.zero ? Vector3.forward : desc.normal));
    }
}

/// <summary>The object of a held item: what the hand shows and does with it.</summary>
public class HandItem : MonoBehaviour
{
    public Item item;
    public ENT_Player.Hand hand;
    public Animator anim;
    public bool used;
    public bool canUseWhileHanging;
    public bool useSprintViewSway = true;
    public List<string> useStats = new List<string>();
    public List<Item_InteractionModule> interactionModules = new List<Item_InteractionModule>();
    public List<Cosmetic_Item> itemCosmetics = new List<Cosmetic_Item>();
    public List<SimpleModule> simpleUseModules = new List<SimpleModule>();
    public string firstGrabFlag = "";
    public UnityEvent firstGrabEvent = new UnityEvent();
    public UnityEvent itemUseEvent = new UnityEvent();
    protected bool inUse;

    public virtual void OnEnable()
    {
    }

    public virtual void Start()
    {
        if (anim == null) anim = GetComponentInChildren<Animator>();
    }

    public virtual void Update()
    {
    }

    public virtual void LateUpdate()
    {
    }

    /// <summary>The hand's button went down.</summary>
    public virtual void Use()
    {
        inUse = true;
        itemUseEvent?.Invoke();
    }

    /// <summary>The hand's button came up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StopUse()
    {
        inUse = false;
    }

    public virtual bool CanDrop(bool pocket = false)
    {
        return !inUse;
    }

    public virtual void OnDrop()
    {
        inUse = false;
    }

    /// <summary>The item is spent: it leaves the hand and is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RemoveItem()
    {
        Inventory inv = Inventory.instance;
        if (inv != null && hand != null)
        {
            for (int i = 0; i < inv.itemHands.Length; i++)
            {
                if (inv.itemHands[i].currentItem != item) continue;
                inv.DestroyItemInHand(i);
                return;
            }
        }
        if (item != null) item.Destroy(true);
    }

    protected ENT_Player Player()
    {
        return hand != null && hand.player != null ? hand.player : ENT_Player.playerObject;
    }

    protected Transform Aim()
    {
        ENT_Player p = Player();
        return p != null && p.cam != null ? p.cam.transform : transform;
    }
}

/// <summary>A swung item (the hammer): a press charges, the release swings and hits what is in reach.</summary>
public class HandItem_Melee : HandItem
{
    /// <summary>What a blow does to things with one of its tags: sound, spark, blood.</summary>
    [Serializable]
    public class HammerHitEffect
    {
        public string tag = "";
        public GameObject hitEffect;
        public Texture decal;
        public List<HitEffectModule> hitEffectModules = new List<HitEffectModule>();
        public string hitAudioSet = "";
        public string lasthitAudioSet = "";
        public bool useLastHitAudio;
        public int bloodSplatterAmount;
        public int chargedExtraBloodSplatterAmount;
        public bool freezeOnHit;
        public float freezeTime = 0.05f;
    }

    public float damage = 1f;
    public float chargeAttackDamage = 3f;
    public float minimumChargeAttackTime = 0.5f;
    public float range = 2f;
    public float sphereCastSize = 0.1f;
    public LayerMask hitMask = ~0;
    public List<string> damageTags = new List<string>();
    public List<HammerHitEffect> hitEffects = new List<HammerHitEffect>();
    public UT_AudioClipHandler aud;
    public string swingAudioName = "hit:swing";
    public string chargeSwingAudioName = "hit:swing-charged";

    bool isCharging;
    bool hasChargedEnough;
    bool hasPlayedChargeStartAudio;
    bool isChargedAttack;
    bool hasHit;
    float chargeStartTime;
    RaycastHit hit;
    ObjectTagger hitTagger;

    public override void Use()
    {
        base.Use();
        isCharging = true;
        hasChargedEnough = false;
        hasPlayedChargeStartAudio = false;
        chargeStartTime = Time.time;
    }

    public override void Update()
    {
        base.Update();
        if (isCharging && !hasChargedEnough && Time.time - chargeStartTime >= minimumChargeAttackTime) hasChargedEnough = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void StopUse()
    {
        base.StopUse();
        if (!isCharging) return;
        isCharging = false;
        StartUse(hasChargedEnough);
    }

    /// <summary>The swing, charged or not: it finds the first thing in reach along the view, then its blow lands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StartUse(bool charged = false)
    {
        isChargedAttack = charged;
        if (anim != null) anim.SetTrigger("Use");
        if (aud != null) aud.PlaySound(charged ? chargeSwingAudioName : swingAudioName);
        Transform aim = Aim();
        hasHit = ENT_Player.CastPastPlayer(aim.position, sphereCastSize, aim.forward, range, hitMask, out hit);
        hitTagger = hasHit ? hit.collider.GetComponentInParent<ObjectTagger>() : null;
        Hit();
    }

    /// <summary>The blow lands on what the swing found.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Hit()
    {
        if (!hasHit) return;
        Transform aim = Aim();
        float amount = isChargedAttack ? chargeAttackDamage : damage;
        Damageable target = hit.collider.GetComponentInParent<Damageable>();
        if (target != null)
        {
            Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(amount, "Melee", damageTags, Player());
            info.position = hit.point;
            info.direction = aim.forward;
            target.Damage(info);
        }
        if (isChargedAttack && hitTagger != null && hitTagger.HasTag("Handhold"))
        {
            CL_Handhold hold = hit.collider.GetComponentInParent<CL_Handhold>();
            if (hold != null)
            {
                hold.HammerIn(0.25f);
                // the hold's own sound: "hit-secure" once it is driven all the way
                if (aud != null) aud.PlaySound(hold.secure ? "hit:hit-secure" : "hit:hit-piton");
            }
        }
        foreach (HammerHitEffect e in hitEffects)
        {
            if (e == null || hitTagger == null || !hitTagger.HasTag(e.tag)) continue;
            if (e.hitEffect != null) UnityEngine.Object.Instantiate(e.hitEffect, hit.point, Quaternion.LookRotation(hit.normal));
            break;
        }
    }
}

public class HandItem_Melee_Rapier : HandItem_Melee
{
}

/// <summary>A thrown or fired item (rebar, flare gun): makes its projectile and sends it along the view.</summary>
public class HandItem_Shoot : HandItem
{
    [Serializable]
    public class ChargeShot
    {
        public float chargeTime;
        public GameObject projectile;
    }

    public GameObject projectile;
    /// <summary>Scales the projectile's own speed.</summary>
    public float shootSpeed = 1f;
    public LayerMask aimMask = ~0;
    public bool useSelfItemAsProjectileHitEffect;
    public string damageBuff = "";
    public float damageBuffMult = 1f;
    public bool shootOnStopUse;
    public bool destroyItemAfterShoot;
    public bool dropOnlyItemAfterShoot;
    public bool canUseUnderwater = true;
    public float initialShotInaccuracy;
    public float addedShotInaccuracy;
    public float maxShotInaccuracyMagnitude;
    public float shotInaccuracyLoseRate;
    public string recoilJumpStat = "";
    public float shootPunchFOV;
    public float primeShake;
    public float recoil;
    public float maxRecoilMagnitude;
    public string recoilBuff = "";
    public float cameraRecoil;
    public float shootStartShake;
    public float shootShake;
    public bool useAmmo;
    public bool useChargeShot;
    public bool allowTwoHandedReload;
    public bool useCustomCrosshair;
    public bool loadedAnimationState;
    public List<ChargeShot> chargeShots = new List<ChargeShot>();
    public string primeAnimationName = "";
    public string useAnimationTriggerName = "";
    public string chargeReloadAnimationName = "";
    public string ammoAnimationIntegerName = "";
    public string maxAmmoBuffMod = "";
    public UnityEvent useEvent = new UnityEvent();
    public UnityEvent reloadEvent = new UnityEvent();
    public UnityEvent shootEvent = new UnityEvent();
    public UnityEvent chargeReloadStartEvent = new UnityEvent();
    public UnityEvent chargeReloadFinishEvent = new UnityEvent();
    public UnityEvent chargeReloadStopEvent = new UnityEvent();
    public UT_AudioClipHandler clipHandler;
    public ParticleSystem tracerParticle;

    bool primed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Use()
    {
        base.Use();
        useEvent?.Invoke();
        if (shootOnStopUse)
        {
            primed = true;
            CL_CameraControl.Shake(primeShake);
        }
        else StartShoot();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void StopUse()
    {
        base.StopUse();
        if (!primed) return;
        primed = false;
        StartShoot();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StartShoot(bool force = false)
    {
        if (used && !force) return;
        CL_CameraControl.Shake(shootStartShake);
        PitonHit();
    }

    /// <summary>The moment of the throw in the hand's animation: the shot goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PitonHit()
    {
        Shoot();
    }

    /// <summary>The shot itself: the projectile goes out, and a spent item leaves the hand.</summary>
    public virtual void Shoot()
    {
        CreateProjectile();
        shootEvent?.Invoke();
        CL_CameraControl.Shake(shootShake);
        ENT_Player p = Player();
        if (p != null && recoil > 0f)
        {
            Vector3 kick = -Aim().forward * recoil;
            p.AddForce(maxRecoilMagnitude > 0f ? Vector3.ClampMagnitude(kick, maxRecoilMagnitude) : kick, "recoil");
        }
        if (destroyItemAfterShoot || dropOnlyItemAfterShoot)
        {
            used = true;
            RemoveItem();
        }
    }

    /// <summary>Ready to shoot again.</summary>
    public void ResetUsedState()
    {
        used = false;
        primed = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Projectile CreateProjectile()
    {
        if (projectile == null) return null;
        Transform aim = Aim();
        GameObject go = UnityEngine.Object.Instantiate(projectile, aim.position + aim.forward * 0.5f, Quaternion.LookRotation(aim.forward));
        Projectile p = go.GetComponent<Projectile>();
        if (p != null) p.Initialize(aim.forward * p.speed * shootSpeed, Player(), useSelfItemAsProjectileHitEffect ? item : null);
        return p;
    }

    public virtual void OnDisable()
    {
        primed = false;
    }
}

/// <summary>A piton: driven into the wall in front, it leaves a handhold there.</summary>
public class HandItem_Piton : HandItem
{
    public GameObject pitonWorldObject;
    public float range = 2f;
    public LayerMask pitonMask = ~0;

    RaycastHit hit;

    public override void Use()
    {
        base.Use();
        if (used) return;
        if (PitonRaycast()) PitonHit();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool PitonRaycast()
    {
        Transform aim = Aim();
        return ENT_Player.CastPastPlayer(aim.position, 0f, aim.forward, range, pitonMask, out hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PitonHit()
    {
        if (pitonWorldObject != null)
            UnityEngine.Object.Instantiate(pitonWorldObject, hit.point, Quaternion.LookRotation(hit.normal));
        used = true;
        RemoveItem();
    }
}

/// <summary>A blink eye: squeezed, it shows where it would send the player; let go, it sends the player there.</summary>
public class HandItem_BlinkEye : HandItem
{
    public float blinkDistance = 10f;
    public LayerMask blinkMask = ~0;
    public GameObject blinkTargetEffect;
    public bool crushOnLastUse = true;
    public SpriteRenderer eyeSprite;
    public AudioSource squeezeAudioSource;
    public float squeezeAudioVolume = 1f;
    public bool useBuff;
    public BuffContainer teleportBuff;
    public int uses = 1;

    Vector3 target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Use()
    {
        base.Use();
        used = true;
        Transform aim = Aim();
        target = ENT_Player.CastPastPlayer(aim.position, 0f, aim.forward, blinkDistance, blinkMask, out RaycastHit h)
            ? h.point - aim.forward * 0.5f
            : aim.position + aim.forward * blinkDistance;
        if (blinkTargetEffect != null) blinkTargetEffect.transform.position = target;
        if (squeezeAudioSource != null) { squeezeAudioSource.volume = squeezeAudioVolume; squeezeAudioSource.Play(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void StopUse()
    {
        base.StopUse();
        if (!used) return;
        used = false;
        ENT_Player p = Player();
        if (p != null) p.Teleport(target, p.transform.rotation, false);
        if (useBuff && teleportBuff != null && p != null) p.AddNewBuff(teleportBuff.CopyBuffContainer());
        // the charges left ride in the item's data ("uses:N"), from one use to the next
        if (item != null && int.TryParse(item.GetFirstDataStringByType("uses"), out int left)) uses = left;
        uses--;
        if (item != null) item.SetFirstDataStringsofType("uses", uses.ToString());
        if (uses <= 0 && crushOnLastUse) Crush();
    }

    public void CancelBlink()
    {
        used = false;
        if (squeezeAudioSource != null) squeezeAudioSource.Stop();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Crush()
    {
        RemoveItem();
    }
}

/// <summary>An item used up for a buff (pills, injectors).</summary>
public class HandItem_Buff : HandItem
{
    public BuffContainer buff;
    public float healAmount;
    public string onEatType = "";
    public bool useSecondaryBuffs;
    public List<BuffContainer> secondaryBuffs = new List<BuffContainer>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Use()
    {
        base.Use();
        if (used) return;
        Activate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Activate()
    {
        used = true;
        ENT_Player p = Player();
        if (p != null)
        {
            if (buff != null) p.AddNewBuff(buff.CopyBuffContainer());
            if (useSecondaryBuffs)
                foreach (BuffContainer b in secondaryBuffs)
                    if (b != null) p.AddNewBuff(b.CopyBuffContainer());
            if (healAmount > 0f) p.Heal(healAmount);
            if (!string.IsNullOrEmpty(onEatType)) p.OnEat(onEatType);
        }
        RemoveItem();
    }
}

/// <summary>The grub: petted, it gives its buff.</summary>
public class HandItem_Buff_Grub : HandItem_Buff
{
    public AudioClip audioClip;
    public AudioClip petClip;
    public AudioClip petFinishClip;
    public float petCooldown = 1f;
    float lastPet = -99f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CanPet()
    {
        return !used && Time.time - lastPet >= petCooldown;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Activate()
    {
        if (!CanPet()) return;
        lastPet = Time.time;
        StartBuff();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StartBuff()
    {
        base.Activate();
    }
}

/// <summary>Food: eaten, it heals, restores grip and may buff; what is left (an empty can) takes its place.</summary>
public class HandItem_Food : HandItem_Buff
{
    public bool useBuff;
    public float gripAmountAdded;
    public Item_Object usedObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Use()
    {
        inUse = true;
        itemUseEvent?.Invoke();
        if (used) return;
        Eat();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Eat()
    {
        used = true;
        ENT_Player p = Player();
        if (p != null)
        {
            p.AddGripStrength(gripAmountAdded, false, false);
            p.OnEat(string.IsNullOrEmpty(onEatType) ? "food" : onEatType);
            if (healAmount > 0f) p.Heal(healAmount);
            if (useBuff && buff != null) p.AddNewBuff(buff.CopyBuffContainer());
        }
        if (usedObject != null && item != null)
        {
            item.SetUsed(true);
            item.SetItemAsset(usedObject);
        }
        else RemoveItem();
    }
}

/// <summary>A note held up to read.</summary>
public class HandItem_Note : HandItem
{
    public SpriteRenderer noteObject;
    public TMPro.TMP_Text text;
}

/// <summary>The grappling hook; what it may bite is told by tags.</summary>
public class HandItem_GrapplingHook : HandItem
{
    public string[] foodTags = new string[0];
    public string[] lesserFoodTags = new string[0];
    public string[] foodBlacklistTags = new string[0];
}

/// <summary>Something worn on a hand (a glove, a watch).</summary>
public class Hand_Base : MonoBehaviour
{
}

/// <summary>Colours a hand's sprites with its grip stamina.</summary>
public class Hand_SpriteController : MonoBehaviour
{
    public Color drainColor = Color.white;
    public Color drainOutlineColor = Color.black;
    public Color outlineMaskColor = Color.white;
    public float stamina = 1f;

    public void SetStaminaInfo(Color drain, Color drainOutline, Color outlineMask, float amount)
    {
        drainColor = drain;
        drainOutlineColor = drainOutline;
        outlineMaskColor = outlineMask;
        stamina = amount;
    }
}
