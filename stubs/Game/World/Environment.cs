// Stand-in for the host game's world objects: CL_Prop (a breakable prop entity) and the ENV_* machines: the Rho
// altar, the roach trader, ropes, the radio, vending machines and their slots, the barterer and the artifact
// device. Plain: they keep their state and call what the game would; nothing is drawn or heard.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class CL_Prop : GameEntity
{
    public GameObject breakEffect;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Damage(Damageable.DamageInfo info)
    {
        return base.Damage(info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(string type, Damageable.DamageInfo damageInfo)
    {
        if (breakEffect != null) Instantiate(breakEffect, transform.position, transform.rotation);
        base.Kill(type, damageInfo);
        // broken, it is gone
        Destroy(gameObject);
    }
}

public class ENV_RhoAltar : MonoBehaviour
{
    /// <summary>An item tag the altar takes, what it is worth, and what it pays.</summary>
    [Serializable]
    public class SacrificeTag
    {
        public string name;
        public string itemTag;
        public int value;
        public List<GameObject> directPayment = new List<GameObject>();
        public UnityEvent payEvent = new UnityEvent();
    }

    public List<SacrificeTag> sacrifices = new List<SacrificeTag>();
    public Transform spawnPosition;
    public AudioClip acceptSound;
    public List<AudioClip> acceptSounds = new List<AudioClip>();
    public AudioClip denySound;
    public AudioClip recieveSound;
    public int total;
    /// <summary>Its mouth: an item that comes into this trigger box is laid on the altar, once each time it comes in.</summary>
    public BoxCollider zone;
    HashSet<Item_Object> inside = new HashSet<Item_Object>();
    readonly Collider[] hits = new Collider[64];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
    }

    void Update()
    {
        if (zone == null) return;
        Transform t = zone.transform;
        int n = Physics.OverlapBoxNonAlloc(t.TransformPoint(zone.center), Vector3.Scale(zone.size, t.lossyScale) / 2f, hits, t.rotation);
        var now = new HashSet<Item_Object>();
        for (int i = 0; i < n; i++)
        {
            Item_Object io = hits[i].GetComponentInParent<Item_Object>();
            if (io != null) now.Add(io);
        }
        HashSet<Item_Object> was = inside;
        inside = now;
        foreach (Item_Object io in now)
            if (!was.Contains(io) && io != null) CheckItemObject(io);
    }

    /// <summary>An item laid on the altar: taken when one of its tags is wanted, else refused.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CheckItemObject(Item_Object item)
    {
        if (item == null || item.itemData == null) return false;
        SacrificeTag s = sacrifices.Find(x => x != null && item.itemData.HasTag(x.itemTag));
        if (s == null)
        {
            if (denySound != null) AudioManager.PlaySound(denySound, transform.position);
            return false;
        }
        total += s.value;
        s.payEvent?.Invoke();
        if (acceptSound != null) AudioManager.PlaySound(acceptSound, transform.position);
        Destroy(item.gameObject);
        return true;
    }
}

public class ENV_RoachTrader : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
    }
}

public class ENV_Rope_Node
{
    public Vector3 position;
    public Vector3 lastPosition;
}

/// <summary>A hanging rope: a chain of nodes nodeDistance apart, with its handholds under meshRoot.</summary>
public class ENV_Rope : MonoBehaviour
{
    public GameObject meshRoot;
    public float nodeDistance = 0.25f;
    public int nodeCount = 16;
    public List<ENV_Rope_Node> nodes = new List<ENV_Rope_Node>();
    public AudioClip swingAudio01;
    public AudioClip swingAudio02;
    public bool hasCollision = true;

    void Start()
    {
        nodes.Clear();
        for (int i = 0; i < nodeCount; i++)
        {
            Vector3 p = transform.position + Vector3.down * nodeDistance * i;
            nodes.Add(new ENV_Rope_Node { position = p, lastPosition = p });
        }
        SetCollision();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetCollision()
    {
        foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = hasCollision;
    }
}

public class ENV_Radio : MonoBehaviour
{
    public AudioSource aud;
    public AudioClip[] songs = new AudioClip[0];

    void Awake()
    {
        if (aud == null) aud = GetComponent<AudioSource>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Toggle()
    {
        if (aud == null) return;
        if (aud.isPlaying) aud.Stop();
        else
        {
            if (aud.clip == null && songs.Length > 0) aud.clip = songs[UnityEngine.Random.Range(0, songs.Length)];
            aud.Play();
        }
    }
}

/// <summary>A vending machine: Buy takes roaches for the item in a slot.</summary>
public class ENV_VendingMachine : MonoBehaviour
{
    [Serializable]
    public class Slot
    {
        public GameObject item;
        public int price;
    }

    public List<Slot> slots = new List<Slot>();
    public Transform dispensePoint;
    public int credit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Buy(int slot, bool free, bool silent)
    {
        if (slot < 0 || slot >= slots.Count) return;
        Slot s = slots[slot];
        if (!free)
        {
            if (CL_GameManager.GetRoaches(false) < s.price) return;
            CL_GameManager.SetRoaches(CL_GameManager.GetRoaches(false) - s.price, false);
        }
        if (s.item != null)
            Instantiate(s.item, dispensePoint != null ? dispensePoint.position : transform.position, Quaternion.identity);
    }
}

/// <summary>A vending machine's coin slot: using it with a roach in hand pays one in.</summary>
public class ENV_VendingMachine_Slot : MonoBehaviour, Clickable
{
    public bool active = true;
    public ENV_VendingMachine vendingMachine;
    public UnityEvent activeEvent = new UnityEvent();
    public UnityEvent<float> activeEventWithAmount = new UnityEvent<float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CanInteract(Interaction info)
    {
        return active;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Interact(Clickable.InteractionInfo info)
    {
        if (!active) return;
        float amount = 1f;
        if (info != null && float.TryParse(info.interactionString, out float a)) amount = a;
        if (vendingMachine != null) vendingMachine.credit += (int)amount;
        activeEvent?.Invoke();
        activeEventWithAmount?.Invoke(amount);
    }

    public GameObject GetGameObject() => gameObject;

    public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();
}

/// <summary>The bazaar's barterer: items in its input zone are scanned and their worth totalled.</summary>
public class ENV_Barterer : MonoBehaviour
{
    public BoxCollider inputZone;
    public LayerMask mask;
    public int scannedWorth;

    readonly Collider[] hits = new Collider[64];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void ScanForItems()
    {
        scannedWorth = 0;
        if (inputZone == null) return;
        Transform t = inputZone.transform;
        int n = Physics.OverlapBoxNonAlloc(t.position, inputZone.size / 2f, hits, t.rotation, mask);
        var seen = new HashSet<Item>();
        for (int i = 0; i < n; i++)
        {
            Item it = hits[i].GetComponent<Item_Object>()?.itemData;
            if (it != null && seen.Add(it)) scannedWorth += it.worth;
        }
    }
}

/// <summary>An artifact altar: several items on show, taking one takes the others away.</summary>
public class ENV_ArtifactDevice : MonoBehaviour
{
    public List<Item_Object> artifacts = new List<Item_Object>();

    void OnPickup(Item_Object item)
    {
        foreach (Item_Object other in artifacts)
            if (other != null && other != item) Destroy(other.gameObject);
        artifacts.Clear();
    }
}
