// Stand-in for the host game's handholds: CL_Handhold (a thing the player's hand grabs and climbs by, that a
// charged hammer blow secures), CL_Handhold_Rope, HandholdModule and HandholdManager (the kinds of handhold, and
// the handholds of each level as it loads). Plain: a handhold knows which hands hold it and lets them go.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

/// <summary>Something a handhold carries that changes how it behaves.</summary>
[Serializable]
public class HandholdModule
{
    public string name = "";
}

public class CL_Handhold : MonoBehaviour, Clickable
{
    public bool active = true;
    public bool canHammer = true;
    public bool secure;
    public float strainRate = 1f;
    public float jumpMult = 1f;
    public bool dropOnInactive = true;
    public Renderer handholdRenderer;
    public bool useSharedHandholdMaterial = true;
    public GameObject breakObject;
    public List<HandholdModule> modules = new List<HandholdModule>();
    public UnityEvent activeEvent = new UnityEvent();
    public UnityEvent stopEvent = new UnityEvent();
    public UnityEvent hammerEvent = new UnityEvent();

    readonly List<ENT_Player.Hand> holding = new List<ENT_Player.Hand>();
    float hammered;

    public bool CanInteract(Interaction info)
    {
        return active && isActiveAndEnabled;
    }

    /// <summary>A hand takes hold.</summary>
    public virtual void Interact(Clickable.InteractionInfo info)
    {
        if (info != null && info.hand != null && !holding.Contains(info.hand)) holding.Add(info.hand);
        activeEvent?.Invoke();
    }

    /// <summary>A hand lets go.</summary>
    public virtual void StopInteract(ENT_Player p, ENT_Player.Hand dropHand, string s = "")
    {
        holding.Remove(dropHand);
        stopEvent?.Invoke();
    }

    public bool GetHolding()
    {
        holding.RemoveAll(h => h == null || h.handhold != this);
        return holding.Count > 0;
    }

    /// <summary>Every hand on this handhold lets go.</summary>
    public void ForceDropHands()
    {
        foreach (ENT_Player.Hand h in holding.ToArray())
            if (h != null && h.handhold == this) h.DropHand(false);
        holding.Clear();
    }

    /// <summary>How strongly the player jumps off this handhold.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual float GetJumpMult()
    {
        return secure ? jumpMult * 1.25f : jumpMult;
    }

    /// <summary>A hammer blow drives the handhold in by an amount: once driven all the way, it is secure.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HammerIn(float amount)
    {
        if (!canHammer) return;
        hammered += amount;
        if (hammered >= 1f) secure = true;
        hammerEvent?.Invoke();
    }

    public virtual void Update()
    {
        if (!active && dropOnInactive && holding.Count > 0) ForceDropHands();
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public ObjectTagger GetTagger()
    {
        return GetComponent<ObjectTagger>();
    }
}

/// <summary>A handhold along a rope.</summary>
public class CL_Handhold_Rope : CL_Handhold
{
}

/// <summary>The kinds of handhold, and the handholds of each level as it loads.</summary>
public class HandholdManager : MonoBehaviour
{
    [Serializable]
    public class HandholdType
    {
        public string name = "";
        public GameObject prefab;
    }

    public static HandholdManager instance;
    public static readonly List<CL_Handhold> handholds = new List<CL_Handhold>();

    public List<HandholdType> handholdTypes = new List<HandholdType>();

    public virtual void Awake()
    {
        instance = this;
    }

    /// <summary>Takes in the handholds of a level that has just loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadHandholds(GameObject g)
    {
        handholds.RemoveAll(h => h == null);
        if (g == null) return;
        foreach (CL_Handhold h in g.GetComponentsInChildren<CL_Handhold>(true))
            if (!handholds.Contains(h)) handholds.Add(h);
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
