// Stand-in for the host game's entities: Damageable (and its DamageInfo), GameEntity, AIGameEntity, Denizen and
// the DEN_* creatures, plain: Damage lowers health and kills at none left, Kill kills, Buff takes a buff.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Anything that can be hurt.</summary>
public interface Damageable
{
    bool Damage(Damageable.DamageInfo info);

    /// <summary>One blow: how much, of what kind, where from.</summary>
    [Serializable]
    public class DamageInfo
    {
        public float amount;
        public string type = "";
        public List<string> tags = new List<string>();
        public Vector3 position;
        public Vector3 direction;
        public Vector3 force;
        public float intensity = 1f;
        public bool isLight;
        public GameEntity sourceEntity;
        public GameObject sourceObject;

        public bool HasTag(string tag)
        {
            return tags != null && tags.Contains(tag);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DamageInfo CreateDamageInfo(float amount, string type, List<string> tags = null, GameEntity sourceEntity = null)
        {
            return new DamageInfo
            {
                amount = amount,
                type = type ?? "",
                tags = tags != null ? new List<string>(tags) : new List<string>(),
                sourceEntity = sourceEntity,
                sourceObject = sourceEntity != null ? sourceEntity.gameObject : null,
                position = sourceEntity != null ? sourceEntity.transform.position : Vector3.zero
            };
        }
    }
}

/// <summary>A thing of the world with health: creatures, the player, items lying about.</summary>
public class GameEntity : MonoBehaviour, Damageable
{
    /// <summary>Every entity alive in the scene.</summary>
    public static List<GameEntity> entities = new List<GameEntity>();

    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public bool damageable = true;
    public string entityPrefabID = "";
    public List<BuffContainer> buffs = new List<BuffContainer>();

    /// <summary>What a level saves of an entity.</summary>
    [Serializable]
    public class BaseEntitySaveData
    {
        public string entityID;
        public string entityData;
        public Vector3 position;
        public Quaternion rotation;
    }

    public virtual void OnEnable()
    {
        if (!entities.Contains(this)) entities.Add(this);
    }

    public virtual void OnDisable()
    {
        entities.Remove(this);
    }

