// Stand-in for the host game's UT_* helper components: chamber loaders, sounds on start, soft parenting, spawners
// (by id and from spawn tables), damage (to the player, by trigger, a damageable part), explosions, trigger zones,
// counters, the psychic communicator, the death goo's controller and the like. Plain: each keeps its state and
// does its one job when the game would call it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>A door into a side chamber: EnterChamber makes one of its chambers and puts the player in it.</summary>
public class UT_ChamberLoader : MonoBehaviour
{
    public List<M_Chamber> chambers = new List<M_Chamber>();
    public bool destroyChamberOnExit = true;
    public bool hideWorldOnLoad;
    public bool teleportPlayerToChamberSpawn = true;
    public UnityEvent enterEvent = new UnityEvent();
    public UnityEvent leaveEvent = new UnityEvent();
    public M_Chamber currentChamber;

    Vector3 returnPosition;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void EnterChamber()
    {
        if (chambers == null || chambers.Count == 0) return;
        M_Chamber prefab = chambers[UnityEngine.Random.Range(0, chambers.Count)];
        if (prefab == null) return;
        currentChamber = Instantiate(prefab.gameObject, transform.position + Vector3.down * 500f, Quaternion.identity).GetComponent<M_Chamber>();
        currentChamber.Initialize(this);
        currentChamber.gameObject.SetActive(true);
        if (hideWorldOnLoad && WorldLoader.instance != null) WorldLoader.instance.gameObject.SetActive(false);
        ENT_Player p = ENT_Player.playerObject;
        if (p != null)
        {
            returnPosition = p.transform.position;
            if (teleportPlayerToChamberSpawn && currentChamber.playerSpawn != null)
                p.transform.position = currentChamber.playerSpawn.position;
        }
        enterEvent?.Invoke();
    }

    public void ExitChamber(M_Chamber chamber)
    {
        if (hideWorldOnLoad && WorldLoader.instance != null) WorldLoader.instance.gameObject.SetActive(true);
        ENT_Player p = ENT_Player.playerObject;
        if (p != null && teleportPlayerToChamberSpawn) p.transform.position = returnPosition;
        if (chamber != null)
        {
            if (destroyChamberOnExit) Destroy(chamber.gameObject);
            else chamber.gameObject.SetActive(false);
        }
        if (currentChamber == chamber) currentChamber = null;
        leaveEvent?.Invoke();
    }
}

public class UT_PlaySoundOnStart : MonoBehaviour
{
    public AudioClip clip;
    public List<AudioClip> clips = new List<AudioClip>();
    public float volume = 1f;
    public float pitch = 1f;
    public float pitchVariance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        AudioClip c = clips != null && clips.Count > 0 ? clips[UnityEngine.Random.Range(0, clips.Count)] : clip;
        if (c != null)
            AudioManager.PlaySound(c, transform.position, volume, pitch + UnityEngine.Random.Range(-pitchVariance, pitchVariance));
    }
}

/// <summary>Follows a parent it is not a child of, keeping the offset it had when set.</summary>
public class UT_SoftParent : MonoBehaviour
{
    public Transform softParent;
    Vector3 localPos;
    Quaternion localRot;

    public void Initialize(Transform parent)
    {
        softParent = parent;
        if (parent == null) return;
        localPos = parent.InverseTransformPoint(transform.position);
        localRot = Quaternion.Inverse(parent.rotation) * transform.rotation;
    }

    void LateUpdate()
    {
        if (softParent == null) return;
        transform.position = softParent.TransformPoint(localPos);
        transform.rotation = softParent.rotation * localRot;
    }
}

/// <summary>Follows another object's position.</summary>
public class UT_TrackObject : MonoBehaviour
{
    public Transform target;

    void LateUpdate()
    {
        if (target != null) transform.position = target.position;
    }
}

/// <summary>Spawns an entity prefab by its id when it starts.</summary>
public class UT_SpawnEntityByID : MonoBehaviour
{
    public string idToSpawn;
    public bool forceKinematicIfRigidbody;
    public GameObject spawned;

    void Start()
    {
        GameObject prefab = CL_AssetManager.GetAssetGameObject(idToSpawn, "");
        if (prefab == null) return;
        spawned = Instantiate(prefab, transform.position, transform.rotation, transform.parent);
        Rigidbody rb = spawned.GetComponent<Rigidbody>();
        if (rb != null && forceKinematicIfRigidbody) rb.isKinematic = true;
    }
}

/// <summary>Spawns a row picked from its spawn table.</summary>
public class UT_SPT_Spawner : MonoBehaviour
{
    public SpawnTable spawnTable;
    public bool spawnOnStart = true;
    public GameObject lastSpawned;

