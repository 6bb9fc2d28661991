/*
 * Makes a falling item hover in place. Give attaches the component only when the item has a
 * non-kinematic Rigidbody that uses gravity. Apply then saves the item's damping, turns gravity
 * off and copies damping from MinerPickaxe.FloatBody. When MinerPickaxe.FloatWiggle exists, Apply
 * also moves the visible children into a holder object that carries a copy of that wiggle
 * component. Picking the item up or placing it in the inventory calls Restore, which runs once,
 * puts everything back and removes the component. OnDestroy undoes the holder and the listeners if
 * Restore never ran.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace HerobrineNotRemoved;

// A pulled item that normally falls floats instead, with the game's floating drag and wiggle,
// until it is picked up or put away.
public class ArchieFloat : MonoBehaviour
{
    private Item_Object io;
    private Rigidbody rb;
    private float drag;
    private float angularDrag;
    private Transform holder;
    private Renderer ownHidden;
    private UnityAction placed;
    private bool done;
    /// <summary>
    /// Holds each reparented child's local position, rotation, scale and sibling index so Unwrap
    /// can return it to exactly the same place.
    /// </summary>
    private readonly List<Moved> moved = new();

    private sealed class Moved
    {
        public Transform t;
        public Vector3 pos;
        public Vector3 scale;
        public Quaternion rot;
        public int index;
    }

    internal static void Give(Item_Object io)
    {
        // A second call returns here, so the damping that Apply has already changed is never saved
        // as the original.
        if (io == null || io.GetComponent<ArchieFloat>() != null) return;
        var body = io.GetComponent<Rigidbody>();
        // Only items that would fall are floated; kinematic or gravity-free bodies are left as
        // they are.
        if (body == null || !body.useGravity || body.isKinematic) return;
        var f = io.gameObject.AddComponent<ArchieFloat>();
        f.io = io;
        f.rb = body;
        f.Apply();
    }

    private void Apply()
    {
        // These values are read before anything changes, so Restore can put back the exact damping
        // the item had.
        drag = rb.linearDamping;
        angularDrag = rb.angularDamping;
        rb.useGravity = false;
        var floatBody = MinerPickaxe.FloatBody;
        if (floatBody != null)
        {
            rb.linearDamping = floatBody.linearDamping;
            rb.angularDamping = floatBody.angularDamping;
        }
        var wiggle = MinerPickaxe.FloatWiggle;
        if (wiggle != null)
        {
            // The wiggle moves a holder; every visible child is carried over into it.
            var go = new GameObject("HNR_Float") { layer = gameObject.layer };
            holder = go.transform;
            // With worldPositionStays false the holder sits at the item's origin with an identity
            // local transform. Children moved in with their local values therefore look unchanged
            // until the wiggle moves the holder.
            holder.SetParent(transform, false);
            // Children are gathered into a list first because reparenting them while iterating the
            // transform would change the collection. Only children with a renderer somewhere
            // beneath them, disabled ones included, are moved; a child with colliders and no
            // renderer stays on the item.
            var children = new List<Transform>();
            foreach (Transform child in transform)
                if (child != holder && child.GetComponentInChildren<Renderer>(true) != null) children.Add(child);
            foreach (var child in children)
            {
                moved.Add(new Moved { t = child, pos = child.localPosition, rot = child.localRotation, scale = child.localScale, index = child.GetSiblingIndex() });
                child.SetParent(holder, false);
            }

            // The item's own renderer is copied into the holder and hidden.
            var own = GetComponent<Renderer>();
            if (own != null && own.enabled)
            {
                var picture = new GameObject("HNR_FloatPicture") { layer = gameObject.layer };
                picture.transform.SetParent(holder, false);
                var filter = GetComponent<MeshFilter>();
                if (own is MeshRenderer && filter != null)
                {
                    picture.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    picture.AddComponent<MeshRenderer>().sharedMaterials = own.sharedMaterials;
                }
                else if (own is SpriteRenderer sr)
                {
                    var copy = picture.AddComponent<SpriteRenderer>();
                    copy.sprite = sr.sprite;
                    copy.color = sr.color;
                    copy.flipX = sr.flipX;
                    copy.flipY = sr.flipY;
                    copy.sharedMaterial = sr.sharedMaterial;
                    copy.sortingLayerID = sr.sortingLayerID;
                    copy.sortingOrder = sr.sortingOrder;
                }
                else
                {
                    Destroy(picture);
                }
                // Destroy is deferred to the end of the frame, so picture is not yet null in the
                // fallback branch. It has no Renderer, though, so the item's own renderer stays
                // visible in that case.
                if (picture != null && picture.GetComponent<Renderer>() != null)
                {
                    own.enabled = false;
                    ownHidden = own;
                }
            }

            // The copy gets the wiggle's runtime type, and only public instance fields are copied
            // by reflection. Any field that throws while being set is skipped.
            var added = go.AddComponent(wiggle.GetType());
            foreach (var field in wiggle.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                try { field.SetValue(added, field.GetValue(wiggle)); }
                catch { }
            }
        }
        io.onPickup += Taken;
        // The delegate is kept in a field so the same instance can be removed from the UnityEvent
        // later.
        placed = Placed;
        io.onPlaceInInventory?.AddListener(placed);
    }

    private void Taken(Item_Object o)
    {
        Restore();
    }

    private void Placed()
    {
        Restore();
    }

    private void Restore()
    {
        // Guards against both events firing, and against the OnDestroy that Destroy(this)
        // triggers.
        if (done) return;
        done = true;
        if (rb != null)
        {
            rb.useGravity = true;
            rb.linearDamping = drag;
            rb.angularDamping = angularDrag;
        }
        Unwrap();
        if (io != null)
        {
            io.onPickup -= Taken;
            if (placed != null) io.onPlaceInInventory?.RemoveListener(placed);
        }
        Destroy(this);
    }

    private void Unwrap()
    {
        foreach (var m in moved)
        {
            if (m.t == null) continue;
            // Reparenting with false and then reapplying the recorded local values and sibling
            // index restores each child's exact earlier layout.
            m.t.SetParent(transform, false);
            m.t.localPosition = m.pos;
            m.t.localRotation = m.rot;
            m.t.localScale = m.scale;
            m.t.SetSiblingIndex(m.index);
        }
        moved.Clear();
        if (ownHidden != null)
        {
            ownHidden.enabled = true;
            ownHidden = null;
        }
        if (holder != null)
        {
            // The holder is detached first because Destroy only takes effect at the end of the
            // frame.
            holder.SetParent(null, false);
            Destroy(holder.gameObject);
            holder = null;
        }
    }

    private void OnDestroy()
    {
        // Reached when the component or item is destroyed without a pickup or placement; only the
        // visuals and listeners are undone here.
        if (!done) Unwrap();
        if (!done && io != null)
        {
            io.onPickup -= Taken;
            if (placed != null) io.onPlaceInInventory?.RemoveListener(placed);
        }
    }
}
