// Stand-in for the host game's interaction parts: Clickable (what a hand can use), Interaction (one attempt to
// use it), ObjectTagger (the tags on a thing), Hitbox and ENT_Hitbox (the parts of an entity that take blows).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something a hand can reach for and use.</summary>
public interface Clickable
{
    bool CanInteract(Interaction info);
    void Interact(Clickable.InteractionInfo info);
    GameObject GetGameObject();
    ObjectTagger GetTagger();

    /// <summary>Who uses it, with which hand.</summary>
    public class InteractionInfo
    {
        public ENT_Player player;
        public ENT_Player.Hand hand;
        public string interactionString = "";
    }
}

/// <summary>A hand's attempt to use something, asked before the use.</summary>
public class Interaction
{
    public ENT_Player.Hand curhand;
    public Item item;
    public Clickable target;
}

/// <summary>The tags on a thing ("Handhold", "Damageable", "Prop"...).</summary>
public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public bool HasTag(string tag)
    {
        return tags != null && tags.Contains(tag);
    }

    public bool HasTagInList(IEnumerable<string> list)
    {
        if (list == null || tags == null) return false;
        foreach (string t in list)
            if (tags.Contains(t)) return true;
        return false;
    }

    public void AddTag(string tag)
    {
        if (tags == null) tags = new List<string>();
        if (!tags.Contains(tag)) tags.Add(tag);
    }
}

/// <summary>A part of an entity that stands for it when struck.</summary>
public class Hitbox : MonoBehaviour
{
    public GameEntity entity;

    public GameEntity GetGameEntity()
    {
        return entity != null ? entity : GetComponentInParent<GameEntity>();
    }
}

/// <summary>A hitbox that passes the blows it takes on to its entity, scaled.</summary>
public class ENT_Hitbox : Hitbox, Damageable
{
    public float damageMultiplier = 1f;

    public bool Damage(Damageable.DamageInfo info)
    {
        GameEntity e = GetGameEntity();
        if (e == null || info == null) return false;
        info.amount *= damageMultiplier;
        return e.Damage(info);
    }
}