    void Start()
    {
        if (spawnOnStart) Spawn("");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Spawn(string spawnID)
    {
        SpawnTable.SpawnTableAsset row = spawnTable != null ? spawnTable.Pick(spawnID) : null;
        if (row == null || row.prefabs == null || row.prefabs.Count == 0) return;
        GameObject prefab = row.prefabs[UnityEngine.Random.Range(0, row.prefabs.Count)];
        if (prefab != null) lastSpawned = Instantiate(prefab, transform.position, transform.rotation, transform.parent);
    }
}

/// <summary>Switches a face's sprites (eyes, mouth).</summary>
public class UT_FaceController : MonoBehaviour
{
}

/// <summary>Hurts the player when called (a scripted blow).</summary>
public class UT_DamagePlayer : MonoBehaviour
{
    public string type = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DamagePlayer(float amount)
    {
        ENT_Player p = ENT_Player.GetPlayer();
        if (p != null) p.Damage(Damageable.DamageInfo.CreateDamageInfo(amount, type));
    }
}

/// <summary>Hurts what touches its trigger.</summary>
public class UT_DamageTrigger : MonoBehaviour
{
    public float damage = 1f;
    public string type = "";

    void OnTriggerEnter(Collider other)
    {
        Damage(other);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Damage(Collider other)
    {
        GameEntity e = other != null ? other.GetComponentInParent<GameEntity>() : null;
        if (e != null) e.Damage(Damageable.DamageInfo.CreateDamageInfo(damage, type));
    }
}

/// <summary>A damageable part (a tongue, a lock): has its own health and tells listeners.</summary>
public class UT_Damage : MonoBehaviour, Damageable
{
    public float maxHealth = 10f;
    public float health = 10f;
    public string hitParticle = "";
    public Action<float> DamageAction;
    public Action KillAction;

    public bool Damage(Damageable.DamageInfo info)
    {
        if (health <= 0f) return false;
        health -= info.amount;
        DamageAction?.Invoke(info.amount);
        if (health <= 0f) KillAction?.Invoke();
        return true;
    }

    public void ResetHealth()
    {
        health = maxHealth;
    }
}

/// <summary>A blast: hurts and pushes what is within its radius.</summary>
public class UT_Explosion : MonoBehaviour
{
    public float radius = 4f;
    public float damage = 5f;
    public float force = 10f;
    public List<string> damageTags = new List<string>();
    public bool explodeOnStart = true;

    void Start()
    {
        if (explodeOnStart) Explode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Explode()
    {
        var hit = new HashSet<GameEntity>();
        foreach (Collider c in Physics.OverlapSphere(transform.position, radius))
        {
            GameEntity e = c.GetComponentInParent<GameEntity>();
            if (e == null || !hit.Add(e)) continue;
            Vector3 away = e.transform.position - transform.position;
            float falloff = 1f - Mathf.Clamp01(away.magnitude / radius);
            e.Damage(Damageable.DamageInfo.CreateDamageInfo(damage * falloff, "explosion", damageTags));
            e.AddForce(away.normalized * force * falloff, "explosion");
        }
    }
}

/// <summary>The voice in the player's head: says lines.</summary>
public class UT_PsychicCommunicator : MonoBehaviour
{
    public List<string> lines = new List<string>();
    public string lastLine;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Activate()
    {
        foreach (string l in lines) PlayString(l);
    }

    public void PlayString(string line)
    {
        lastLine = line;
        if (CL_UIManager.instance != null) CL_UIManager.SubtitleCreate(line);
    }
}

/// <summary>A trigger that fires its event when the player enters.</summary>
public class UT_TriggerZone : MonoBehaviour
{
    public UnityEvent triggerEvent = new UnityEvent();
    public bool once = true;
    bool fired;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnTriggerEnter(Collider other)
    {
        if (once && fired) return;
        ObjectTagger tag = other != null ? other.GetComponent<ObjectTagger>() : null;
        if (tag == null || !tag.HasTag("Player")) return;
        fired = true;
        triggerEvent?.Invoke();
    }
}

/// <summary>Counts a saved number (a flag's data) and logs it; shown objects can key off it.</summary>
public class UT_SaveDataCounter : MonoBehaviour
{
    public string flagName = "";
    public int count;

    void Start()
    {
        LogData();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LogData()
    {
        if (string.IsNullOrEmpty(flagName)) return;
        int.TryParse(CL_GameManager.GetGameFlag(flagName)?.data, out count);
        count++;
        CL_GameManager.SetGameFlag(flagName, true, count.ToString());
    }
}

/// <summary>Marks what checks the player's inventory (for a required item).</summary>
public class UT_InventoryChecker : MonoBehaviour
{
}

/// <summary>The cursor shown while hovering this thing.</summary>
public class UT_HoverCursor : MonoBehaviour
{
    public Sprite cursor;
}

/// <summary>Counts up and fires its event at the target.</summary>
public class UT_Counter : MonoBehaviour
{
    public int count;
    public int target = 1;
    public UnityEvent reachedEvent = new UnityEvent();

    public void AddCount(int n)
    {
        count += n;
        if (count == target) reachedEvent?.Invoke();
    }
}

/// <summary>Moves the death goo's surface.</summary>
public class UT_GooController : MonoBehaviour
{
    public Transform goo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void MoveToTransformHeight(Transform target)
    {
        if (goo != null && target != null)
            goo.position = new Vector3(goo.position.x, target.position.y, goo.position.z);
    }
}