    public virtual void OnDestroy()
    {
        entities.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool Damage(Damageable.DamageInfo info)
    {
        if (dead || !damageable || info == null) return false;
        health -= info.amount;
        if (health <= 0f)
        {
            health = 0f;
            Kill(info.type, info);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Kill(string type, Damageable.DamageInfo damageInfo)
    {
        if (dead) return;
        dead = true;
        health = 0f;
    }

    public virtual void AddForce(Vector3 force, string source = "")
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.AddForce(force);
    }

    public virtual void AddForceAtPosition(Vector3 force, Vector3 position, string source = "")
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.AddForceAtPosition(force, position);
    }

    public virtual void Buff(BuffContainer buff)
    {
        if (buff != null) buffs.Add(buff);
    }

    public ObjectTagger GetTagger()
    {
        return GetComponent<ObjectTagger>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual BaseEntitySaveData GetEntitySaveData()
    {
        return new BaseEntitySaveData
        {
            entityID = string.IsNullOrEmpty(entityPrefabID) ? gameObject.name.Replace("(Clone)", "").Trim() : entityPrefabID,
            entityData = "",
            position = transform.localPosition,
            rotation = transform.localRotation
        };
    }

    public virtual void LoadEntitySaveData(BaseEntitySaveData data)
    {
        if (data == null) return;
        if (!string.IsNullOrEmpty(data.entityID)) entityPrefabID = data.entityID;
    }
}

/// <summary>An entity that thinks and moves by itself.</summary>
public class AIGameEntity : GameEntity
{
    /// <summary>Something that can hold the player in place (a tongue, a hand).</summary>
    public interface Grappler
    {
        Grappler.GrappleInfo GetGrappleInfo();

        [Serializable]
        public class GrappleInfo
        {
            public float pullStrength = 1f;
            public bool canEscape = true;
        }
    }

    public bool active = true;
}

/// <summary>A creature of the world.</summary>
public class Denizen : AIGameEntity
{
    /// <summary>Left behind (destroyed) when the creature dies; null leaves the body as it is.</summary>
    public GameObject destroyObject;
    /// <summary>Spawned where the creature dies.</summary>
    public GameObject killSplatter;
    public float attackDamage = 10f;
    public float attackReach = 1.5f;
    public float attackCooldown = 1f;
    float lastAttack = -99f;

    /// <summary>Whether the player is in reach and the creature ready to strike.</summary>
    protected bool PlayerInReach()
    {
        ENT_Player p = ENT_Player.playerObject;
        return !dead && active && p != null && !p.dead && Time.time - lastAttack >= attackCooldown
            && Vector3.Distance(p.transform.position, transform.position) <= attackReach;
    }

    /// <summary>Strikes the player: a blow from this creature, from where it is.</summary>
    protected void HurtPlayer(string type)
    {
        ENT_Player p = ENT_Player.playerObject;
        if (p == null || dead) return;
        lastAttack = Time.time;
        Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(attackDamage, type, new List<string>(), this);
        info.direction = (p.transform.position - transform.position).normalized;
        p.Damage(info);
    }

    /// <summary>A creature that bumps into the player hurts it.</summary>
    protected void HurtOnTouch(Collision collision, string type)
    {
        if (collision == null || collision.gameObject == null || Time.time - lastAttack < attackCooldown) return;
        if (collision.gameObject.GetComponentInParent<ENT_Player>() != null) HurtPlayer(type);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(string type, Damageable.DamageInfo damageInfo)
    {
        if (dead) return;
        base.Kill(type, damageInfo);
        Remains();
    }

    /// <summary>Dead without GameEntity.Kill, as the roach and the bloodbug die in the game.</summary>
    protected void DieOwnWay()
    {
        if (dead) return;
        dead = true;
        health = 0f;
        Remains();
    }

    void Remains()
    {
        if (killSplatter != null) UnityEngine.Object.Instantiate(killSplatter, transform.position, Quaternion.identity);
        if (destroyObject != null) UnityEngine.Object.Destroy(destroyObject);
    }
}

/// <summary>How a creature steers through the air or along the ground.</summary>
public class DenizenMovement_SteeringVehicle : MonoBehaviour
{
    public float maxSpeed = 5f;
    public float maxForce = 10f;
    public float addForceMultiplayer = 1f;
    public LayerMask blockMask = ~0;
}

public class DEN_Roach : Denizen
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(string type, Damageable.DamageInfo info)
    {
        DieOwnWay();
    }
}

public class DEN_Bloodbug : Denizen
{
    public virtual void OnCollisionEnter(Collision collision)
    {
        HurtOnTouch(collision, "bloodbug");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(string type, Damageable.DamageInfo damageInfo)
    {
        DieOwnWay();
    }
}

public class DEN_SlugGrub : Denizen { }
/// <summary>Floats near and bursts, hurting what is around it.</summary>
public class DEN_Gasbag : Denizen
{
    public virtual void Update()
    {
        if (PlayerInReach()) ExplodeScan();
    }

    public void ExplodeScan()
    {
        HurtPlayer("explosion");
        Kill("explosion", null);
    }
}

public class DEN_BasicFlier : Denizen
{
    public virtual void OnCollisionEnter(Collision collision)
    {
        HurtOnTouch(collision, "flier");
    }
}

public class DEN_Drone : Denizen
{
    public virtual void OnCollisionEnter(Collision collision)
    {
        HurtOnTouch(collision, "drone");
    }
}

public class DEN_Hunter : Denizen
{
    public virtual void Update()
    {
        TargetCollisionCheck();
    }

    public void TargetCollisionCheck()
    {
        if (PlayerInReach()) HurtPlayer("hunter");
    }
}

public class DEN_Phage : Denizen
{
    public virtual void Update()
    {
        if (PlayerInReach()) OnAttackHit();
    }

    public void OnAttackHit()
    {
        HurtPlayer("phage");
    }
}

public class DEN_Pseudopod : Denizen
{
    public virtual void Update()
    {
        if (PlayerInReach()) HurtPlayer("pseudopod");
    }
}
public class DEN_EngravedDoor : AIGameEntity { }
public class DEN_Teeth : Denizen { }

public class DEN_Barnacle : Denizen
{
    public UT_AudioClipHandler clipHandler;
    public AIGameEntity.Grappler.GrappleInfo grappleInfo = new AIGameEntity.Grappler.GrappleInfo();
    /// <summary>The part that reaches out with the tongues.</summary>
    public MonoBehaviour tongueInterface;
}

/// <summary>A barnacle's tongues and how they pull.</summary>
public class Barnacle_Tongue_Interface_Module_Basic : MonoBehaviour
{
    [Serializable]
    public class Tongue
    {
        public Transform tongue;
    }

    public List<Tongue> tongues = new List<Tongue>();
    public float pullStrength = 1f;
    public float tongueGravity = 1f;
    public float tongueWiggle = 1f;
}

/// <summary>The face that comes through the walls.</summary>
public class DEN_Face : Denizen
{
    static readonly List<DEN_Face> faces = new List<DEN_Face>();

    public float baseVelocityMult = 1f;
    public DenizenMovement_SteeringVehicle movementModule;
    /// <summary>How long the face stays before it goes.</summary>
    public float lifetime = 60f;
    float age;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        if (movementModule == null) movementModule = GetComponent<DenizenMovement_SteeringVehicle>();
        if (!faces.Contains(this)) faces.Add(this);
    }

    public virtual void Update()
    {
        if (dead || !active) return;
        TargetCollisionCheck();
        age += Time.deltaTime;
        if (age >= lifetime) Despawn();
    }

    public void TargetCollisionCheck()
    {
        if (PlayerInReach()) HurtPlayer("face");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Despawn()
    {
        active = false;
        RemoveFaceInstance(this);
        UnityEngine.Object.Destroy(gameObject);
    }

    public static void RemoveFaceInstance(DEN_Face face)
    {
        faces.Remove(face);
    }
}

/// <summary>The mother: takes items at her trade spot and speaks through a communicator.</summary>
public class DEN_Mother : Denizen
{
    public Transform tradeSpot;
    public GameObject itemInteractor;
    public UT_PsychicCommunicator psychicCommunicator;
    public bool focused;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        focused = false;
    }

    public void EndFocus()
    {
        focused = false;
    }
}

/// <summary>The nightmare on the ladder: there is at most one.</summary>
public class DEN_LadderNightmare : Denizen
{
    static DEN_LadderNightmare instance;

    public virtual void Awake()
    {
        instance = this;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (instance == this) instance = null;
    }
}

/// <summary>The rising mass under the levels: a floor that kills, with its look and its sounds.</summary>
public class DEN_DeathFloor : GameEntity
{
    public static DEN_DeathFloor instance;
    /// <summary>A look that takes the place of the mass's own goo while it is set.</summary>
    public static Texture currentGooVisualOverride;

    [Serializable]
    public class AudioLoop
    {
        public AudioSource audioSource;
        public float volume = 1f;
    }

    public GameObject visualRoot;
    public Texture corruptionTexture;
    public bool setCorruptionHeight = true;
    public UT_AudioClipHandler clipHandler;
    public List<AudioLoop> audiosets = new List<AudioLoop>();
    public float speed = 0.1f;
    bool isActive = true;

    public virtual void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (!isActive) return;
        transform.position += Vector3.up * speed * Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDisable()
    {
        base.OnDisable();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LoadDataFromSave(string data)
    {
        if (float.TryParse(data, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y))
        {
            Vector3 p = transform.position;
            p.y = y;
            transform.position = p;
        }
    }

    public bool IsActive()
    {
        return isActive;
    }

    public void SetActive(bool on)
    {
        isActive = on;
        if (visualRoot != null) visualRoot.SetActive(on);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (instance == this) instance = null;
    }
}
